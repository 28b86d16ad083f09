/*
 * Carries the outcome of one calibration step for one channel: CalResultInfo holds the channel,
 * description, result and starting, ending and target values, and CalResultEventArgs wraps one
 * record for completion-event handlers.
 */
using System;

namespace CalibrationCommon
{
    public class CalResultEventArgs : EventArgs
    {
        private CalResultInfo mCalResultInfo;

        public CalResultInfo CalResultInfo
        {
            get { return mCalResultInfo; }
        }

        public CalResultEventArgs(CalResultInfo calResultInfo)
        {
            mCalResultInfo = calResultInfo;
        }
    }

    public class CalResultInfo
    {
        public CalResultInfo(int channel, string description, CalResult result, 
            double startingValue, double endingValue, double targetValue)
        {
            Channel = channel;
            // Stamped with local time when the record is built, and the private setter keeps it
            // fixed afterwards.
            ExecutionTime = DateTime.Now;

            Description = description;
            Result = result;
            StartingValue = startingValue;
            EndingValue = endingValue;
            TargetValue = targetValue;

        }

        public int Channel { get; set; }
        public double StartingValue { get; set; }
        public double EndingValue { get; set; }
        public double TargetValue { get; set; }
        /// <summary>
        /// The constructor does not set this, so it stays null unless a caller assigns it.
        /// </summary>
        public string Unit { get; set; }
        public DateTime ExecutionTime { get; private set; }
        public string Description { get; set; }
        public CalResult Result { get; private set; }
    }
}
