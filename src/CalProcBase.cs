/*
 * Base for calibration procedures: subclasses implement Calibrate and raise CalibrationComplete
 * through OnCalComplete, and ResetToFactory throws NotSupportedException unless overridden.
 */
using System;

namespace CalibrationCommon
{
    public abstract class CalProcBase
    {
        public event EventHandler<CalResultEventArgs> CalibrationComplete;

        public abstract CalResultInfo Calibrate();

        protected void OnCalComplete(CalResultEventArgs e)
        {
            if (CalibrationComplete != null)
                CalibrationComplete(this, e);
        }

        public virtual void ResetToFactory()
        {
            throw new NotSupportedException();
        }
    }
}
