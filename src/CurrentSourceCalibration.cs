/*
 * Calibrates the internal 10 µA or 425 µA excitation current source on each listed channel, one
 * channel after another. For each channel it configures a 4-wire resistance measurement with that
 * excitation and zeroes the matching pot's wiper. It derives the current from the mean voltage
 * across a known resistor and writes a correction to the wiper. A second measurement follows, and
 * the correction is stored in the user cal register only when that check current is within
 * CalCheckLimit of the requested current. The first failure on any channel is reported and
 * returned at once, so later channels are not processed; otherwise each channel's pass is reported
 * and the last one is returned.
 */
using System.Linq;
using OpenLayers.Base;
using System.Threading;

namespace CalibrationCommon
{
    public class CurrentSourceCalibration : CalProcBase
    {
        //  Constant values
        const uint CURRENT_SOURCE_425_POT = 7;
        const uint CURRENT_SOURCE_10_POT = 8;
        const double CS10uA = 0.000010;
        const double CS425uA = 0.000425;

        //  Private members
        ICurrentSourceCalibrationParams mCalParams;
        ICurrentSourceInstrumentControl mInstrControl;

        DUT mDUT = DUT.Instance;
        /// <summary>
        /// Overwritten by the constructor from the params' TargetCurrentSource; it selects both the
        /// excitation value and the pot.
        /// </summary>
        CurrentSource mCurrentSource = CurrentSource.cs425uA;

        public CurrentSourceCalibration(ICurrentSourceCalibrationParams calParams, ICurrentSourceInstrumentControl ic)
        {
            mCurrentSource = calParams.TargetCurrentSource;
            mCalParams = calParams;
            mInstrControl = ic;  // may only need one control for both cals...
        }

