using System;
using System.Threading;

namespace ScopeViewApp.Radio
{
    /// <summary>
    /// SDRplay RSP on the legacy mir_sdr_api.dll. Polling model: Init starts
    /// the library, then ReadPacket is called in a loop on a worker thread.
    /// </summary>
    internal sealed class MirSdrSource : IRadioSource
    {
        private readonly object _sync = new object();
        /// <summary>
        /// Static, so Init and Uninit from different instances never overlap; _sync only orders
        /// calls within one stream.
        /// </summary>
        private static readonly object ApiGate = new object();

        private const int LoParamId = 101;

        // upper band edges in MHz; a change of band needs a library restart
        private static readonly double[] BandFmax = new double[]
        { 11.999999, 29.999999, 59.999999, 119.999999, 249.999999, 374.999999, 394.999999, 419.999999, 999.999999, 2000.0 };

        private IIqConsumer _consumer;
        private Thread _worker;
        /// <summary>
        /// Checked by the worker on each pass; clearing it ends ReadLoop after its current packet.
        /// </summary>
        private volatile bool _running;

        private double _sampleRate = 2e6;
        private long _freq = 439755000;
        private int _gainTenths = 157;
        private bool _agc;
        private int _ppm;

        // hardware state
        private int _band = -1;
        /// <summary>
        /// Current gain reduction in dB, kept within 20..59; the 44 here matches the default gain
        /// of 157 tenths (59 - 15).
        /// </summary>
        private int _gr = 44;
        /// <summary>
        /// Samples per packet reported by Init, never below 64; _iBuf and _qBuf are allocated at
        /// exactly this length.
        /// </summary>
        private int _packet;
        private short[] _iBuf = new short[0];
        private short[] _qBuf = new short[0];
        /// <summary>
        /// Running sum and count of per-packet mean power for the AGC; both reset when the hardware
        /// opens and after each 400-packet average.
        /// </summary>
        private double _pwrSum;
        private int _pwrN;

        public RadioKind Kind { get { return RadioKind.SdrPlayMir; } }
        public bool IsRunning { get { return _running; } }
        public double SampleRate { get { return _sampleRate; } }

        public long CenterFrequencyHz
        {
            get { return _freq; }
            set
            {
                _freq = value;
                if (!_running) return;
                // Compares the band of the new tuned frequency with the band the library was
                // opened in: 100 MHz and 110 MHz both fall in index 3, so only SetRf is needed.
                if (BandOfMhz(TunedMhz()) == _band)
                {
                    lock (_sync) { MirSdrNative.SetRf(TunedMhz() * 1e6, 1, 0); }
                }
                else
                {
                    RestartHardware();           // band change needs a library restart
                }
            }
        }

        public bool Agc
        {
            get { return _agc; }
            // Only read by ReadLoop before each AGC step; turning AGC off leaves _gr where the AGC
            // last put it until the gain is set again.
            set { _agc = value; }                // applied on the worker thread
        }

        public int GainTenthsDb
        {
            get { return _gainTenths; }
            set
            {
                _gainTenths = value;
                // _gr is written under _sync, as the AGC on the worker thread writes it.
                lock (_sync)
                {
                    _gr = GainReductionOf(_gainTenths);
                    // With AGC on only _gr changes here; no call reaches the driver.
                    if (_running && !_agc) MirSdrNative.SetGr(_gr, 1, 0);
                }
            }
        }

        public int FrequencyCorrectionPpm
        {
            get { return _ppm; }
            set
            {
                _ppm = value;
                if (_running)
                {
                    // The correction takes effect by retuning, since TunedMhz divides by it.
                    lock (_sync) { MirSdrNative.SetRf(TunedMhz() * 1e6, 1, 0); }
                }
            }
        }

        public long HardwareCenterFrequencyHz
        {
            // The frequency the hardware is actually tuned to after ppm correction, rounded to
            // whole Hz.
            get { return (long)Math.Round(TunedMhz() * 1e6); }
        }

        public int[] AvailableGains { get { return RtlSdrSource.R820TGains; } }

        public static RadioDeviceInfo[] ListDevices()
        {
            if (!NativeProbe.MirSdrReady) return new RadioDeviceInfo[0];
            try
            {
                float apiVer;
                // Used only for the display name; a library lacking this entry point still lists
                // one device through the second catch.
                int err = MirSdrNative.ApiVersion(out apiVer);
                RadioDeviceInfo info = new RadioDeviceInfo();
                info.Kind = RadioKind.SdrPlayMir;
                // The library is not enumerated, so exactly one entry with index 0 is returned
                // whenever the call succeeds.
                info.Index = 0;
                info.Name = err == MirSdrNative.Success
                    ? string.Format("SDRplay RSP  [mir_sdr_api / 17xx]  v{0:0.00}", apiVer)
                    : "SDRplay RSP  [mir_sdr_api / 17xx]";
                return new RadioDeviceInfo[] { info };
            }
            catch (DllNotFoundException) { return new RadioDeviceInfo[0]; }
            catch (EntryPointNotFoundException)
            {
                RadioDeviceInfo info = new RadioDeviceInfo();
                info.Kind = RadioKind.SdrPlayMir;
                info.Index = 0;
                info.Name = "SDRplay RSP  [mir_sdr_api / 17xx]";
                return new RadioDeviceInfo[] { info };
            }
        }

