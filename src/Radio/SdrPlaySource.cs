using System;
using System.Runtime.InteropServices;

namespace ScopeViewApp.Radio
{
    /// <summary>
    /// SDRplay source on sdrplay_api.dll with callback streaming. Opening and
    /// closing the API, and all device calls, are serialized by one
    /// process-wide gate.
    /// </summary>
    internal sealed class SdrPlaySource : IRadioSource
    {
        private readonly object _sync = new object();
        /// <summary>
        /// Shared by every instance, because opening and closing the API are process-wide; _apiOpen
        /// and _sessions (the instances holding a selected device) are read and written only while
        /// this gate is held.
        /// </summary>
        private static readonly object ApiGate = new object();
        private static bool _apiOpen;
        private static int _sessions;

        /// <summary>
        /// 0 means no tuner was set in the device record, and every Update then targets tuner A.
        /// </summary>
        private const int TunerNeither = 0;
        private const int TunerB = 2;
        private const int RspDuoSingleTuner = 1;
        /// <summary>
        /// The only event id OnEvent acts on.
        /// </summary>
        private const int EventPowerOverloadChange = 1;

        // field offsets in sdrplay_api_DevParamsT and sdrplay_api_RxChannelParamsT
        private const int OffPpm = 0;
        /// <summary>
        /// The first two offsets apply to the block at _devParams and the rest to _rxChannel; a
        /// wrong offset writes into some other field of the native structure.
        /// </summary>
        private const int OffFsHz = 8;
        private const int OffBwType = 0;
        private const int OffIfType = 4;
        private const int OffGrdB = 12;
        private const int OffLnaState = 16;
        private const int OffRfHz = 40;

        private double _sampleRate = 2e6;
        private long _freq = 439755000;
        private int _gainTenths = 157;
        private bool _agc;
        private int _ppm;

        /// <summary>
        /// Copy of the selected device record; its dev handle addresses every per-device call.
        /// </summary>
        private SdrPlayNative.DeviceT _device;
        /// <summary>
        /// _selected and _inited record which teardown steps Stop still owes: ReleaseDevice and
        /// Uninit respectively.
        /// </summary>
        private bool _selected;
        private bool _inited;
        private IIqConsumer _consumer;
        /// <summary>
        /// Passed to Init as the callback context; Push and OnEvent resolve it back to this
        /// instance.
        /// </summary>
        private GCHandle _self;
        // callbacks must be strongly referenced for the whole session
        private SdrPlayNative.CallbackFnsT _cbFns;
        private SdrPlayNative.StreamCallback _streamA, _streamB;
        private SdrPlayNative.EventCallback _eventCb;
        private IntPtr _rxChannel;          // RSP_<tuner>_ChannelParamsT in RxChannelA
        private IntPtr _devParams;          // sdrplay_api_DevParamsT
        /// <summary>
        /// Read by Push on the API thread; Stop clears it first so callbacks arriving during
        /// teardown are dropped.
        /// </summary>
        private bool _running;

        public RadioKind Kind { get { return RadioKind.SdrPlay; } }
        public bool IsRunning { get { return _running; } }
        public double SampleRate { get { return _sampleRate; } }

        public long CenterFrequencyHz
        {
            get { return _freq; }
            // Before Start the value is only stored; Start writes it into the channel parameters.
            set { _freq = value; ApplyRf(); }
        }

        public bool Agc
        {
            get { return _agc; }
            set { _agc = value; ApplyGain(); }
        }

        public int GainTenthsDb
        {
            get { return _gainTenths; }
            set { _gainTenths = value; ApplyGain(); }
        }

        public int FrequencyCorrectionPpm
        {
            get { return _ppm; }
            set { _ppm = value; ApplyPpm(); }
        }

        /// <summary>
        /// No ppm adjustment here; the correction goes to the library as its own field.
        /// </summary>
        public long HardwareCenterFrequencyHz { get { return _freq; } }
        public int[] AvailableGains { get { return RtlSdrSource.R820TGains; } }