        public override CalResultInfo Calibrate()
        {
            CalResultInfo rtnResult = null;
            // Built before the test-mode branch, so its text also prefixes the canned results.
            string tempString = CurrentSourceString + " Current Source Calibration ";

            // Test Mode
            if (mCalParams.TestMode)
            {
                Thread.Sleep(2000);

                CalResultInfo testResult = null;
                if (mCalParams.TestModeResult == CalResult.Fail)
                {
                    tempString += "failed with error = 50" + mCalParams.Unit;
                    testResult = new CalResultInfo(mCalParams.Channels[0],
                                                   tempString,
                                                   CalResult.Fail,
                                                   mCalParams.TargetValue - 0.3,
                                                   mCalParams.TargetValue - 0.8,
                                                   mCalParams.TargetValue);
                }
                else
                {
                    tempString += "passed with error = .25" + mCalParams.Unit;
                    testResult = new CalResultInfo(mCalParams.Channels[0],
                                                   tempString,
                                                   CalResult.Pass,
                                                   mCalParams.TargetValue - 0.3,
                                                   mCalParams.TargetValue - 0.01,
                                                   mCalParams.TargetValue);
                }
                OnCalComplete(new CalResultEventArgs(testResult));
                return testResult;
            }

            // Non-Test Mode
            double csCalculated = 0.0;
            // Read once from the instrument and used to convert every channel's voltages to
            // current.
            float knownResistorValue = mInstrControl.ResistorValue;

            string titleString = tempString;
            // With an empty channel list the loop never runs, and Calibrate returns null without
            // raising CalibrationComplete.
            for (int inChan = 0; inChan < mCalParams.Channels.Count; inChan++)
            {
                int channel = mCalParams.Channels[inChan];
                // Each channel's message restarts from the title, so text from the previous
                // channel is not carried over.
                tempString = titleString;

                // setup the channel for current source
                SupportedChannelInfo sci = mDUT.AinSS.SupportedChannels.GetChannelInfo(SubsystemType.OL_SS_ANALOG_INPUT, channel);
                sci.ExcitationCurrentSource = ExcitationCurrentSource.OL_EXCITATION_CURRENT_SOURCE_INTERNAL;
                // Anything other than cs425uA, including cs10uA, gets 10 µA here and pot 8 below.
                sci.ExcitationCurrentValue = (mCurrentSource == CurrentSource.cs425uA) ? CS425uA : CS10uA;
                sci.SensorWiringConfiguration = SensorWiringConfiguration.OL_SWC_4_WIRE;
                sci.MultiSensorType = IOType.OL_IO_TYPE_RESISTANCE;
                ChannelListEntry cle = new ChannelListEntry(sci);

                // determine which DT968 current source pot should be used
                uint pot = (mCurrentSource == CurrentSource.cs425uA) ? CURRENT_SOURCE_425_POT : CURRENT_SOURCE_10_POT;

                // write zero to that pot
                mDUT.WriteCalPot(channel, pot, Utilities.WIPER_ARM, 0);

                //  These must be done AFTER we setup the current source above, which sets up the current source values
                double requestCurrentValue = sci.ExcitationCurrentValue;
                // Read with a 2000 ms wait between configuring and starting; the check read after
                // the correction uses none.
                OlBuffer readBuffer = mDUT.GetOneBuffer(channel, mCalParams.GainValue, mCalParams.SampleRate, mCalParams.SamplesToAverage, 2000);
                if (readBuffer == null)
                {
                    tempString += "failed with null OlBuffer error";
                    rtnResult = new CalResultInfo(channel, tempString, CalResult.Fail, 0, 0, mCalParams.TargetValue);
                    OnCalComplete(new CalResultEventArgs(rtnResult));
                    return rtnResult;
                }

                double readAverage = readBuffer.GetDataAsVolts().Average();
                // The measured average is divided by the known resistance to give the current. For
                // example 0.425 read across 1000 gives 0.000425.
                csCalculated = readAverage / knownResistorValue;

                // The sanity window is centred on the requested excitation, not on TargetValue:
                // 425 µA with a limit of 0.00005 accepts 0.000375 to 0.000475 A. A zero resistor
                // value yields an infinite or NaN current, which InRange rejects.
                if (mCalParams.DoSanityCheck && !Utilities.InRange(csCalculated, (requestCurrentValue - mCalParams.SanityCheckLimit), (requestCurrentValue + mCalParams.SanityCheckLimit)))
                {
                    tempString += "sanity checked failed, current too far out of range: " + csCalculated.ToString("F6");
                    rtnResult = new CalResultInfo(channel, tempString, CalResult.Fail, csCalculated, 0, 0);
                    OnCalComplete(new CalResultEventArgs(rtnResult));
                    return rtnResult;
                }

                // Measured minus target, the reverse order of the CJC and voltage procedures:
                // 0.0004262 A measured against a target of 0.000425 gives about 1.2e-6.
                float potVal = (float)(csCalculated - mCalParams.TargetValue);
                mDUT.WriteCalPot(channel, pot, Utilities.WIPER_ARM, potVal);

                // do the check
                OlBuffer checkBuffer = mDUT.GetOneBuffer(channel, mCalParams.GainValue, mCalParams.SampleRate, mCalParams.SamplesToAverage);
                // A null check buffer is reported with the first measured current and a zero check
                // value.
                if (checkBuffer == null)
                {
                    tempString += "failed with null OlBuffer error";
                    rtnResult = new CalResultInfo(channel, tempString, CalResult.Fail, csCalculated, 0, mCalParams.TargetValue);
                    OnCalComplete(new CalResultEventArgs(rtnResult));
                    return rtnResult;
                }

                double checkAverage = checkBuffer.GetDataAsVolts().Average();
                double checkCurrentValue = checkAverage / knownResistorValue;
                // Error in millionths of the current unit: 0.0004251 A against 0.000425 A gives
                // about 0.1, printed as "0.100 ", whose trailing space separates the unit.
                double error = (checkCurrentValue - requestCurrentValue) * 1000000;

                // The check window is also centred on the requested excitation, so TargetValue
                // affects only the pot value and the reported target.
                if (!Utilities.InRange(checkCurrentValue, (requestCurrentValue - mCalParams.CalCheckLimit), (requestCurrentValue + mCalParams.CalCheckLimit)))
                {
                    tempString += ("failed with error " + error.ToString("#0.000 ") + mCalParams.Unit);
                    CalResultInfo retResult = new CalResultInfo(channel, tempString, CalResult.Fail, csCalculated, checkCurrentValue, mCalParams.TargetValue);
                    OnCalComplete(new CalResultEventArgs(retResult));
                    return retResult;
                }

                // Only a passing check commits the wiper value to the user cal register.
                mDUT.WriteCalPot(channel, pot, Utilities.USER_CAL_REG, potVal);

                tempString += ("passed with error " + error.ToString("#0.000 ") + mCalParams.Unit);
                rtnResult = new CalResultInfo(channel, tempString, CalResult.Pass, csCalculated, checkCurrentValue, mCalParams.TargetValue);
                OnCalComplete(new CalResultEventArgs(rtnResult));
            }

            // Holds the last channel's passing result.
            return rtnResult;
        }

        /// <summary>
        /// Returns "10uA" or "425uA" for the two known sources and "unk" for any other value; it
        /// prefixes every result message.
        /// </summary>
        public string CurrentSourceString
        {
            get
            {
                string t = "unk";
                switch (mCurrentSource)
                {
                    case CurrentSource.cs10uA:
                        t = "10uA";
                        break;
                    case CurrentSource.cs425uA:
                        t = "425uA";
                        break;
                }

                return t;
            }
        }

        public override void ResetToFactory()
        {
            // determine which DT968 current source pot should be used
            uint pot = (mCurrentSource == CurrentSource.cs425uA) ? CURRENT_SOURCE_425_POT : CURRENT_SOURCE_10_POT;

            //  Main body
            for (int inChan = 0; inChan < mCalParams.Channels.Count; inChan++)
            {
                int channel = mCalParams.Channels[inChan];

                // read from factory cal
                float factoryPotVal = mDUT.ReadCalPot(channel, pot, Utilities.FACTORY_CAL_REG);

                // write to wiper
                mDUT.WriteCalPot(channel, pot, Utilities.WIPER_ARM, factoryPotVal);

                // write to user cal
                mDUT.WriteCalPot(channel, pot, Utilities.USER_CAL_REG, factoryPotVal);
            }
        }

    }
}
