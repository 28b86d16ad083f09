/*
 * Exercises each calibration routine against the board and a scripted instrument. A test wires
 * channel readings or instrument read-backs, may seed pot registers with 7 as a marker, runs the
 * routine through Run, and then checks the raised results and the float values left in the pots.
 * The board's readings never follow the pots, so a routine's check read repeats its first read.
 * The residual error therefore equals the correction, and that is what decides pass or fail here.
 * xUnit builds a new class instance per test, so each test gets a fresh TestInstrument along with
 * BoardTest's open board.
 */
using System;
using System.Collections.Generic;
using OpenLayers.Base;
using Xunit;

namespace CalibrationCommon.Tests
{
    public class CalibrationTests : BoardTest
    {
        private readonly TestInstrument mInstrument = new TestInstrument();

        #region Voltage
        [Fact]
        public void VoltageOffsetTrimsAndSavesEachChannel()
        {
            // The test expects DoPotInit to leave pot 1 of chip 0 at 1.0.
            var calParams = new TestParams { TargetValue = 1.0F, Channels = new List<int> { 0, 1 }, DoPotInit = true };
            // Trim is target minus reading: 1.0 − 0.9996 = 0.0004 on chip 0 and 1.0 − 1.0003 =
            // −0.0003 on chip 1. The check reads repeat these readings, so the residual errors of
            // 0.0004 and 0.0003 are within the default 0.001 limit and both channels pass.
            AnalogInputSubsystem.ChannelReadings[0] = 0.9996;
            AnalogInputSubsystem.ChannelReadings[1] = 1.0003;

            var (returned, raised) = Run(new VoltageCalibration(calParams, mInstrument));

            Assert.Equal(new[] { 0, 1 }, raised.ConvertAll(r => r.Channel));
            Assert.All(raised, r => Assert.Equal(CalResult.Pass, r.Result));
            // Calibrate returns the last channel's result, the same object as the last one raised.
            Assert.Same(raised[1], returned);
            Assert.Equal(1.0, ReadPot(0, 1, Wiper));
            Assert.Equal(0.0004, ReadPot(0, 0, Wiper), 6);
            Assert.Equal(0.0004, ReadPot(0, 0, User), 6);
            Assert.Equal(-0.0003, ReadPot(1, 0, Wiper), 6);
            Assert.Equal(-0.0003, ReadPot(1, 0, User), 6);
        }

        [Fact]
        public void VoltageGainWritesTheRatioToThatRangesGainPot()
        {
            // The limit is widened to 0.01 because the check read repeats 1.998, and its error of
            // 0.002 would fail the default 0.001.
            var calParams = new TestParams
            {
                TargetValue = 2.0F, CalType = VoltageCalType.Gain, ChannelGain = GainEnum.Five, GainValue = 5,
                CalCheckLimit = 0.01F, Channels = new List<int> { 2 },
            };
            AnalogInputSubsystem.ChannelReadings[2] = 1.998;

            var (returned, raised) = Run(new VoltageCalibration(calParams, mInstrument));

            Assert.Equal(CalResult.Pass, Assert.Single(raised).Result);
            // The gain correction is target over reading, 2.0 / 1.998 ≈ 1.001. It is written to
            // pot 3 (range Five) of chip 2, the channel's chip.
            Assert.Equal(2.0 / 1.998, ReadPot(2, 3, Wiper), 5);
            Assert.Equal(2.0 / 1.998, ReadPot(2, 3, User), 5);
        }

        /// <summary>
        /// A failing first channel is reported alone, keeps its user register and leaves the next
        /// channel untouched; NaN stands for an unwired channel.
        /// </summary>
        [Theory]
        [InlineData(1.01, false, -0.01, "failed with error")]
        [InlineData(1.2, true, 0.0, "sanity checked failed")]
        [InlineData(double.NaN, false, 0.0, "null OlBuffer")]
        public void VoltageFailureStopsBeforeSavingTheTrim(double reading, bool sanityCheck, double wiper, string text)
        {
            // In the first case, 1.01 without a sanity check is trimmed to −0.01, and the check
            // read is still 0.01 off, beyond 0.001, so it fails. In the second, 1.2 is 0.2 from
            // target, beyond the 0.05 sanity limit, so it fails before any write and the wiper
            // reads 0. In the third, NaN leaves channel 0 unwired, so acquisition fails.
            var calParams = new TestParams { TargetValue = 1.0F, Channels = new List<int> { 0, 1 }, DoSanityCheck = sanityCheck };
            if (!double.IsNaN(reading))
                AnalogInputSubsystem.ChannelReadings[0] = reading;
            AnalogInputSubsystem.ChannelReadings[1] = 1.0;
            // Marker 7 on channel 0's user register and on channel 1's wiper shows that neither
            // was written.
            WritePot(0, 0, User, 7);
            WritePot(1, 0, Wiper, 7);

            var (returned, raised) = Run(new VoltageCalibration(calParams, mInstrument));

            // Exactly one result is raised: the routine stops at the first failing channel.
            Assert.Same(Assert.Single(raised), returned);
            Assert.Equal(CalResult.Fail, returned.Result);
            Assert.Contains(text, returned.Description);
            Assert.Equal(wiper, ReadPot(0, 0, Wiper), 5);
            Assert.Equal(7, ReadPot(0, 0, User));
            Assert.Equal(7, ReadPot(1, 0, Wiper));
        }
        #endregion Voltage

