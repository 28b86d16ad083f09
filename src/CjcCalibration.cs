/*
 * Calibrates the cold-junction compensation on one thermocouple channel by adjusting cal pot 9 on
 * the base or expander controller. In test mode Calibrate returns a canned result after two
 * seconds. Otherwise it zeroes the wiper, measures the temperature and writes target minus
 * measured into the wiper. It then measures again, and only if that check lands within
 * CalCheckLimit does it copy the same value into the user cal register. Every return from
 * Calibrate first raises CalibrationComplete with the result it returns. ResetToFactory restores
 * both the wiper and the user register from the factory register.
 */
using System.Linq;
using System.Threading;
using OpenLayers.Base;

namespace CalibrationCommon
{
    public class CjcCalibration : CalProcBase
    {
        //  Constant values
        const uint CJC_POT = 9;

        //  Private members
        BaseExpander mCjcSensor;
        ICjcCalibrationParams mCjcCalParams;
        ICJCInstrumentControl mCjcInstrControl;

        DUT mDUT = DUT.Instance;

        private CjcCalibration() { }

        public CjcCalibration(ICjcCalibrationParams calParams, ICJCInstrumentControl instrControl)
        {
            mCjcSensor = calParams.TargetSensor;
            mCjcInstrControl = instrControl;
            mCjcCalParams = calParams;
        }

