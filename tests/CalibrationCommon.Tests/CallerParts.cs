/*
 * Supplies the caller side of the tests. One settings object satisfies every routine's params
 * interface, one instrument satisfies every instrument interface, and BoardTest gives each test
 * class an open board, empty channel readings and float access to pot registers. Test
 * parallelization is turned off for the assembly because the channel readings, the pot registers
 * and DUT.Instance are process-wide, so tests running at once would see each other's wiring and
 * pots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalibrationCommon;
using OpenLayers.Base;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalibrationCommon.Tests
{
    /// <summary>
    /// The caller's settings for every calibration routine.
    /// </summary>
    public class TestParams : IVoltageCalibrationParams, ICurrentSenseCalibrationParams, ICurrentSourceCalibrationParams,
        IBridgeSupplyCalibrationParams, ICjcCalibrationParams
    {
        public string Unit { get; set; } = "V";
        public float SanityCheckLimit { get; set; } = 0.05F;
        public float TargetValue { get; set; }
        /// <summary>
        /// The default limit is tight; tests that leave a larger residual raise it.
        /// </summary>
        public float CalCheckLimit { get; set; } = 0.001F;
        public int SamplesToAverage { get; set; } = 10;
        public double SampleRate { get; set; } = 1000;
        public GainEnum ChannelGain { get; set; } = GainEnum.One;
        public double GainValue { get; set; } = 1;
        /// <summary>
        /// Without a list, routines work on channel 0 and so on chip 0.
        /// </summary>
        public List<int> Channels { get; set; } = new List<int> { 0 };
        public bool DoSanityCheck { get; set; }
        public bool DoPotInit { get; set; }
        public bool TestMode { get; set; }
        public CalResult TestModeResult { get; set; }
        public VoltageCalType CalType { get; set; }
        public float CurrentSourceValue { get; set; }
        public CurrentSource TargetCurrentSource { get; set; }
        public BaseExpander TargetSensor { get; set; }
        public ThermocoupleType ThermocoupleType { get; set; }
        public double ThermocoupleOffset { get; set; }
    }

    /// <summary>
    /// The caller's instruments: a calibrator that sets exactly what it is asked, and read-backs
    /// that the test sets.
    /// </summary>
    public class TestInstrument : IVoltageInstrumentControl, ICurrentSenseInstrumentControl, ICurrentSourceInstrumentControl,
        IBridgeSupplyInstrumentControl, ICJCInstrumentControl
    {
        /// <summary>
        /// Nullable, so a test can tell a value never set from a set of 0.
        /// </summary>
        public float? LastSetValue { get; private set; }

        public float SetInputToValue(string unit, float value)
        {
            LastSetValue = value;
            return value;
        }

        public float ReadInputActualValue(string unit)
        {
            // Before any set this reads 0.
            return LastSetValue.GetValueOrDefault();
        }

        /// <summary>
        /// The routine writes CurrentSourceValue; the other three are read-backs that the tests
        /// set.
        /// </summary>
        public float CurrentSourceValue { get; set; }
        public float ResistorValue { get; set; }
        public float ActualVoltageValue { get; set; }
        public float TargetTemperature { get; set; }
    }

    /// <summary>
    /// Opens the stand-in board as a caller does and gives each test a fresh bench.
    /// </summary>
    public abstract class BoardTest : IDisposable
    {
        /// <summary>
        /// Register selectors passed as the register argument to DiagReadCalPot and
        /// DiagWriteCalPot.
        /// </summary>
        protected const uint Wiper = 0xFFFFFFFF;
        protected const uint User = 0;
        protected const uint Factory = 1;

        protected BoardTest()
        {
            // Cleared so one test's wiring cannot reach the next; pot registers are not cleared
            // here.
            AnalogInputSubsystem.ChannelReadings.Clear();
            // Single throws unless exactly one board is listed.
            DUT.Instance.Init(DUT.Instance.AvailableDevices.Single());
        }

        public void Dispose()
        {
            // Closing lets the next test's Init start from a closed board.
            DUT.Instance.Close();
        }

        protected static float ReadPot(int chip, uint pot, uint register)
        {
            // Registers hold float bits, so a never-written register, which holds 0 bits, reads
            // 0.0.
            return BitConverter.UInt32BitsToSingle(DUT.Instance.Device.DiagReadCalPot((uint)chip, pot, register));
        }

        protected static void WritePot(int chip, uint pot, uint register, float value)
        {
            DUT.Instance.Device.DiagWriteCalPot((uint)chip, pot, register, BitConverter.SingleToUInt32Bits(value));
        }

        /// <summary>
        /// Runs the routine and returns what Calibrate returned and every result it raised.
        /// </summary>
        protected static (CalResultInfo Returned, List<CalResultInfo> Raised) Run(CalProcBase routine)
        {
            var raised = new List<CalResultInfo>();
            routine.CalibrationComplete += (sender, e) => raised.Add(e.CalResultInfo);
            // Tuple elements evaluate left to right, so Calibrate runs first and fills raised
            // through the handler subscribed before it.
            return (routine.Calibrate(), raised);
        }
    }
}
