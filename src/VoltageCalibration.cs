/*
 * Calibrates the input offset or gain for one gain setting on each listed channel, driving the
 * input from an external instrument. The pot is picked from the gain and the calibration type. For
 * each channel the wiper gets a starting value and the instrument is set to the target. The mean
 * reading then gives a correction, a difference for offset or a ratio for gain, which goes into
 * the wiper. A second reading within CalCheckLimit of the target commits it to the user cal
 * register. The first failing channel ends the run; otherwise the last channel's pass is returned.
 * ResetToFactory restores the same pot on each channel from its factory register.
 */
using System.Linq;
using System.Threading;
using OpenLayers.Base;

namespace CalibrationCommon
{
    public class VoltageCalibration : CalProcBase
    {
        /// <summary>
        /// Offset pots are even and each gain pot is the next number, which the pot + 1 write in
        /// Calibrate relies on.
        /// </summary>
        const uint OFFSET_POT_G1  = 0;
        const uint GAIN_POT_G1    = 1;

        const uint OFFSET_POT_G5  = 2;
        const uint GAIN_POT_G5    = 3;

        const uint OFFSET_POT_G50 = 4;
        const uint GAIN_POT_G50   = 5;

        private IVoltageCalibrationParams mCalParams;
        private IVoltageInstrumentControl mInstrControl;
        private readonly VoltageCalType mCalType;

        private DUT mDUT = DUT.Instance;

        private VoltageCalibration() { }

        public VoltageCalibration(IVoltageCalibrationParams calParams, IVoltageInstrumentControl instrControl)
        {
            mCalType = calParams.CalType;
            mCalParams = calParams;
            mInstrControl = instrControl;
        }