        public static RadioDeviceInfo[] ListDevices()
        {
            if (!NativeProbe.SdrPlayReady) return new RadioDeviceInfo[0];
            lock (ApiGate)
            {
                // True only if this call opened the API, so the finally block closes only an API
                // that no session holds.
                bool openedHere = false;
                try
                {
                    EnsureApiOpen(ref openedHere);
                    // The device list is read while the library's device lock is held.
                    SdrPlayNative.LockDeviceApi();
                    SdrPlayNative.DeviceT[] devs = new SdrPlayNative.DeviceT[SdrPlayNative.MaxDevices];
                    uint n;
                    int err = SdrPlayNative.GetDevices(devs, out n, (uint)devs.Length);
                    SdrPlayNative.UnlockDeviceApi();
                    if (err != SdrPlayNative.Success || n == 0) return new RadioDeviceInfo[0];
                    RadioDeviceInfo[] infos = new RadioDeviceInfo[(int)n];
                    for (int i = 0; i < (int)n; i++)
                    {
                        infos[i] = new RadioDeviceInfo();
                        infos[i].Kind = RadioKind.SdrPlay;
                        // Position in the GetDevices list, the same list Start indexes with
                        // deviceIndex.
                        infos[i].Index = i;
                        infos[i].HwVer = devs[i].hwVer;
                        string serial = devs[i].SerNo ?? "";
                        infos[i].Name = "SDRplay " + SdrPlayNative.HardwareName(devs[i].hwVer) + "  " + serial + "  [sdrplay_api]";
                    }
                    return infos;
                }
                catch (DllNotFoundException) { return new RadioDeviceInfo[0]; }
                catch (EntryPointNotFoundException) { return new RadioDeviceInfo[0]; }
                finally { if (openedHere) TryCloseApi(); }
            }
        }

        public unsafe void Start(int deviceIndex, double sampleRate, long frequencyHz, IIqConsumer consumer)
        {
            // Stopping first releases any previous device and handle, so Start can be called again
            // on a running source.
            Stop();
            if (consumer == null) throw new ArgumentNullException("consumer");
            _consumer = consumer;
            _sampleRate = sampleRate;
            _freq = frequencyHz;

            // keep delegates + self handle alive for the unmanaged callbacks
            _streamA = OnStreamA; _streamB = OnStreamB; _eventCb = OnEvent;
            _cbFns.StreamACbFn = _streamA;
            _cbFns.StreamBCbFn = _streamB;
            _cbFns.EventCbFn = _eventCb;
            // Normal handle; its ToIntPtr value is the context Init passes back to every callback.
            _self = GCHandle.Alloc(this);

            lock (ApiGate)
            {
                bool openedHere = false;
                // openedHere is not used afterwards: the API stays open through the session and
                // Stop closes it.
                EnsureApiOpen(ref openedHere);
                Check(SdrPlayNative.LockDeviceApi(), "LockDeviceApi");

                SdrPlayNative.DeviceT[] devs = new SdrPlayNative.DeviceT[SdrPlayNative.MaxDevices];
                uint n;
                // The list is fetched again, and an out-of-range deviceIndex fails the same way as
                // an empty list.
                if (SdrPlayNative.GetDevices(devs, out n, (uint)devs.Length) != SdrPlayNative.Success || n == 0
                    || deviceIndex < 0 || deviceIndex >= (int)n)
                {
                    // The device lock is released before throwing so later calls can take it.
                    SdrPlayNative.UnlockDeviceApi();
                    throw new InvalidOperationException("没有可用的 SDRplay 设备。");
                }
                _device = devs[deviceIndex];
                // RSPduo in single-tuner mode
                if (_device.hwVer == SdrPlayNative.RspDuo)
                {
                    // Forces tuner A and single-tuner mode on an RSPduo, so _rxChannel below stays
                    // on channel A.
                    _device.tuner = SdrPlayNative.TunerA;
                    _device.rspDuoMode = RspDuoSingleTuner;
                }
                int err = SdrPlayNative.SelectDevice(ref _device);
                // Unlocked before Check, so a failed selection still releases the device lock.
                SdrPlayNative.UnlockDeviceApi();
                Check(err, "SelectDevice");
                _selected = true;
                // Counts selected devices across all instances; Stop decrements it and closes the
                // API only at zero.
                _sessions++;

                // pointer layout for device's default channel
                IntPtr pp;
                Check(SdrPlayNative.GetDeviceParams(_device.dev, out pp), "GetDeviceParams");
                if (pp == IntPtr.Zero) throw new InvalidOperationException("GetDeviceParams 返回空指针。");
                // pp points to a row of pointers: device parameters first, then channel A, then
                // channel B.
                IntPtr dev = Marshal.ReadIntPtr(pp, 0);
                _devParams = dev;
                _rxChannel = Marshal.ReadIntPtr(pp, IntPtr.Size);
                if (_device.tuner == TunerB)
                {
                    IntPtr b = Marshal.ReadIntPtr(pp, IntPtr.Size * 2);
                    // Channel A stays in use when the channel B pointer is null.
                    if (b != IntPtr.Zero) _rxChannel = b;
                }

                // configure before init
                if (dev != IntPtr.Zero)
                {
                    // Written only when the device block exists.
                    WriteDouble(dev, OffFsHz, sampleRate);
                    WriteDouble(dev, OffPpm, _ppm);
                }
                if (_rxChannel != IntPtr.Zero)
                {
                    // 1.536 MHz analog bandwidth, zero IF
                    Marshal.WriteInt32(_rxChannel, OffBwType, SdrPlayNative.Bw1536);
                    Marshal.WriteInt32(_rxChannel, OffIfType, SdrPlayNative.IfZero);
                    WriteDouble(_rxChannel, OffRfHz, frequencyHz);
                    // The same gain fields ApplyGain rewrites later.
                    WriteGainFields();
                }

                // Init comes last; if it throws, _inited and _running stay false while the device
                // stays selected for Stop to release.
                Check(SdrPlayNative.Init(_device.dev, ref _cbFns, GCHandle.ToIntPtr(_self)), "Init");
                _inited = true;
                _running = true;
            }
        }