        #region Current Sense
        [Theory]
        [InlineData(2.0F, CalResult.Pass, 1.0)]
        [InlineData(0.5F, CalResult.Fail, 7.0)]
        public void CurrentSenseTrimsMeasuredMinusTarget(float checkLimit, CalResult expected, double userRegister)
        {
            // The test expects 0.000505 to give a starting value of 101 against a target of 100,
            // so measured minus target, 1, goes to pot 6. The check read gives 101 again, an error
            // of 1. That passes the 2.0 limit and saves 1.0 to the user register, but fails the
            // 0.5 limit and leaves the marker 7.
            var calParams = new TestParams { TargetValue = 100, CurrentSourceValue = 0.5F, CalCheckLimit = checkLimit };
            AnalogInputSubsystem.ChannelReadings[0] = 0.000505;
            WritePot(0, 6, User, 7);

            var (returned, raised) = Run(new CurrentSenseCalibration(calParams, mInstrument));

            Assert.Same(Assert.Single(raised), returned);
            Assert.Equal(expected, returned.Result);
            Assert.Equal(101, returned.StartingValue, 4);
            // The routine hands the params' CurrentSourceValue to the instrument.
            Assert.Equal(0.5F, mInstrument.CurrentSourceValue);
            Assert.Equal(1.0, ReadPot(0, 6, Wiper), 4);
            Assert.Equal(userRegister, ReadPot(0, 6, User), 4);
        }
        #endregion Current Sense

        #region Current Source
        [Theory]
        [InlineData(CurrentSource.cs425uA, 7u, 0.000425, "425uA")]
        [InlineData(CurrentSource.cs10uA, 8u, 0.000010, "10uA")]
        public void CurrentSourceTrimsTheChosenSourcesPot(CurrentSource source, uint pot, double current, string label)
        {
            var calParams = new TestParams
            {
                TargetCurrentSource = source, TargetValue = (float)current, CalCheckLimit = (float)(current * 0.02), Channels = new List<int> { 1 },
            };
            // The channel reads 1% above target across 1000 Ω. For 425 µA, 0.000425 × 1010 =
            // 0.42925 V, which is 0.00042925 A, so measured minus target is 0.00000425. That is 1%
            // of target, inside the 2% limit and equal to the expected trim.
            mInstrument.ResistorValue = 1000;
            AnalogInputSubsystem.ChannelReadings[1] = current * 1010;
            var routine = new CurrentSourceCalibration(calParams, mInstrument);

            var (returned, raised) = Run(routine);

            Assert.Same(Assert.Single(raised), returned);
            Assert.Equal(CalResult.Pass, returned.Result);
            Assert.Equal(label, routine.CurrentSourceString);
            Assert.StartsWith(label + " Current Source Calibration passed", returned.Description);
            // The tolerance scales with the current, since float registers cannot hold these small
            // values exactly.
            Assert.Equal(current * 0.01, ReadPot(1, pot, Wiper), current * 1e-4);
            Assert.Equal(current * 0.01, ReadPot(1, pot, User), current * 1e-4);
        }
        #endregion Current Source

        #region Bridge Supply
        [Theory]
        [InlineData(BaseExpander.Base, 0)]
        [InlineData(BaseExpander.Expander, 1)]
        public void BridgeSupplyTrimsTheChosenController(BaseExpander bridge, int controller)
        {
            // The bridge routine reads the instrument's ActualVoltageValue, not a channel. 5.0 −
            // 4.99 = 0.01 goes to pot 10 of chip 0 for Base and chip 1 for Expander.
            var calParams = new TestParams { TargetSensor = bridge, TargetValue = 5.0F, CalCheckLimit = 0.05F };
            mInstrument.ActualVoltageValue = 4.99F;

            var (returned, raised) = Run(new BridgeSupplyCalibration(calParams, mInstrument));

            Assert.Same(Assert.Single(raised), returned);
            Assert.Equal(CalResult.Pass, returned.Result);
            Assert.Equal(0.01, ReadPot(controller, 10, Wiper), 5);
            Assert.Equal(0.01, ReadPot(controller, 10, User), 5);
        }