        public override CalResultInfo Calibrate()
        {
            //  Phase 1: Inits, etc,.
            string tempString = (mCalType == VoltageCalType.Offset) ? "Offset Calibration " : "Gain Calibration ";

            uint pot = 0;
            // Any ChannelGain other than these three leaves pot at 0, the offset pot for gain One.
            switch (mCalParams.ChannelGain)
            {
                case GainEnum.One:
                    pot = (mCalType == VoltageCalType.Offset) ? OFFSET_POT_G1 : GAIN_POT_G1;
                    break;
                case GainEnum.Five:
                    pot = (mCalType == VoltageCalType.Offset) ? OFFSET_POT_G5 : GAIN_POT_G5;
                    break;
                case GainEnum.Fifty:
                    pot = (mCalType == VoltageCalType.Offset) ? OFFSET_POT_G50 : GAIN_POT_G50;
                    break;
            }

            // A gain value of 5 appends "G=5.0 ".
            tempString += "G=" + mCalParams.GainValue.ToString("#0.0") + " ";

            CalResultInfo rtnResult = null;

            //  Phase Test: if in test mode generate test return value
            if (mCalParams.TestMode)
            {
                // Test mode still sets the instrument to the target before returning a canned
                // result.
                mInstrControl.SetInputToValue(mCalParams.Unit, mCalParams.TargetValue);
                Thread.Sleep(2000);

                CalResultInfo testResult = null;
                if (mCalParams.TestModeResult == CalResult.Fail)
                {
                    tempString += "failed with error 1200" + mCalParams.Unit;
                    testResult = new CalResultInfo(mCalParams.Channels[0], 
                                                   tempString,
                                                   CalResult.Fail,
                                                   mCalParams.TargetValue - 0.3,
                                                   mCalParams.TargetValue - 0.8,
                                                   mCalParams.TargetValue);
                }
                else
                {
                    tempString += "passed with error 10" + mCalParams.Unit;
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

            //  Phase 2: Main body
            string titleString = tempString;
            for (int inChan = 0; inChan < mCalParams.Channels.Count; inChan++)
            {
                int channel = mCalParams.Channels[inChan];
                // Each channel's message restarts from the title, so earlier channels' text is not
                // carried over.
                tempString = titleString;
                SupportedChannelInfo sci = mDUT.AinSS.SupportedChannels.GetChannelInfo(SubsystemType.OL_SS_ANALOG_INPUT, channel);
                // Voltage input with input termination enabled is set on each channel before
                // acquiring.
                sci.MultiSensorType = IOType.OL_IO_TYPE_VOLTAGE;
                sci.InputTerminationEnabled = true;

                // When DoPotInit is set for an offset run, the gain pot of the same gain (pot + 1)
                // is set to 1.0 first.
                if (mCalParams.DoPotInit && mCalType == VoltageCalType.Offset)
                {
                    mDUT.WriteCalPot(channel, pot + 1, Utilities.WIPER_ARM, 1.0F);
                }

                // The wiper starts at 0 for an offset pot and 1 for a gain pot, matching the
                // difference and ratio computed below.
                mDUT.WriteCalPot(channel, pot, Utilities.WIPER_ARM, mCalType == VoltageCalType.Offset ? 0F : 1F);

                // The value returned by the instrument, not TargetValue, is the reference for all
                // checks on this channel.
                float target = mInstrControl.SetInputToValue(mCalParams.Unit, mCalParams.TargetValue);

                // Acquired 2000 ms after configuring; the check read below has no wait.
                OlBuffer buffer = mDUT.GetOneBuffer(channel, mCalParams.GainValue, mCalParams.SampleRate, mCalParams.SamplesToAverage, 2000);
                if (buffer == null)
                {
                    tempString += "failed with null OlBuffer error";
                    rtnResult = new CalResultInfo(channel, tempString, CalResult.Fail, 0, 0, target);
                    OnCalComplete(new CalResultEventArgs(rtnResult));
                    return rtnResult;
                }

                var average = (float)buffer.GetDataAsVolts().Average();

                // A sanity failure reports the reading with a zero check value and a zero target.
                if (mCalParams.DoSanityCheck && !Utilities.InRange(average, target - mCalParams.SanityCheckLimit, target + mCalParams.SanityCheckLimit))
                {
                    tempString += "sanity checked failed, voltage too far out of range: " + average.ToString("F6");
                    rtnResult = new CalResultInfo(channel, tempString, CalResult.Fail, average, 0, 0);
                    OnCalComplete(new CalResultEventArgs(rtnResult));
                    return rtnResult;
                }

                float calculated = 0;

                if (mCalType == VoltageCalType.Offset)
                {
                    // Offset example: a target of 0.0 V and a mean of 0.0012 V give -0.0012.
                    calculated = target - average;
                }
                else
                {
                    // Gain example: a target of 10.0 V and a mean of 9.98 V give about 1.002004. A
                    // mean of exactly zero gives an infinite or NaN ratio.
                    calculated = target / average;
                }

                mDUT.WriteCalPot(channel, pot, Utilities.WIPER_ARM, calculated);

                OlBuffer checkBuffer = mDUT.GetOneBuffer(channel, mCalParams.GainValue, mCalParams.SampleRate, mCalParams.SamplesToAverage);
                if (checkBuffer == null)
                {
                    tempString += "failed with null OlBuffer error";
                    rtnResult = new CalResultInfo(channel, tempString, CalResult.Fail, average, 0, target);
                    OnCalComplete(new CalResultEventArgs(rtnResult));
                    return rtnResult;
                }

                double checkAverage = checkBuffer.GetDataAsVolts().Average();

                // Error in micro-units: a check mean of 10.000015 against 10.0 gives about 15,
                // printed with six decimals followed by " u" and the unit.
                double error = (checkAverage - target) * 1000000;

                if (!Utilities.InRange(checkAverage, target - mCalParams.CalCheckLimit, target + mCalParams.CalCheckLimit))
                {
                    tempString += ("failed with error " + error.ToString("F6") + " u" + mCalParams.Unit);
                    rtnResult = new CalResultInfo(channel, tempString, CalResult.Fail, average, checkAverage, target);
                    OnCalComplete(new CalResultEventArgs(rtnResult));
                    return rtnResult;
                }

                // Only a passing check commits the value to the user cal register; on failure it
                // stays in the wiper alone.
                mDUT.WriteCalPot(channel, pot, Utilities.USER_CAL_REG, calculated);

                tempString += ("passed with error " + error.ToString("F6") + " u" + mCalParams.Unit);
                rtnResult = new CalResultInfo(channel, tempString, CalResult.Pass, average, checkAverage, target);
                OnCalComplete(new CalResultEventArgs(rtnResult));
            }

            // Null only if the channel list is empty, in which case no event is raised.
            return rtnResult;
        }

        public override void ResetToFactory()
        {
            // Same pot selection as Calibrate, so the reset targets the pot that calibration
            // writes; the gain pot written under DoPotInit is not restored here.
            uint pot = 0;
            switch (mCalParams.ChannelGain)
            {
                case GainEnum.One:
                    pot = (mCalType == VoltageCalType.Offset) ? OFFSET_POT_G1 : GAIN_POT_G1;
                    break;
                case GainEnum.Five:
                    pot = (mCalType == VoltageCalType.Offset) ? OFFSET_POT_G5 : GAIN_POT_G5;
                    break;
                case GainEnum.Fifty:
                    pot = (mCalType == VoltageCalType.Offset) ? OFFSET_POT_G50 : GAIN_POT_G50;
                    break;
            }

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
