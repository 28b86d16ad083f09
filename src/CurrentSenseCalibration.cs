/*
 * Calibrates the current-sense pot on each listed channel of the device from DUT.Instance and
 * reports each outcome through OnCalComplete. In test mode it waits two seconds and returns a
 * preset pass or fail for the first channel without touching hardware. Otherwise, for each
 * channel, it measures with the wiper zeroed, trims the wiper by the resistance error, measures
 * again, and on success copies the trim to the user register. ResetToFactory copies each channel's
 * factory register back to the wiper and user register.
 */
using System.Linq;

namespace CalibrationCommon
{
    public class CurrentSenseCalibration : CalProcBase
    {
        /// <summary>
        /// Pot index used by every ReadCalPot and WriteCalPot call here, so Calibrate and
        /// ResetToFactory act on the same pot.
        /// </summary>
        private const uint CURRENT_SENSE_POT = 6;

        private DUT mDUT = DUT.Instance;
        private ICurrentSenseCalibrationParams mCalParams;
        private ICurrentSenseInstrumentControl mInstrControl;

        public CurrentSenseCalibration(ICurrentSenseCalibrationParams calParams, ICurrentSenseInstrumentControl ic)
        {
            mCalParams = calParams;
            mInstrControl = ic;
        }

        public override CalResultInfo Calibrate()
        {
            CalResultInfo rtnResult = null;
            string descr = "Current Sense Calibration ";

            // Test mode needs Channels to hold at least one entry, since only Channels[0] is
            // reported.
            if (mCalParams.TestMode)
            {
                System.Threading.Thread.Sleep(2000);
                CalResultInfo testResult = null;

                if (mCalParams.TestModeResult == CalResult.Fail)
                {
                    descr += "failed with error = 5" + mCalParams.Unit;
                    // Starting and ending values are fixed offsets from TargetValue: with a target
                    // of 100, a fail reports 99.7 then 99.2 and a pass reports 99.7 then 99.99.
                    testResult = new CalResultInfo(mCalParams.Channels[0], descr, CalResult.Fail,
                        mCalParams.TargetValue - 0.3, mCalParams.TargetValue - 0.8, mCalParams.TargetValue);
                }
                else
                {
                    descr += "passed with error = .25" + mCalParams.Unit;
                    testResult = new CalResultInfo(mCalParams.Channels[0], descr, CalResult.Pass,
                        mCalParams.TargetValue - 0.3, mCalParams.TargetValue - 0.01, mCalParams.TargetValue);
                }

                OnCalComplete(new CalResultEventArgs(testResult));
                return testResult;
            }
            else
            {
                double desiredResistance = 0;
                // Each channel's text is appended to the title alone.
                string title = descr;
                // Channels run in list order, and any failure returns at once, so later channels
                // are left untouched.
                for (int j = 0; j < mCalParams.Channels.Count; ++j)
                {
                    int chan = mCalParams.Channels[j];
                    descr = title;

                    // The property is read back after being set, and that read-back value, not the
                    // parameter, feeds the resistance formula.
                    mInstrControl.CurrentSourceValue = mCalParams.CurrentSourceValue;
                    float currentSourceVal = mInstrControl.CurrentSourceValue;

                    // init the pot to effect zero offset
                    OpenLayers.Base.SupportedChannelInfo sci = mDUT.AinSS.SupportedChannels.GetChannelInfo(OpenLayers.Base.SubsystemType.AnalogInput, mCalParams.Channels[j]);
                    sci.MultiSensorType = OpenLayers.Base.IOType.CurrentExcit;
                    sci.InputTerminationEnabled = true;

                    OpenLayers.Base.ChannelListEntry cle = new OpenLayers.Base.ChannelListEntry(sci);

                    // Zeroing the wiper first means the first buffer measures the untrimmed offset
                    // that the trim is computed from.
                    mDUT.WriteCalPot(chan, CURRENT_SENSE_POT, Utilities.WIPER_ARM, 0);

                    desiredResistance = mCalParams.TargetValue;

                    // A null buffer ends the run as a fail with zero starting and ending values.
                    OpenLayers.Base.OlBuffer buffer = mDUT.GetOneBuffer(chan, mCalParams.GainValue, mCalParams.SampleRate,
                        mCalParams.SamplesToAverage, 3000);
                    if (buffer == null)
                    {
                        descr += "failed with null OlBuffer error";
                        CalResultInfo calResultInfo = new CalResultInfo(chan, descr, CalResult.Fail, 0, 0, mCalParams.TargetValue);
                        OnCalComplete(new CalResultEventArgs(calResultInfo));
                        return calResultInfo;
                    }

                    double bufferAvg = buffer.GetDataAsVolts().Average();

                    // Evaluated left to right: an average of 0.002 V, a target of 500 and a
                    // current source of 10 give 0.002*500/10*1000 = 100.
                    double measuredResistance = bufferAvg * desiredResistance / currentSourceVal * 1000;

                    // With a target of 100 and a sanity limit of 5, a measurement of 110 falls
                    // outside 95 to 105 and stops the run before the pot is trimmed.
                    if (mCalParams.DoSanityCheck && !Utilities.InRange(measuredResistance,
                        desiredResistance - mCalParams.SanityCheckLimit, desiredResistance + mCalParams.SanityCheckLimit))
                    {
                        descr += "sanity checked failed, calculated resistance too far out of range: " + measuredResistance.ToString("F6");

                        CalResultInfo calResultInfo = new CalResultInfo(chan, descr, CalResult.Fail, measuredResistance, 0, 0);
                        OnCalComplete(new CalResultEventArgs(calResultInfo));

                        return calResultInfo;
                    }

                    // determine how much data would be moved from the target
                    float deltaResistance = (float)(measuredResistance - desiredResistance);

                    // The trim is applied to the wiper and then measured again, so the check below
                    // sees the corrected hardware.
                    mDUT.WriteCalPot(chan, CURRENT_SENSE_POT, Utilities.WIPER_ARM, deltaResistance);
                    OpenLayers.Base.OlBuffer verifyBuffer = mDUT.GetOneBuffer(chan, mCalParams.GainValue, mCalParams.SampleRate,
                        mCalParams.SamplesToAverage);
                    if (verifyBuffer == null)
                    {
                        descr += "failed with null OlBuffer error";
                        CalResultInfo calResultInfo = new CalResultInfo(chan, descr, CalResult.Fail, measuredResistance, 0, mCalParams.TargetValue);
                        OnCalComplete(new CalResultEventArgs(calResultInfo));
                        return calResultInfo;
                    }

                    double verifyAvg = verifyBuffer.GetDataAsVolts().Average();

                    double verifyResistance = verifyAvg * desiredResistance / currentSourceVal * 1000;
                    double diffResistance = verifyResistance - desiredResistance;

                    // Pass needs the re-measured resistance within CalCheckLimit of the target,
                    // and diffResistance is signed, so 99.8 against 100 prints -0.200.
                    if (!Utilities.InRange(verifyResistance, desiredResistance - mCalParams.CalCheckLimit,
                        desiredResistance + mCalParams.CalCheckLimit))
                    {
                        descr += "failed with error " + diffResistance.ToString("#0.000 ") + mCalParams.Unit;

                        CalResultInfo calResultInfo = new CalResultInfo(chan, descr, CalResult.Fail, measuredResistance,
                            verifyResistance, mCalParams.TargetValue);
                        OnCalComplete(new CalResultEventArgs(calResultInfo));

                        return calResultInfo;
                    }

                    // The same offset is written to the user register only after verification
                    // passes, so a failing channel never gets this second write.
                    mDUT.WriteCalPot(chan, CURRENT_SENSE_POT, Utilities.USER_CAL_REG, deltaResistance);
                    descr += "passed with error " + diffResistance.ToString("#0.000 ") + mCalParams.Unit;


                    // Each passing channel raises its own completion event before the loop moves
                    // on.
                    rtnResult = new CalResultInfo(chan, descr, CalResult.Pass, measuredResistance, verifyResistance,
                        mCalParams.TargetValue);
                    OnCalComplete(new CalResultEventArgs(rtnResult));
                }
            }

            // Reached only when every channel passed, so this returns the last channel's result,
            // or null when Channels is empty.
            return rtnResult;
        }


        /// <summary>
        /// Reads each channel's factory register and writes the value to the wiper and then the
        /// user register, in the same order Calibrate uses.
        /// </summary>
        public override void ResetToFactory()
        {
            uint currentSensePot = CURRENT_SENSE_POT;

            for (int j = 0; j < mCalParams.Channels.Count; ++j)
            {
                int chan = mCalParams.Channels[j];
                // No measurement and no test-mode check happen here, so the hardware is written
                // even when TestMode is set.
                float originalValue = mDUT.ReadCalPot(chan, currentSensePot, Utilities.FACTORY_CAL_REG);
                mDUT.WriteCalPot(chan, currentSensePot, Utilities.WIPER_ARM, originalValue);
                mDUT.WriteCalPot(chan, currentSensePot, Utilities.USER_CAL_REG, originalValue);
            }
        }

    }

}