        [Fact]
        public void BridgeSupplyOutsideCheckLimitFailsAndWritesNoPot()
        {
            var calParams = new TestParams { TargetValue = 5.0F, CalCheckLimit = 0.05F };
            // 4.8 is 0.2 from 5.0, beyond the 0.05 limit, and the test expects a fail with both
            // pot registers untouched.
            mInstrument.ActualVoltageValue = 4.8F;
            WritePot(0, 10, Wiper, 7);
            WritePot(0, 10, User, 7);

            var (returned, raised) = Run(new BridgeSupplyCalibration(calParams, mInstrument));

            Assert.Equal(CalResult.Fail, Assert.Single(raised).Result);
            Assert.Equal(7, ReadPot(0, 10, Wiper));
            Assert.Equal(7, ReadPot(0, 10, User));
        }
        #endregion Bridge Supply

        #region CJC
        [Fact]
        public void CjcTrimsTowardsTheInstrumentsTemperature()
        {
            // The target comes from the instrument's temperature (25), not from TargetValue. The
            // trim of 0.4 equals 25 − 24.5 − 0.1 and lands on pot 9 of chip 1 for Expander; the
            // 0.4 residual is within 0.5.
            var calParams = new TestParams { TargetSensor = BaseExpander.Expander, Channels = new List<int> { 2 }, ThermocoupleOffset = 0.1, CalCheckLimit = 0.5F };
            mInstrument.TargetTemperature = 25.0F;
            AnalogInputSubsystem.ChannelReadings[2] = 24.5;

            var (returned, raised) = Run(new CjcCalibration(calParams, mInstrument));

            Assert.Same(Assert.Single(raised), returned);
            Assert.Equal(CalResult.Pass, returned.Result);
            Assert.Equal(25.0, returned.TargetValue);
            Assert.Equal(0.4, ReadPot(1, 9, Wiper), 5);
            Assert.Equal(0.4, ReadPot(1, 9, User), 5);
        }

        [Fact]
        public void CjcSanityCheckFailsBeforeTrimming()
        {
            // A reading of 20 is 5 from 25, beyond the sanity limit of 1. The wiper reads 0
            // because it is never written, and the user register keeps its marker.
            var calParams = new TestParams { DoSanityCheck = true, SanityCheckLimit = 1 };
            mInstrument.TargetTemperature = 25.0F;
            AnalogInputSubsystem.ChannelReadings[0] = 20;
            WritePot(0, 9, User, 7);

            var (returned, raised) = Run(new CjcCalibration(calParams, mInstrument));

            Assert.Equal(CalResult.Fail, Assert.Single(raised).Result);
            Assert.Contains("sanity checked failed", returned.Description);
            Assert.Equal(0, ReadPot(0, 9, Wiper));
            Assert.Equal(7, ReadPot(0, 9, User));
        }
        #endregion CJC

        #region Failed Acquisition
        /// <summary>
        /// An acquisition that fails, on the first read or on the check read, ends the routine with
        /// one reported failure and leaves the user register alone.
        /// </summary>
        [Theory]
        [InlineData("Voltage", 0u, true)]
        [InlineData("CurrentSense", 6u, false)]
        [InlineData("CurrentSense", 6u, true)]
        [InlineData("CurrentSource", 7u, false)]
        [InlineData("CurrentSource", 7u, true)]
        [InlineData("Cjc", 9u, false)]
        [InlineData("Cjc", 9u, true)]
        public void FailedAcquisitionIsReportedAsAFailure(string routine, uint pot, bool checkRead)
        {
            // CurrentSourceValue and ResistorValue give the current routines the same inputs their
            // other tests use.
            var calParams = new TestParams { TargetValue = 1.0F, CurrentSourceValue = 0.5F };
            mInstrument.ResistorValue = 1000;
            // With checkRead, channel 0 reads 1.0 for the first acquisition only. The handler
            // below removes the reading once that buffer is done, so the next Start raises the
            // runtime error. Without checkRead, no channel is wired and the first read fails.
            if (checkRead)
            {
                // The channel comes unwired once its first buffer is done.
                AnalogInputSubsystem.ChannelReadings[0] = 1.0;
                DUT.Instance.AinSS.BufferDoneEvent += (sender, e) => AnalogInputSubsystem.ChannelReadings.Remove(0);
            }
            WritePot(0, pot, User, 7);
            CalProcBase calibration = routine switch
            {
                "Voltage" => new VoltageCalibration(calParams, mInstrument),
                "CurrentSense" => new CurrentSenseCalibration(calParams, mInstrument),
                "CurrentSource" => new CurrentSourceCalibration(calParams, mInstrument),
                _ => new CjcCalibration(calParams, mInstrument),
            };

            var (returned, raised) = Run(calibration);

            Assert.Same(Assert.Single(raised), returned);
            Assert.Equal(CalResult.Fail, returned.Result);
            Assert.Contains("null OlBuffer", returned.Description);
            // The user register keeps its marker, so no trim was saved.
            Assert.Equal(7, ReadPot(0, pot, User));
        }
        #endregion Failed Acquisition