        public void Stop()
        {
            // Cleared before taking the lock, so Push stops delivering even while Stop waits for
            // the gate.
            _running = false;
            lock (ApiGate)
            {
                if (_inited && _device.dev != IntPtr.Zero)
                {
                    try { SdrPlayNative.Uninit(_device.dev); } catch { }
                    _inited = false;
                }
                if (_selected)
                {
                    try { SdrPlayNative.ReleaseDevice(ref _device); } catch { }
                    _selected = false;
                    _sessions--;
                }
                // Closes even an API that ListDevices did not open, since a session holds the API
                // open until here, but only once no other instance holds a device.
                if (_sessions == 0) TryCloseApi();
            }
            // Freed only after Uninit, once the library has been told to stop calling back.
            if (_self.IsAllocated) _self.Free();
            _consumer = null;
            // With the pointers cleared, the Apply methods return early until the next Start.
            _rxChannel = IntPtr.Zero;
            _devParams = IntPtr.Zero;
        }

        public void Dispose() { Stop(); }

        private void ApplyPpm()
        {
            lock (ApiGate)
            {
                // Before Start or after Stop the value is only stored for the next Start.
                if (!_inited || _devParams == IntPtr.Zero) return;
                WriteDouble(_devParams, OffPpm, _ppm);
                int tuner = _device.tuner == TunerNeither ? SdrPlayNative.TunerA : _device.tuner;
                SdrPlayNative.Update(_device.dev, tuner, SdrPlayNative.UpdateDevPpm, 0);
            }
        }

        private void ApplyRf()
        {
            lock (ApiGate)
            {
                if (!_inited || _rxChannel == IntPtr.Zero) return;
                WriteDouble(_rxChannel, OffRfHz, _freq);
                SdrPlayNative.Update(_device.dev, _device.tuner == TunerNeither ? SdrPlayNative.TunerA : _device.tuner, SdrPlayNative.UpdateTunerFrf, 0);
            }
        }

        private void ApplyGain()
        {
            lock (ApiGate)
            {
                if (!_inited || _rxChannel == IntPtr.Zero) return;
                WriteGainFields();
                int tuner = _device.tuner == TunerNeither ? SdrPlayNative.TunerA : _device.tuner;
                // Both updates are sent because WriteGainFields changes the gain reduction and the
                // AGC setting together.
                SdrPlayNative.Update(_device.dev, tuner, SdrPlayNative.UpdateTunerGr, 0);
                SdrPlayNative.Update(_device.dev, tuner, SdrPlayNative.UpdateCtrlAgc, 0);
            }
        }

