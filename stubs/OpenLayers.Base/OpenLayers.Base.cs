// STAND-IN: this is not the board maker's OpenLayers.Base library and no board sits behind it. It is
// a plain replacement, written from the calls that CalibrationCommon makes and holding only those
// members, so that the library builds and runs here. It simulates two boards, one of the driver
// that DUT looks for ("DT9829") and one of another driver; their calibration pot registers are
// kept in memory for the life of the process, and each channel reads the value that the bench
// (a test or the example) sets in AnalogInputSubsystem.ChannelReadings. Pots do not feed back
// into readings: it is not a model of the board.

using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenLayers.Base
{
    #region Enums
    public enum SubsystemType
    {
        OL_SS_ANALOG_INPUT = 0,
        AnalogInput = OL_SS_ANALOG_INPUT,
    }

    public enum IOType
    {
        OL_IO_TYPE_VOLTAGE,
        OL_IO_TYPE_RESISTANCE,
        OL_IO_TYPE_THERMOCOUPLE,
        CurrentExcit,
    }

    public enum DataFlow
    {
        OL_DF_SINGLEVALUE,
    }

    public enum DataFilterType
    {
        OLNET_DF_LINEAR,
    }

    public enum ExcitationCurrentSource
    {
        OL_EXCITATION_CURRENT_SOURCE_INTERNAL,
    }

    public enum SensorWiringConfiguration
    {
        OL_SWC_4_WIRE,
    }

    public enum ThermocoupleType
    {
    }

    public enum TemperatureUnit
    {
        Celsius,
    }
    #endregion Enums

    #region Event Args
    public class GeneralEventArgs : EventArgs
    {
    }

    public class DriverRunTimeErrorEventArgs : EventArgs
    {
    }

    public class BufferDoneEventArgs : EventArgs
    {
    }
    #endregion Event Args

    /// <summary>
    /// Lists the simulated boards.
    /// </summary>
    public class DeviceMgr
    {
        private static readonly DeviceMgr mInstance = new DeviceMgr();

        public static DeviceMgr Get()
        {
            return mInstance;
        }

        public string[] GetDeviceNames()
        {
            return Device.Boards.Keys.ToArray();
        }
    }

    /// <summary>
    /// One simulated board, opened by name; a name that is not listed throws.
    /// </summary>
    public class Device : IDisposable
    {
        /// <summary>
        /// Board name to driver name.
        /// </summary>
        internal static readonly Dictionary<string, string> Boards = new Dictionary<string, string>
        {
            { "Board0", "DT9829" },
            { "Board1", "OtherDriver" },
        };

        /// <summary>
        /// Pot registers by (board, chip, pot, register); they outlive a Device object, as a
        /// board's memory does.
        /// </summary>
        private static readonly Dictionary<(string, uint, uint, uint), uint> mPotRegisters = new Dictionary<(string, uint, uint, uint), uint>();

        private readonly string mName;

        public Device(string name)
        {
            if (!Boards.ContainsKey(name))
                throw new ArgumentException("No device named " + name);
            mName = name;
        }

        public string DriverName
        {
            get { return Boards[mName]; }
        }

        public AnalogInputSubsystem AnalogInputSubsystem(int element)
        {
            return new AnalogInputSubsystem();
        }

        public void DiagWriteCalPot(uint chip, uint pot, uint register, uint data)
        {
            mPotRegisters[(mName, chip, pot, register)] = data;
        }

        /// <summary>
        /// A register never written reads 0.
        /// </summary>
        public uint DiagReadCalPot(uint chip, uint pot, uint register)
        {
            uint data;
            mPotRegisters.TryGetValue((mName, chip, pot, register), out data);
            return data;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Analog input: Start fills the queued buffer at once with the reading of the channel in
    /// ChannelList[0] and raises BufferDoneEvent.
    /// </summary>
    public class AnalogInputSubsystem : IDisposable
    {
        /// <summary>
        /// The bench: the value each channel reads, in volts (degrees on a thermocouple channel). A
        /// channel with no value is not wired, and Start raises DriverRunTimeErrorEvent for it.
        /// </summary>
        public static readonly Dictionary<int, double> ChannelReadings = new Dictionary<int, double>();

        public event EventHandler<BufferDoneEventArgs> BufferDoneEvent;
        public event EventHandler<DriverRunTimeErrorEventArgs> DriverRunTimeErrorEvent;
#pragma warning disable 67 // nothing in the stand-in removes the board or fails it
        public event EventHandler<GeneralEventArgs> DeviceRemovedEvent;
        public event EventHandler<GeneralEventArgs> GeneralFailureEvent;
#pragma warning restore 67

        public ChannelList ChannelList { get; } = new ChannelList();
        public Clock Clock { get; } = new Clock();
        public BufferQueue BufferQueue { get; } = new BufferQueue();
        public SupportedChannels SupportedChannels { get; } = new SupportedChannels();
        public DataFlow DataFlow { get; set; }
        public DataFilterType DataFilterType { get; set; }
        public bool IsRunning { get; private set; }

        public bool SupportsDataFilters
        {
            get { return true; }
        }

        public void Config()
        {
        }

        public void Start()
        {
            double reading;
            if (!ChannelReadings.TryGetValue(ChannelList[0].PhysicalChannelNumber, out reading))
            {
                if (DriverRunTimeErrorEvent != null)
                    DriverRunTimeErrorEvent(this, new DriverRunTimeErrorEventArgs());
                return;
            }

            BufferQueue.Queued.Fill(reading);
            if (BufferDoneEvent != null)
                BufferDoneEvent(this, new BufferDoneEventArgs());
        }

        public void Abort()
        {
            IsRunning = false;
        }

        public void Dispose()
        {
        }
    }

    public class Clock
    {
        public double Frequency { get; set; }
    }

    public class BufferQueue
    {
        internal OlBuffer Queued { get; private set; }

        public void QueueBuffer(OlBuffer buffer)
        {
            Queued = buffer;
        }
    }

    public class ChannelList
    {
        private readonly List<ChannelListEntry> mEntries = new List<ChannelListEntry>();

        public ChannelListEntry this[int index]
        {
            get { return mEntries[index]; }
        }

        public void Clear()
        {
            mEntries.Clear();
        }

        public ChannelListEntry Add(int physicalChannel)
        {
            var entry = new ChannelListEntry(new SupportedChannelInfo(physicalChannel));
            mEntries.Add(entry);
            return entry;
        }
    }

    public class ChannelListEntry
    {
        public ChannelListEntry(SupportedChannelInfo info)
        {
            PhysicalChannelNumber = info.PhysicalChannelNumber;
        }

        internal int PhysicalChannelNumber { get; private set; }
        public double Gain { get; set; }
    }

    public class SupportedChannels
    {
        public SupportedChannelInfo GetChannelInfo(SubsystemType subsystemType, int channel)
        {
            return new SupportedChannelInfo(channel);
        }
    }

    /// <summary>
    /// A channel's settings; the stand-in keeps them but reads every mode alike.
    /// </summary>
    public class SupportedChannelInfo
    {
        internal SupportedChannelInfo(int physicalChannel)
        {
            PhysicalChannelNumber = physicalChannel;
        }

        internal int PhysicalChannelNumber { get; private set; }
        public IOType MultiSensorType { get; set; }
        public bool InputTerminationEnabled { get; set; }
        public ExcitationCurrentSource ExcitationCurrentSource { get; set; }
        public double ExcitationCurrentValue { get; set; }
        public SensorWiringConfiguration SensorWiringConfiguration { get; set; }
        public ThermocoupleType ThermocoupleType { get; set; }
    }

    /// <summary>
    /// Samples of one acquisition.
    /// </summary>
    public class OlBuffer
    {
        private readonly double[] mSamples;

        public OlBuffer(int numberOfSamples, AnalogInputSubsystem subsystem)
        {
            mSamples = new double[numberOfSamples];
        }

        internal void Fill(double reading)
        {
            for (int i = 0; i < mSamples.Length; i++)
                mSamples[i] = reading;
        }

        public double[] GetDataAsVolts()
        {
            return (double[])mSamples.Clone();
        }

        /// <summary>
        /// The samples as degrees: the bench sets a thermocouple channel in degrees, so no
        /// conversion is made.
        /// </summary>
        public double[] GetDataAsTemperatureDouble(ChannelListEntry entry, TemperatureUnit unit)
        {
            return GetDataAsVolts();
        }
    }
}