        public override CalResultInfo Calibrate()
        {
            CalResultInfo rtnResult = null;
            string tempString = "CJC Calibration ";

            //  Phase Test: if in test mode generate test return value
            if (mCjcCalParams.TestMode)
            {
                // The fixed delay and the result built from fixed offsets of TargetValue involve
                // no hardware calls.
                Thread.Sleep(2000);

                CalResultInfo testResult = null;
                if (mCjcCalParams.TestModeResult == CalResult.Fail)
                {
                    tempString += "failed with error = .5" + mCjcCalParams.Unit;
                    testResult = new CalResultInfo(mCjcCalParams.Channels[0],
                                                   tempString,
                                                   CalResult.Fail,
                                                   mCjcCalParams.TargetValue - 0.3,
                                                   mCjcCalParams.TargetValue - 0.8,
                                                   mCjcCalParams.TargetValue);
                }
                else
                {
                    tempString += "passed with error = .002" + mCjcCalParams.Unit;
                    testResult = new CalResultInfo(mCjcCalParams.Channels[0],
                                                   tempString,
                                                   CalResult.Pass,
                                                   mCjcCalParams.TargetValue - 0.3,
                                                   mCjcCalParams.TargetValue - 0.01,
                                                   mCjcCalParams.TargetValue);
                }
                OnCalComplete(new CalResultEventArgs(testResult));
                return testResult;
            }
            
            double currentTemperature = 0.0;
            // The target comes from the instrument's reference temperature and is written back
            // into the shared params object, so later readers of TargetValue see this value.
            mCjcCalParams.TargetValue = mCjcInstrControl.TargetTemperature;

            // Main body
            SupportedChannelInfo sci = mDUT.AinSS.SupportedChannels.GetChannelInfo(SubsystemType.OL_SS_ANALOG_INPUT, mCjcCalParams.Channels[0]);
            // The ChannelListEntry built from this info is what converts the samples below to
            // thermocouple temperatures; the acquisition itself receives only the channel number.
            sci.MultiSensorType = IOType.OL_IO_TYPE_THERMOCOUPLE;
            sci.ThermocoupleType = mCjcCalParams.ThermocoupleType;
            ChannelListEntry cle = new ChannelListEntry(sci);
            
            uint pot = CJC_POT;
            int controller = (mCjcSensor == BaseExpander.Base) ? 0 : 1;

            // write zero to the CJC pot
            mDUT.WriteCalPot(controller, pot, Utilities.WIPER_ARM, 0);

            // The first read waits 2000 ms between configuring and starting; the check read below
            // uses no extra wait.
            OlBuffer buffer = mDUT.GetOneBuffer(mCjcCalParams.Channels[0], mCjcCalParams.GainValue, mCjcCalParams.SampleRate, mCjcCalParams.SamplesToAverage, 2000);
            // A null buffer means the acquisition stopped unexpectedly or did not finish within
            // the five seconds GetOneBuffer waits.
            if (buffer == null)
            {
                tempString += "failed with null OlBuffer error";
                rtnResult = new CalResultInfo(mCjcCalParams.Channels[0], tempString, CalResult.Fail, 0, 0, mCjcCalParams.TargetValue);
                OnCalComplete(new CalResultEventArgs(rtnResult));
                return rtnResult;
            }

            // Mean of the samples in degrees Celsius plus the configured thermocouple offset.
            currentTemperature = buffer.GetDataAsTemperatureDouble(cle, TemperatureUnit.Celsius).Average() + mCjcCalParams.ThermocoupleOffset;

            //'Compare the calCJC to the target
            if (mCjcCalParams.DoSanityCheck && !Utilities.InRange(currentTemperature, (mCjcCalParams.TargetValue - mCjcCalParams.SanityCheckLimit), (mCjcCalParams.TargetValue + mCjcCalParams.SanityCheckLimit)))
            {
                tempString += "sanity checked failed, temperature too far out of range: " + currentTemperature.ToString("F6");
                // On a sanity failure the measured temperature is reported with zero as both the
                // check value and the target.
                rtnResult = new CalResultInfo(mCjcCalParams.Channels[0], tempString, CalResult.Fail, currentTemperature, 0, 0);
                OnCalComplete(new CalResultEventArgs(rtnResult));
                return rtnResult;
            }

            // Target minus measured: a target of 25.0 °C and a measurement of 24.6 °C give 0.4,
            // which is written to the wiper and, if the check passes, to the user register.
            float potVal = (float)(mCjcCalParams.TargetValue - currentTemperature);
            mDUT.WriteCalPot(controller, pot, Utilities.WIPER_ARM, potVal);

            //'do the check
            OlBuffer checkBuffer = mDUT.GetOneBuffer(mCjcCalParams.Channels[0], mCjcCalParams.GainValue, mCjcCalParams.SampleRate, mCjcCalParams.SamplesToAverage);
            if (checkBuffer == null)
            {
                tempString += "failed with null OlBuffer error";
                rtnResult = new CalResultInfo(mCjcCalParams.Channels[0], tempString, CalResult.Fail, currentTemperature, 0, mCjcCalParams.TargetValue);
                OnCalComplete(new CalResultEventArgs(rtnResult));
                return rtnResult;
            }

            double checkTemperature = checkBuffer.GetDataAsTemperatureDouble(cle, TemperatureUnit.Celsius).Average() + mCjcCalParams.ThermocoupleOffset;
            // Signed error of the check: a check reading of 25.02 against a target of 25.0 gives
            // 0.02, shown with two decimals.
            double error = checkTemperature - mCjcCalParams.TargetValue;

            if (!Utilities.InRange(checkTemperature, mCjcCalParams.TargetValue - mCjcCalParams.CalCheckLimit, mCjcCalParams.TargetValue + mCjcCalParams.CalCheckLimit))
            {
                tempString += ("failed with error " + error.ToString("#0.00") + mCjcCalParams.Unit);
                CalResultInfo retResult = new CalResultInfo(mCjcCalParams.Channels[0], tempString, CalResult.Fail, currentTemperature, checkTemperature, mCjcCalParams.TargetValue);
                OnCalComplete(new CalResultEventArgs(retResult));
                return retResult;
            }

            // The user cal register is written only after the check passes; on any earlier failure
            // the trial value stays in the wiper alone.
            mDUT.WriteCalPot(controller, pot, Utilities.USER_CAL_REG, potVal);

            tempString += ("passed with error " + error.ToString("#0.00") + mCjcCalParams.Unit);
            rtnResult = new CalResultInfo(mCjcCalParams.Channels[0], tempString, CalResult.Pass, currentTemperature, checkTemperature, mCjcCalParams.TargetValue);
            OnCalComplete(new CalResultEventArgs(rtnResult));

            return rtnResult;
        }

        public override void ResetToFactory()
        {
            uint pot = CJC_POT;
            // Same controller and pot selection as Calibrate, so the reset acts on exactly the pot
            // that calibration writes.
            int controller = (mCjcSensor == BaseExpander.Base) ? 0 : 1;

            // read from factory cal
            float factoryPotVal = mDUT.ReadCalPot(controller, pot, Utilities.FACTORY_CAL_REG);

            // write to wiper
            mDUT.WriteCalPot(controller, pot, Utilities.WIPER_ARM, factoryPotVal);

            // write to user cal
            mDUT.WriteCalPot(controller, pot, Utilities.USER_CAL_REG, factoryPotVal);
        }

    }
}
