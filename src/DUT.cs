/*
 * Holds the single connection to the data acquisition device and its analog input subsystem,
 * shared by every calibration procedure through Instance. Init must be called before any
 * acquisition or pot access. It closes any earlier connection, opens the named device, subscribes
 * to the subsystem's events and creates the two signals that GetOneBuffer waits on. The subsystem
 * event handlers set those signals, and GetOneBuffer turns them into a returned buffer or null.
 * The cal pot methods pass raw float bit patterns to the device's diagnostic calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using OpenLayers.Base;

namespace CalibrationCommon
{
    public class DUT : IDisposable
    {
        const int BufferDoneId = 0;
        const int UnexpectedStopId = 1;
        const int EEPROM_CJC_POT_OFFSET_32 = 0x780;

        Device mDevice;
        AnalogInputSubsystem mAinSS;
        AutoResetEvent mBufferDoneEvent;
        AutoResetEvent mUnexpectedStopEvent;
        /// <summary>
        /// Index order matters: WaitAny returns the array index of the signalled event, which is
        /// compared with BufferDoneId.
        /// </summary>
        AutoResetEvent[] mThreadEvents;
        OlBuffer mOlBuffer;

        /// <summary>
        /// Marked volatile so the unlocked first check in Instance sees a fully published object.
        /// </summary>
        private static volatile DUT instance;
        private static object syncRoot = new object();

        public Device Device
        {
            get
            {
                return mDevice;
            }
        }

        public AnalogInputSubsystem AinSS
        {
            get
            {
                return mAinSS;
            }
        }

        public List<string> AvailableDevices
        {
            get
            {
                // Each device is opened only to read its driver name and is disposed straight
                // away; only names whose driver name contains "DT9829" are kept.
                var retList = new List<string>();

                var dl = DeviceMgr.Get().GetDeviceNames();
                foreach (string dev in dl)
                {
                    Device device = new Device(dev);
                    if (device.DriverName.Contains("DT9829"))
                        retList.Add(dev);
                    device.Dispose();
                }

                return retList;
            }
        }

        public void Init(String deviceName)
        {
            // Calling Init again first releases the previous device and its handlers.
            Close();

            // Device
            mDevice = new Device(deviceName);

            // AIN SS
            mAinSS = mDevice.AnalogInputSubsystem(0);
            mAinSS.BufferDoneEvent += mAinSS_BufferDoneEvent;
            mAinSS.DeviceRemovedEvent += mAinSS_DeviceRemovedEvent;
            mAinSS.DriverRunTimeErrorEvent += AinSS_DriverRunTimeErrorEvent;
            mAinSS.GeneralFailureEvent += AinSS_GeneralFailureEvent;

            // threads
            mBufferDoneEvent = new AutoResetEvent(false);
            mUnexpectedStopEvent = new AutoResetEvent(false);
            mThreadEvents = new AutoResetEvent[2];
            mThreadEvents[BufferDoneId] = mBufferDoneEvent;
            mThreadEvents[UnexpectedStopId] = mUnexpectedStopEvent;
            mOlBuffer = null;
        }

        public void Close()
        {
            if (mAinSS != null)
            {
                mAinSS.BufferDoneEvent -= mAinSS_BufferDoneEvent;
                mAinSS.DeviceRemovedEvent -= mAinSS_DeviceRemovedEvent;
                mAinSS.DriverRunTimeErrorEvent -= AinSS_DriverRunTimeErrorEvent;
                mAinSS.GeneralFailureEvent -= AinSS_GeneralFailureEvent;
                // The handlers are detached before the events are closed, so the callbacks that
                // call Set are removed first.
                mBufferDoneEvent.Close();
                mBufferDoneEvent = null;
                mUnexpectedStopEvent.Close();
                mUnexpectedStopEvent = null;
                mAinSS.Dispose();
                mAinSS = null;
            }

            if (mDevice != null)
            {
                mDevice.Dispose();
                mDevice = null;
            }

        }

        public OlBuffer GetOneBuffer(int channel, double gain, double rate, int numberOfSamples)
        {
            // Same as the overload below, with no wait between configuring and starting.
            return GetOneBuffer(channel, gain, rate, numberOfSamples, 0);
        }

        public OlBuffer GetOneBuffer(int channel, double gain, double rate, int numberOfSamples, int msWait)
        {
            //  Stop, if necessary
            if (mAinSS.IsRunning)
            {
                // A running acquisition is aborted and given 250 ms before the subsystem is
                // reconfigured.
                mAinSS.Abort();
                Thread.Sleep(250);
            }

            OlBuffer buf = new OlBuffer(numberOfSamples, mAinSS);

            // Only the requested channel is acquired, at the given gain; each call replaces the
            // channel list.
            mAinSS.ChannelList.Clear();
            mAinSS.ChannelList.Add(channel);
            mAinSS.ChannelList[0].Gain = gain;

            mAinSS.DataFlow = DataFlow.OL_DF_SINGLEVALUE;
            mAinSS.Clock.Frequency = rate;

            if (mAinSS.SupportsDataFilters)
                mAinSS.DataFilterType = DataFilterType.OLNET_DF_LINEAR;

            mAinSS.BufferQueue.QueueBuffer(buf);
            mAinSS.Config();

            if (msWait != 0)
                Thread.Sleep(msWait);

            // A signal left from an earlier acquisition, such as a buffer done after its wait timed
            // out, is cleared so the wait below sees only this one.
            mBufferDoneEvent.Reset();
            mUnexpectedStopEvent.Reset();
            mAinSS.Start();

            // Waits up to 5000 ms. An unexpected stop returns index 1 and a timeout returns
            // WaitHandle.WaitTimeout, and both give null.
            int eventId = WaitHandle.WaitAny(mThreadEvents, 5000);
            if (eventId == BufferDoneId)
                mOlBuffer = buf;
            else
                mOlBuffer = null;

            return mOlBuffer;
        }

        #region DT968
        internal void WriteCalPot(int ChipNum, uint PotNum, uint RegNum, float PotValue)
        {
            // The float's bits are sent unchanged rather than converted to a number: 1.0f goes out
            // as 0x3F800000.
            uint dataToWrite = BitConverter.ToUInt32(BitConverter.GetBytes(PotValue), 0);
            mDevice.DiagWriteCalPot((uint)ChipNum, PotNum, RegNum, dataToWrite);
            Thread.Sleep(100);
            // Waits 100 ms after the write, then reads the same register back.
            ReadCalPot(ChipNum, PotNum, RegNum);
        }

        internal float ReadCalPot(int ChipNum, uint PotNum, uint RegNum)
        {
            uint retVal = mDevice.DiagReadCalPot((uint)ChipNum, PotNum, RegNum);
            // Inverse of the packing in WriteCalPot: the returned 32 bits are read as a float.
            return BitConverter.ToSingle(BitConverter.GetBytes(retVal), 0);
        }
        #endregion DT968

        #region OlEvent Handlers
        void AinSS_GeneralFailureEvent(object sender, GeneralEventArgs eventArgs)
        {
            //  Unexpected General
            mUnexpectedStopEvent.Set();
        }

        void AinSS_DriverRunTimeErrorEvent(object sender, DriverRunTimeErrorEventArgs eventArgs)
        {
            //  Unexpected Driver Error
            mUnexpectedStopEvent.Set();
        }

        void mAinSS_DeviceRemovedEvent(object sender, GeneralEventArgs eventArgs)
        {
            //  About to be unplugged
            mUnexpectedStopEvent.Set();
        }

        void mAinSS_BufferDoneEvent(object sender, BufferDoneEventArgs eventArgs)
        {
            // set the event
            mBufferDoneEvent.Set();
        }
        #endregion OlEvent Handlers


        #region Singleton Impl
        public static DUT Instance
        {
            get
            {
                // Double-checked locking: the lock is taken only while no instance exists.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new DUT();
                    }
                }

                return instance;
            }
        }
        #endregion Singleton Impl

        #region IDisposable Support
        /// <summary>
        /// Releases the device through Close but leaves the singleton in place, so Instance still
        /// returns it and Init can reopen a device.
        /// </summary>
        public void Dispose()
        {
            //  Stop, if necessary
            Close();
        }
        #endregion IDisposable Support
    }
}