        public void Start(int deviceIndex, double sampleRate, long frequencyHz, IIqConsumer consumer)
        {
            // Stopping first lets Start be called on a running source, releasing the previous
            // hardware and worker.
            Stop();
            if (consumer == null) throw new ArgumentNullException("consumer");
            _consumer = consumer;
            _sampleRate = sampleRate > 0 ? sampleRate : 2e6;
            _freq = frequencyHz;
            // Computed before OpenHardware because Init takes the starting gain reduction.
            _gr = GainReductionOf(_gainTenths);

            OpenHardware();
            // Set only after OpenHardware succeeds; if Init throws, no worker is started and the
            // source stays stopped.
            _running = true;

            _worker = new Thread(ReadLoop);
            _worker.IsBackground = true;
            _worker.Name = "mir_sdr";
            _worker.Priority = ThreadPriority.Highest;
            _worker.Start();
        }

        public void Stop()
        {
            _running = false;
            Thread w = _worker;
            // The join is bounded at 2 s; a worker still stuck in ReadPacket is abandoned and
            // Uninit runs anyway, but only if this instance opened the hardware.
            if (w != null && w.IsAlive) w.Join(2000);
            _worker = null;
            lock (ApiGate)
            {
                // _band is set by OpenHardware and reset to -1 below, so a second Stop, or Stop on
                // a source never opened, makes no Uninit call.
                if (_band >= 0) try { MirSdrNative.Uninit(); } catch { }
            }
            _consumer = null;
            _band = -1;
        }

        public void Dispose() { Stop(); }

        private void OpenHardware()
        {
            lock (ApiGate)
            {
                // The LO parameter is chosen from the tuned frequency before Init.
                ApplyLo(TunedMhz());
                int samplesPerPacket;
                // Sample rate and frequency are passed in MHz; the bandwidth follows from the
                // sample rate, so 2 MHz selects 1.536 MHz.
                int err = MirSdrNative.Init(_gr, _sampleRate / 1e6, TunedMhz(), BandwidthOf(_sampleRate), MirSdrNative.IfZero, out samplesPerPacket);
                if (err != MirSdrNative.Success)
                    throw new InvalidOperationException("mir_sdr_Init 失败 (" + err + ")。请确认已安装旧版 Mirics/SDRplay API（17xx 插件用的 mir_sdr_api.dll），且设备未被 sdrplay_api 服务占用。");

                MirSdrNative.SetDcMode(1, 0);
                MirSdrNative.SetGrParams(0, 59);
                // The second argument 1 sends _gr as a whole value, unlike the relative step in
                // StepAgc.
                MirSdrNative.SetGr(_gr, 1, 0);
                MirSdrNative.ResetUpdateFlags(1, 1, 1);

                // Floor of 64 samples per packet; the buffers are reallocated to that size on each
                // open.
                _packet = samplesPerPacket < 64 ? 64 : samplesPerPacket;
                _iBuf = new short[_packet];
                _qBuf = new short[_packet];
                // CenterFrequencyHz compares against this band to decide between SetRf and a
                // restart.
                _band = BandOfMhz(TunedMhz());
                // The AGC average restarts after every open, so power measured at the old
                // frequency is discarded.
                _pwrSum = 0;
                _pwrN = 0;
            }
        }

        private void RestartHardware()
        {
            // Clearing _running stops the current worker before the library is closed underneath
            // it.
            _running = false;
            Thread w = _worker;
            // Joining the current thread would never return, so that case is skipped.
            if (w != null && w.IsAlive && w != Thread.CurrentThread) w.Join(2000);
            lock (ApiGate)
            {
                try { MirSdrNative.Uninit(); } catch { }
            }
            // If OpenHardware throws here, _running stays false and no new worker starts.
            OpenHardware();
            _running = true;
            _worker = new Thread(ReadLoop);
            _worker.IsBackground = true;
            _worker.Name = "mir_sdr";
            _worker.Priority = ThreadPriority.Highest;
            _worker.Start();
        }