        #region Reset To Factory
        [Fact]
        public void ResetToFactoryCopiesTheFactoryRegister()
        {
            // Each row pairs a routine with the chip and pot it restores: the voltage gain Fifty
            // on channel 1, current sense on channel 2, the 10 µA source on channel 3, the bridge
            // on Expander (chip 1) and the CJC on Base (chip 0).
            var routines = new (CalProcBase Routine, int Chip, uint Pot)[]
            {
                (new VoltageCalibration(new TestParams { CalType = VoltageCalType.Gain, ChannelGain = GainEnum.Fifty, Channels = new List<int> { 1 } }, mInstrument), 1, 5),
                (new CurrentSenseCalibration(new TestParams { Channels = new List<int> { 2 } }, mInstrument), 2, 6),
                (new CurrentSourceCalibration(new TestParams { TargetCurrentSource = CurrentSource.cs10uA, Channels = new List<int> { 3 } }, mInstrument), 3, 8),
                (new BridgeSupplyCalibration(new TestParams { TargetSensor = BaseExpander.Expander }, mInstrument), 1, 10),
                (new CjcCalibration(new TestParams { TargetSensor = BaseExpander.Base }, mInstrument), 0, 9),
            };

            foreach (var (routine, chip, pot) in routines)
            {
                // pot + 0.5 gives each row its own factory value, such as 5.5 for pot 5, distinct
                // from the marker 7.
                WritePot(chip, pot, Factory, pot + 0.5F);
                WritePot(chip, pot, Wiper, 7);
                WritePot(chip, pot, User, 7);

                routine.ResetToFactory();

                Assert.Equal(pot + 0.5F, ReadPot(chip, pot, Wiper));
                Assert.Equal(pot + 0.5F, ReadPot(chip, pot, User));
            }
        }
        #endregion Reset To Factory

        #region Test Mode
        /// <summary>
        /// No channel is wired, so a routine that read the board would fail to acquire.
        /// </summary>
        [Theory]
        [InlineData(CalResult.Pass)]
        [InlineData(CalResult.Fail)]
        public void TestModeReportsTheChosenResultAndWritesNoPot(CalResult testModeResult)
        {
            // Results should follow TestModeResult. No channel is wired, so any board read would
            // turn into an acquisition failure.
            var calParams = new TestParams { TestMode = true, TestModeResult = testModeResult, TargetValue = 1.0F, CalCheckLimit = 0.05F };
            mInstrument.ActualVoltageValue = 1.0F;
            // These are the chip 0 pots that the routines write in the other tests: 0 voltage
            // offset, 6 current sense, 7 the 425 µA source, 9 CJC and 10 bridge.
            foreach (uint pot in new uint[] { 0, 6, 7, 9, 10 })
            {
                WritePot(0, pot, Wiper, 7);
                WritePot(0, pot, User, 7);
            }

            var routines = new CalProcBase[]
            {
                new VoltageCalibration(calParams, mInstrument),
                new CurrentSenseCalibration(calParams, mInstrument),
                new CurrentSourceCalibration(calParams, mInstrument),
                new CjcCalibration(calParams, mInstrument),
            };
            foreach (CalProcBase routine in routines)
            {
                var (returned, raised) = Run(routine);
                Assert.Same(Assert.Single(raised), returned);
                Assert.Equal(testModeResult, returned.Result);
            }
            // The instrument was still set to the 1.0 target in test mode.
            Assert.Equal(1.0F, mInstrument.LastSetValue);

            // The bridge supply still checks the instrument's reading, which is on target.
            Assert.Equal(CalResult.Pass, Run(new BridgeSupplyCalibration(calParams, mInstrument)).Returned.Result);

            // No pot changed in test mode.
            foreach (uint pot in new uint[] { 0, 6, 7, 9, 10 })
            {
                Assert.Equal(7, ReadPot(0, pot, Wiper));
                Assert.Equal(7, ReadPot(0, pot, User));
            }
        }
        #endregion Test Mode
    }
}
