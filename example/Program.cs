/*
 * Parses the command line into a target voltage and one reading per channel, puts those readings
 * on the board's channels, opens the first listed board and runs a gain-one offset calibration
 * over every channel, printing each channel's result as it is raised. OffsetParams supplies fixed
 * settings and the channel list 0 to n−1, and Calibrator echoes back whatever value it is told to
 * set. The readings must be in ChannelReadings before Calibrate runs, and the board is closed once
 * Calibrate returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CalibrationCommon;
using OpenLayers.Base;

namespace Example
{
    /// <summary>
    /// Runs an offset calibration at gain one on the stand-in board: the first argument is the
    /// target volts, each further one the reading of channel 0, 1, ... in order.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // With fewer than two arguments there is no channel to calibrate, so the program
            // prints usage and exits with 1.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example <target volts> <reading of channel 0> [<reading of channel 1> ...]");
                return 1;
            }
            // Invariant culture makes "0.9996" parse with a dot on any locale; an argument that is
            // not a number throws FormatException here.
            float[] values = args.Select(a => float.Parse(a, CultureInfo.InvariantCulture)).ToArray();

            List<string> boards = DUT.Instance.AvailableDevices;
            Console.WriteLine("Boards: " + string.Join(", ", boards));
            // boards[0] throws if no board is listed.
            DUT.Instance.Init(boards[0]);

            // For the arguments 1.0 0.9996 1.0003 the target is 1.0 and there are two channels, 0
            // and 1, which read 0.9996 and 1.0003.
            var calParams = new OffsetParams(values[0], values.Length - 1);
            for (int channel = 0; channel < calParams.Channels.Count; channel++)
                AnalogInputSubsystem.ChannelReadings[channel] = values[channel + 1];

            var calibration = new VoltageCalibration(calParams, new Calibrator());
            // Raised once per channel, as each one finishes.
            calibration.CalibrationComplete += (sender, e) =>
            {
                CalResultInfo r = e.CalResultInfo;
                Console.WriteLine("Channel {0}: {1}, starting {2:F6}, ending {3:F6}, target {4:F6}: {5}",
                    r.Channel, r.Result, r.StartingValue, r.EndingValue, r.TargetValue, r.Description);
            };
            calibration.Calibrate();

            DUT.Instance.Close();
            return 0;
        }
    }

    class OffsetParams : IVoltageCalibrationParams
    {
        public OffsetParams(float target, int channelCount)
        {
            TargetValue = target;
            Channels = Enumerable.Range(0, channelCount).ToList();
        }

        public string Unit { get { return "V"; } }
        /// <summary>
        /// A reading more than 0.05 V from the target fails the sanity check before any trim is
        /// written.
        /// </summary>
        public float SanityCheckLimit { get { return 0.05F; } }
        public float TargetValue { get; set; }
        /// <summary>
        /// After trimming, a residual error above 0.0001 V fails the channel.
        /// </summary>
        public float CalCheckLimit { get { return 0.0001F; } }
        public int SamplesToAverage { get { return 100; } }
        public double SampleRate { get { return 1000; } }
        public GainEnum ChannelGain { get { return GainEnum.One; } }
        public double GainValue { get { return 1; } }
        public List<int> Channels { get; private set; }
        public bool DoSanityCheck { get { return true; } }
        public bool DoPotInit { get { return true; } }
        public bool TestMode { get { return false; } }
        public CalResult TestModeResult { get { return CalResult.Pass; } }
        public VoltageCalType CalType { get { return VoltageCalType.Offset; } }
    }

    /// <summary>
    /// A calibrator that sets exactly the value it is asked for.
    /// </summary>
    class Calibrator : IVoltageInstrumentControl
    {
        /// <summary>
        /// Holds the last value set; ReadInputActualValue returns it, and it is 0 before any set.
        /// </summary>
        private float mValue;

        public float SetInputToValue(string unit, float value)
        {
            mValue = value;
            return mValue;
        }

        public float ReadInputActualValue(string unit)
        {
            return mValue;
        }
    }
}