        private unsafe void ReadLoop()
        {
            try
            {
                while (_running)
                {
                    uint firstSample;
                    int grChanged;
                    int rfChanged;
                    int fsChanged;
                    int err;
                    int n;
                    // Held for the whole read and push, so SetRf and SetGr from other threads run
                    // only between packets.
                    lock (_sync)
                    {
                        // buffers may be replaced when the hardware is reopened
                        n = _packet;
                        // continue inside the lock releases it and retries on the next pass.
                        if (_iBuf.Length < n) continue;   // buffers being replaced
                        fixed (short* pi = _iBuf)
                        fixed (short* pq = _qBuf)
                        {
                            err = MirSdrNative.ReadPacket(pi, pq, out firstSample, out grChanged, out rfChanged, out fsChanged);
                            // _running is checked again after the blocking read, so no samples are
                            // delivered once Stop has begun.
                            if (err == MirSdrNative.Success && _running && _consumer != null)
                                _consumer.PushI16(pi, pq, n);
                        }
                    }
                    if (err != MirSdrNative.Success)
                    {
                        // A short pause after a failed read keeps the loop from spinning.
                        Thread.Sleep(5);
                    }
                    // software AGC: adjusts the gain reduction from the measured mean power
                    else if (_agc && grChanged == 0) StepAgc(n);
                }
            }
            catch
            {
                // the worker ends quietly on failure
            }
        }

        private void StepAgc(int n)
        {
            double p = 0;
            short[] bi = _iBuf, bq = _qBuf;
            // Limits the loop to the buffer length in case n exceeds it.
            int m = n < bi.Length ? n : bi.Length;
            for (int k = 0; k < m; k++)
            {
                double a = bi[k], b = bq[k];
                p += a * a + b * b;
            }
            p /= m * 32768.0 * 32768.0;   // mean power, 0..1 (0 dBFS)
            _pwrSum += p;
            _pwrN++;
            if (_pwrN < 400) return;              // measure over 400 packets
            double mean = _pwrSum / _pwrN;
            _pwrSum = 0;
            _pwrN = 0;
            // target mean power -30 dBFS
            if (mean <= 1.5849e-3 && mean >= 6.309546343617894e-4) return;   // -28..-32 dBFS: leave it
            // Distance from -30 dBFS in whole dB: a mean of 1e-2 gives +10, so _gr 44 becomes 54
            // (more reduction); 1e-4 gives -10, so 44 becomes 34.
            int dB = (int)Math.Round(10.0 * Math.Log10(mean / 1e-3));
            if (dB == 0) return;
            lock (_sync)
            {
                int g = _gr + dB;
                if (g < 20) g = 20;
                if (g > 59) g = 59;
                // A step that the clamp removes entirely makes no driver call.
                if (g == _gr) return;
                // The driver gets the relative step, clamped as _gr is, so the two stay in step
                // near the limits.
                MirSdrNative.SetGr(g - _gr, 0, 0);   // relative step
                _gr = g;
            }
        }

        // current hardware-tuned RF in MHz (frequency correction shifts it)
        private double TunedMhz()
        {
            // Hz divided by (1 + ppm·1e-6), in MHz: 100,000,000 Hz at +10 ppm gives 99.999 MHz.
            return _freq / (1e6 + _ppm);
        }

        // gain in tenths of dB -> gain reduction in dB
        private static int GainReductionOf(int tenths)
        {
            // Integer division drops the last tenth: 157 tenths is 15 dB, so 59 - 15 = 44; any
            // gain of 39 dB or more maps to 20.
            int g = 59 - tenths / 10;
            if (g < 20) g = 20;
            if (g > 59) g = 59;
            return g;
        }

        private static int BandwidthOf(double sampleRate)
        {
            // 6 MHz falls to Bw6000 and 7.2 MHz to Bw7000.
            if (sampleRate >= 7.5e6) return MirSdrNative.Bw8000;
            if (sampleRate >= 6.5e6) return MirSdrNative.Bw7000;
            if (sampleRate >= 5.5e6) return MirSdrNative.Bw6000;
            if (sampleRate >= 4.5e6) return MirSdrNative.Bw5000;
            // otherwise 1.536 MHz
            return MirSdrNative.Bw1536;
        }

        private static int BandOfMhz(double mhz)
        {
            // First band whose upper edge is at or above the frequency: 433 MHz gives index 8;
            // anything above 2000 MHz goes to the last band.
            for (int i = 0; i < BandFmax.Length; i++)
                if (mhz <= BandFmax[i]) return i;
            return BandFmax.Length - 1;
        }

        // selects the LO frequency for the tuned range; set before Init
        private static void ApplyLo(double mhz)
        {
            // Between 60 and 250 MHz, and from 420 MHz up, no LO parameter is written.
            if (mhz < 60.0 || (mhz >= 250.0 && mhz < 375.0))
                MirSdrNative.SetParam(LoParamId, 24576000);
            else if (mhz >= 375.0 && mhz < 395.0)
                MirSdrNative.SetParam(LoParamId, 22000000);
            else if (mhz >= 395.0 && mhz < 420.0)
                MirSdrNative.SetParam(LoParamId, 19200000);
        }
    }
}
