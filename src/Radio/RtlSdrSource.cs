/*
 * Streams 8-bit IQ bytes from an rtlsdr device to a consumer. RtlSdrNative declares the cdecl
 * entry points by module name, matching the DLL that NativeProbe preloads. RtlSdrSource opens a
 * device, applies rate, correction, frequency and gain, then blocks a background thread in the
 * async read, whose native callback hands each buffer to the consumer. A GCHandle to the instance
 * travels through the native context pointer. Settings written before Start are cached in fields
 * and pushed when the device opens; _sync serializes the setter-driven device calls with Close in
 * Stop.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ScopeViewApp.Radio
{
    /// <summary>
    /// ToString returns Name, so list controls that show items through ToString display the device
    /// name.
    /// </summary>
    sealed class RadioDeviceInfo
    {
        public RadioKind Kind;
        public int Index;
        public string Name;
        public byte HwVer;

        public override string ToString()
        {
            return Name;
        }
    }

    static class RtlSdrNative
    {
        /// <summary>
        /// A bare module name; calls bind to whichever rtlsdr.dll is already loaded, and
        /// DllNotFoundException is raised if none can be found.
        /// </summary>
        const string Lib = "rtlsdr";

        [DllImport(Lib, EntryPoint = "rtlsdr_get_device_count", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint GetDeviceCount();

        [DllImport(Lib, EntryPoint = "rtlsdr_get_device_name", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr GetDeviceNamePtr(uint index);

        /// <summary>
        /// Each StringBuilder needs spare capacity for the native side to write into; ListDevices
        /// passes builders of 256.
        /// </summary>
        [DllImport(Lib, EntryPoint = "rtlsdr_get_device_usb_strings", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetUsbStrings(uint index, StringBuilder manufact, StringBuilder product, StringBuilder serial);

        [DllImport(Lib, EntryPoint = "rtlsdr_open", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Open(out IntPtr dev, uint index);

        [DllImport(Lib, EntryPoint = "rtlsdr_close", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Close(IntPtr dev);

        [DllImport(Lib, EntryPoint = "rtlsdr_set_center_freq", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetCenterFreq(IntPtr dev, uint freq);

        [DllImport(Lib, EntryPoint = "rtlsdr_get_center_freq", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint GetCenterFreq(IntPtr dev);

        [DllImport(Lib, EntryPoint = "rtlsdr_set_freq_correction", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetFreqCorrection(IntPtr dev, int ppm);

        [DllImport(Lib, EntryPoint = "rtlsdr_set_sample_rate", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetSampleRate(IntPtr dev, uint rate);

        [DllImport(Lib, EntryPoint = "rtlsdr_get_sample_rate", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint GetSampleRate(IntPtr dev);

        /// <summary>
        /// Takes 0 for automatic tuner gain and 1 for manual gain, as ApplyGain uses it.
        /// </summary>
        [DllImport(Lib, EntryPoint = "rtlsdr_set_tuner_gain_mode", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetTunerGainMode(IntPtr dev, int manual);

        [DllImport(Lib, EntryPoint = "rtlsdr_set_agc_mode", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetAgcMode(IntPtr dev, int on);

        /// <summary>
        /// Passing null returns only the count, so ReadGains calls this twice: once to size the
        /// array, once to fill it.
        /// </summary>
        [DllImport(Lib, EntryPoint = "rtlsdr_get_tuner_gains", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetTunerGains(IntPtr dev, [In, Out] int[] gains);

        [DllImport(Lib, EntryPoint = "rtlsdr_set_tuner_gain", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetTunerGain(IntPtr dev, int gain);

        [DllImport(Lib, EntryPoint = "rtlsdr_reset_buffer", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ResetBuffer(IntPtr dev);

        /// <summary>
        /// The native library keeps only a raw function pointer, so the delegate instance must stay
        /// referenced (see _callback) for as long as streaming runs.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate void ReadAsyncDelegate(byte* buf, uint len, IntPtr ctx);

        /// <summary>
        /// Blocks the calling thread until CancelAsync. Zero buffer count and length ask the
        /// library for its defaults.
        /// </summary>
        [DllImport(Lib, EntryPoint = "rtlsdr_read_async", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReadAsync(IntPtr dev, ReadAsyncDelegate cb, IntPtr ctx, uint bufNum, uint bufLen);

        [DllImport(Lib, EntryPoint = "rtlsdr_cancel_async", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CancelAsync(IntPtr dev);

        /// <summary>
        /// Converts the native ANSI name and returns "" for a null pointer, so callers never
        /// receive null.
        /// </summary>
        public static string GetDeviceName(uint index)
        {
            IntPtr p = GetDeviceNamePtr(index);
            return p == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(p);
        }
    }

    sealed class RtlSdrSource : IRadioSource, IDisposable
    {
        /// <summary>
        /// Guards the open/close transitions of _dev against the property setters, which can run on
        /// another thread.
        /// </summary>
        readonly object _sync = new object();
        IntPtr _dev;
        Thread _worker;
        IIqConsumer _consumer;
        /// <summary>
        /// These defaults are reported by SampleRate and CenterFrequencyHz until Start overwrites
        /// them.
        /// </summary>
        double _sampleRate = 1024000.0;
        long _freq = 439755000L;
        bool _running;
        bool _agc;
        /// <summary>
        /// The default 157 is itself an entry in R820TGains, so NearestGain keeps it unchanged
        /// there.
        /// </summary>
        int _gainTenths = 157;
        int _ppm;
        /// <summary>
        /// Stays empty until Start reads the device's gain list; while empty, NearestGain passes
        /// values through unchanged.
        /// </summary>
        int[] _gains = new int[0];
        /// <summary>
        /// Holding the delegate here stops the garbage collector from reclaiming it while native
        /// code can still call it.
        /// </summary>
        RtlSdrNative.ReadAsyncDelegate _callback;
        /// <summary>
        /// Allocated in Start and freed in Stop; its IntPtr form is the ctx that OnSamples turns
        /// back into this instance.
        /// </summary>
        GCHandle _self;

        /// <summary>
        /// Used by AvailableGains only when the open device reported no gains, or before any device
        /// has been opened.
        /// </summary>
        public static readonly int[] R820TGains = new int[]
        {
            0, 9, 14, 27, 37, 77, 87, 125, 144, 157,
            166, 197, 207, 229, 254, 280, 297, 328, 338, 364,
            372, 386, 402, 421, 434, 439, 445, 480, 496
        };

        public RadioKind Kind { get { return RadioKind.RtlSdr; } }
        public bool IsRunning { get { return _running; } }
        public double SampleRate { get { return _sampleRate; } }

        public long CenterFrequencyHz
        {
            get { return _freq; }
            // The value is always cached. It goes to hardware only while a device is open, with
            // negative values clamped to 0 before the unsigned cast.
            set
            {
                _freq = value;
                lock (_sync)
                {
                    if (_dev != IntPtr.Zero)
                        RtlSdrNative.SetCenterFreq(_dev, (uint)Math.Max(0L, value));
                }
            }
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

        public long HardwareCenterFrequencyHz
        {
            // While open this reads the frequency back from the device, which can differ from the
            // cached request; closed, it returns the cached value.
            get
            {
                lock (_sync)
                    if (_dev != IntPtr.Zero)
                        return RtlSdrNative.GetCenterFreq(_dev);
                return _freq;
            }
        }

        public int[] AvailableGains { get { return _gains == null || _gains.Length == 0 ? R820TGains : _gains; } }

        /// <summary>
        /// Returns an empty array when NativeProbe didn't load the library, or when binding fails.
        /// Names look like "RTL-SDR #0  " + product + "  " + serial, with the library's device name
        /// used when the product string is empty.
        /// </summary>
        public static RadioDeviceInfo[] ListDevices()
        {
            if (!NativeProbe.RtlReady)
                return new RadioDeviceInfo[0];
            try
            {
                uint count = RtlSdrNative.GetDeviceCount();
                var list = new RadioDeviceInfo[count];
                var manufacturerText = new StringBuilder(256);
                var productText = new StringBuilder(256);
                var serialText = new StringBuilder(256);
                for (uint i = 0; i < count; i++)
                {
                    // The builders are cleared per device so a failed USB-string read can't reuse
                    // the previous device's text.
                    manufacturerText.Length = 0; productText.Length = 0; serialText.Length = 0;
                    string baseName = RtlSdrNative.GetDeviceName(i);
                    // A failing USB-string call only costs the nicer name; the entry keeps the
                    // library's name.
                    try
                    {
                        RtlSdrNative.GetUsbStrings(i, manufacturerText, productText, serialText);
                        string product = productText.ToString();
                        string serial = serialText.ToString();
                        if (!string.IsNullOrEmpty(product))
                        {
                            baseName = product;
                            if (!string.IsNullOrEmpty(serial)) baseName = product + "  " + serial;
                        }
                    }
                    catch { }
                    list[i] = new RadioDeviceInfo
                    {
                        Kind = RadioKind.RtlSdr,
                        Index = (int)i,
                        Name = "RTL-SDR #" + i + "  " + baseName
                    };
                }
                return list;
            }
            catch (DllNotFoundException) { return new RadioDeviceInfo[0]; }
            catch (EntryPointNotFoundException) { return new RadioDeviceInfo[0]; }
        }

        /// <summary>
        /// Calls Stop first, so a restart releases the previous device and handle. The handle is
        /// allocated before Open and freed if Open fails, so a failed start keeps no handle
        /// allocated.
        /// </summary>
        public unsafe void Start(int deviceIndex, double sampleRate, long frequencyHz, IIqConsumer consumer)
        {
            Stop();
            if (consumer == null) throw new ArgumentNullException("consumer");
            _consumer = consumer;
            _sampleRate = sampleRate;
            _freq = frequencyHz;
            _callback = OnSamples;
            _self = GCHandle.Alloc(this);

            int ret = RtlSdrNative.Open(out _dev, (uint)deviceIndex);
            if (ret != 0 || _dev == IntPtr.Zero)
            {
                if (_self.IsAllocated) _self.Free();
                throw new InvalidOperationException("无法打开 RTL-SDR（设备被占用或驱动未装 Zadig WinUSB）。");
            }
            // Sets the rate, then the correction, then the frequency. The gain list is read before
            // ApplyGain so manual gain snaps to a supported step. The buffer is reset just before
            // the reader thread starts.
            RtlSdrNative.SetSampleRate(_dev, (uint)sampleRate);
            ApplyPpm();
            RtlSdrNative.SetCenterFreq(_dev, (uint)frequencyHz);
            _gains = ReadGains(_dev);
            ApplyGain();
            RtlSdrNative.ResetBuffer(_dev);
            _running = true;
            // A background thread doesn't keep the process alive if Stop is never called.
            _worker = new Thread(ReadLoop);
            _worker.IsBackground = true;
            _worker.Name = "RTL-SDR";
            _worker.Start();
        }

        /// <summary>
        /// Clears _running first, so callbacks arriving during cancellation return without pushing.
        /// CancelAsync unblocks ReadAsync, the worker gets up to 2 s to finish, and the device is
        /// closed under the lock before the handle is freed. Each step checks its own state, so a
        /// second call or a call before Start skips it.
        /// </summary>
        public void Stop()
        {
            _running = false;
            IntPtr dev = _dev;
            if (dev != IntPtr.Zero)
            {
                try { RtlSdrNative.CancelAsync(dev); }
                catch { }
            }
            var w = _worker;
            if (w != null && w.IsAlive)
                w.Join(2000);
            _worker = null;
            lock (_sync)
            {
                if (_dev != IntPtr.Zero)
                {
                    try { RtlSdrNative.Close(_dev); }
                    catch { }
                    _dev = IntPtr.Zero;
                }
            }
            if (_self.IsAllocated) _self.Free();
            _callback = null;
            _consumer = null;
        }

        public void Dispose() { Stop(); }

        /// <summary>
        /// The whole stream runs inside this one blocking call; when it returns or throws, the
        /// worker thread ends.
        /// </summary>
        void ReadLoop()
        {
            try
            {
                RtlSdrNative.ReadAsync(_dev, _callback, GCHandle.ToIntPtr(_self), 0, 0);
            }
            catch { }
        }

        /// <summary>
        /// Static, so native code holds no delegate bound to an instance; the instance is recovered
        /// from ctx. It returns early on a null or empty buffer, a freed handle, a stopped source
        /// or a missing consumer.
        /// </summary>
        static unsafe void OnSamples(byte* buf, uint len, IntPtr ctx)
        {
            if (ctx == IntPtr.Zero || buf == null || len == 0) return;
            GCHandle h = GCHandle.FromIntPtr(ctx);
            if (!h.IsAllocated) return;
            var self = h.Target as RtlSdrSource;
            if (self == null || !self._running || self._consumer == null) return;
            self._consumer.PushU8(buf, (int)len);
        }

        void ApplyPpm()
        {
            lock (_sync)
            {
                if (_dev == IntPtr.Zero) return;
                RtlSdrNative.SetFreqCorrection(_dev, _ppm);
            }
        }

        /// <summary>
        /// With AGC on, tuner gain goes to automatic and the chip AGC turns on. With AGC off, the
        /// chip AGC turns off before manual mode is set, and the requested gain is snapped to a
        /// supported step.
        /// </summary>
        void ApplyGain()
        {
            lock (_sync)
            {
                if (_dev == IntPtr.Zero) return;
                if (_agc)
                {
                    RtlSdrNative.SetTunerGainMode(_dev, 0);
                    RtlSdrNative.SetAgcMode(_dev, 1);
                }
                else
                {
                    RtlSdrNative.SetAgcMode(_dev, 0);
                    RtlSdrNative.SetTunerGainMode(_dev, 1);
                    int g = NearestGain(_gainTenths);
                    RtlSdrNative.SetTunerGain(_dev, g);
                }
            }
        }

        /// <summary>
        /// Returns the closest supported gain. A strict &lt; means the earlier entry wins ties.
        /// Example with {144, 157}: 150 gives diffs 6 and 7, so 144 is chosen; 151 gives 7 and 6,
        /// so 157.
        /// </summary>
        int NearestGain(int tenths)
        {
            if (_gains == null || _gains.Length == 0) return tenths;
            int best = _gains[0];
            int bestDiff = Math.Abs(best - tenths);
            for (int i = 1; i < _gains.Length; i++)
            {
                int diff = Math.Abs(_gains[i] - tenths);
                if (diff < bestDiff) { best = _gains[i]; bestDiff = diff; }
            }
            return best;
        }

        /// <summary>
        /// A count of zero or below, including an error code, gives an empty list, which leaves
        /// gains unsnapped and AvailableGains on the fallback table.
        /// </summary>
        static int[] ReadGains(IntPtr dev)
        {
            int n = RtlSdrNative.GetTunerGains(dev, null);
            if (n <= 0) return new int[0];
            int[] g = new int[n];
            RtlSdrNative.GetTunerGains(dev, g);
            return g;
        }
    }
}