        private void WriteGainFields()
        {
            // Same mapping as in MirSdrSource: 157 tenths gives 59 - 15 = 44, clamped to 20..59.
            int gr = 59 - _gainTenths / 10;
            if (gr < 20) gr = 20; if (gr > 59) gr = 59;
            // With AGC on, 40 dB is written as the starting reduction in place of the requested
            // gain.
            Marshal.WriteInt32(_rxChannel, OffGrdB, _agc ? 40 : gr);
            Marshal.WriteByte(_rxChannel, OffLnaState, 0);
            // AGC enable field of the control parameters (0 = off, 2 = on)
            const int agcOffset = 80;
            Marshal.WriteInt32(_rxChannel, agcOffset, _agc ? SdrPlayNative.Agc50Hz : SdrPlayNative.AgcDisable);
        }

        // ---------------- callbacks (API worker thread) ----------------

        private static unsafe void OnStreamA(short* xi, short* xq, IntPtr paramsPtr, uint numSamples, uint reset, IntPtr ctx)
        {
            // Both tuners' streams take the same path; paramsPtr and reset are not used.
            Push(xi, xq, numSamples, ctx);
        }

        private static unsafe void OnStreamB(short* xi, short* xq, IntPtr paramsPtr, uint numSamples, uint reset, IntPtr ctx)
        {
            Push(xi, xq, numSamples, ctx);
        }

        private static unsafe void Push(short* xi, short* xq, uint numSamples, IntPtr ctx)
        {
            // Null pointers, a missing context or an empty block return without reaching the
            // consumer.
            if (ctx == IntPtr.Zero || xi == null || xq == null || numSamples == 0) return;
            GCHandle h = GCHandle.FromIntPtr(ctx);
            if (!h.IsAllocated) return;
            SdrPlaySource s = h.Target as SdrPlaySource;
            if (s == null || !s._running) return;
            // Copied to a local, so a concurrent Stop setting the field to null cannot land
            // between the check and the call.
            IIqConsumer c = s._consumer;
            if (c == null) return;
            c.PushI16(xi, xq, (int)numSamples);
        }

        private static void OnEvent(int eventId, int tuner, IntPtr paramsPtr, IntPtr ctx)
        {
            // Every other event id is ignored.
            if (eventId != EventPowerOverloadChange || ctx == IntPtr.Zero) return;
            GCHandle h = GCHandle.FromIntPtr(ctx);
            if (!h.IsAllocated) return;
            SdrPlaySource s = h.Target as SdrPlaySource;
            if (s == null || s._device.dev == IntPtr.Zero) return;
            // acknowledge the power-overload message
            SdrPlayNative.Update(s._device.dev, tuner == TunerNeither ? SdrPlayNative.TunerA : tuner,
                SdrPlayNative.UpdateCtrlOverloadMsgAck, 0);
        }

        private static void EnsureApiOpen(ref bool openedHere)
        {
            // Callers hold ApiGate, so this check and the open that follows happen as one step.
            if (_apiOpen) return;
            Check(SdrPlayNative.Open(), "Open");
            _apiOpen = true;
            openedHere = true;
        }

        private static void TryCloseApi()
        {
            if (!_apiOpen) return;
            // A failing Close is ignored and the API is still recorded closed, so the next
            // EnsureApiOpen opens it again.
            try { SdrPlayNative.Close(); } catch { }
            _apiOpen = false;
        }

        private static void Check(int err, string what)
        {
            if (err != SdrPlayNative.Success)
                throw new InvalidOperationException("SDRplay " + what + " 失败: " + SdrPlayNative.GetErrorString(err));
        }

        private static void WriteDouble(IntPtr ptr, int offset, double value)
        {
            // Bytes in the machine's byte order, copied byte by byte, so the offset need not be
            // aligned for a double.
            byte[] b = BitConverter.GetBytes(value);
            Marshal.Copy(b, 0, IntPtr.Add(ptr, offset), 8);
        }
    }
}
