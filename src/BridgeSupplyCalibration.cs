/*
 * Calibrates a bridge supply voltage from a value read off the external instrument, not from a DUT
 * acquisition, and stores the correction in cal pot 10 of the chosen controller. Calibrate checks
 * the reading against TargetValue ± CalCheckLimit. If it falls outside, it reports a failure
 * through OnCalComplete and returns early. Otherwise it writes the difference into the user cal
 * register and the wiper and reports a pass. ResetToFactory copies the factory register of the
 * same pot into both the wiper and the user register.
 */
using System.Linq;

namespace CalibrationCommon
{
    public class BridgeSupplyCalibration : CalProcBase
    {
        //  Constant values
        const uint BRIDGE_SUPPLY_POT = 10;

        //  Private members
        BaseExpander mWhichBridge;
        IBridgeSupplyCalibrationParams mBridgeSupplyCalParams;
        IBridgeSupplyInstrumentControl mBridgeSupplyInstrControl;

        DUT mDUT = DUT.Instance;

        private BridgeSupplyCalibration() { }

        public BridgeSupplyCalibration(IBridgeSupplyCalibrationParams calParams, IBridgeSupplyInstrumentControl instrControl)
        {
            mWhichBridge = calParams.TargetSensor;
            mBridgeSupplyInstrControl = instrControl;
            mBridgeSupplyCalParams = calParams;
        }

        public override CalResultInfo Calibrate()
        {
            CalResultInfo rtnResult = null;
            string tempString = "Bridge Supply Calibration ";

            // get the actual level
            float actualValue = mBridgeSupplyInstrControl.ActualVoltageValue;
            uint pot = BridgeSupplyCalibration.BRIDGE_SUPPLY_POT;
            // Base maps to controller 0; any other BaseExpander value maps to 1.
            int controller = (mWhichBridge == BaseExpander.Base) ? 0 : 1;

            float readValue = actualValue;
            // Positive when the supply reads low: a target of 5.0 V and a reading of 4.97 V give
            // 0.030, which is both the reported error and the value written to the pot.
            float error = mBridgeSupplyCalParams.TargetValue - actualValue;

            if (!Utilities.InRange(readValue, mBridgeSupplyCalParams.TargetValue - mBridgeSupplyCalParams.CalCheckLimit, mBridgeSupplyCalParams.TargetValue + mBridgeSupplyCalParams.CalCheckLimit))
            {
                tempString += ("failed with error " + error.ToString("#0.000") + " V\n");
                CalResultInfo retResult = new CalResultInfo(mBridgeSupplyCalParams.Channels[0], tempString, CalResult.Fail, actualValue, readValue, mBridgeSupplyCalParams.TargetValue);
                OnCalComplete(new CalResultEventArgs(retResult));
                return retResult;
            }

            // In test mode the range check still runs and its result is reported, but neither pot
            // register is touched.
            if (!mBridgeSupplyCalParams.TestMode)
            {
                mDUT.WriteCalPot(controller, pot, Utilities.USER_CAL_REG, mBridgeSupplyCalParams.TargetValue - readValue);
                mDUT.WriteCalPot(controller, pot, Utilities.WIPER_ARM, mBridgeSupplyCalParams.TargetValue - readValue);
            }

            tempString += "completed\n";
            rtnResult = new CalResultInfo(mBridgeSupplyCalParams.Channels[0], tempString, CalResult.Pass, actualValue, readValue, mBridgeSupplyCalParams.TargetValue);
            OnCalComplete(new CalResultEventArgs(rtnResult));

            return rtnResult;
        }

        public override void ResetToFactory()
        {
            uint pot = BridgeSupplyCalibration.BRIDGE_SUPPLY_POT;
            int controller = (mWhichBridge == BaseExpander.Base) ? 0 : 1;

            // read from factory cal
            float factoryPotVal = mDUT.ReadCalPot(controller, pot, Utilities.FACTORY_CAL_REG);

            // write to wiper
            mDUT.WriteCalPot(controller, pot, Utilities.WIPER_ARM, factoryPotVal);

            // write to user cal
            mDUT.WriteCalPot(controller, pot, Utilities.USER_CAL_REG, factoryPotVal);
        }

    }
}
