/*
 * Checks DUT's board handling: only Board0 is listed, GetOneBuffer fills the requested number of
 * samples with the channel's reading, and Close drops the device until Init reopens it. An unwired
 * channel returns null even when a stray buffer-done arrives first.
 */
using System.Linq;
using OpenLayers.Base;
using Xunit;

namespace CalibrationCommon.Tests
{
    public class DutTests : BoardTest
    {
        [Fact]
        public void FindsOpensReadsAndReopensTheBoard()
        {
            // Board1 is left out of the list.
            Assert.Equal(new[] { "Board0" }, DUT.Instance.AvailableDevices);
            AnalogInputSubsystem.ChannelReadings[3] = 1.25;

            OlBuffer buffer = DUT.Instance.GetOneBuffer(3, 1, 1000, 8);
            Assert.Equal(Enumerable.Repeat(1.25, 8), buffer.GetDataAsVolts());

            DUT.Instance.Close();
            Assert.Null(DUT.Instance.Device);
            DUT.Instance.Init("Board0");
            Assert.Equal(1.25, DUT.Instance.GetOneBuffer(3, 1, 1000, 2).GetDataAsVolts().Average());
        }

        [Fact]
        public void GetOneBufferReturnsNullOnFailureEvent()
        {
            Assert.Null(DUT.Instance.GetOneBuffer(5, 1, 1000, 4));

            // A buffer done that the board raises after its caller stopped waiting is not taken
            // for the next acquisition's.
            AnalogInputSubsystem.ChannelReadings[3] = 1.25;
            DUT.Instance.GetOneBuffer(3, 1, 1000, 4);
            // Starting again with no caller waiting raises a buffer done for channel 3.
            DUT.Instance.AinSS.Start();
            Assert.Null(DUT.Instance.GetOneBuffer(5, 1, 1000, 4));
        }
    }
}
