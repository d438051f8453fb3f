using System;
using SDRSharp.ScopeView;

namespace ScopeViewApp.Radio
{
    /// <summary>Demodulator selected in the UI.</summary>
    internal enum DemodMode
    {
        Nfm,
        Am,
        Usb,
        Lsb,
        Iq
    }

    /// <summary>
    /// Owns the radio source, the demodulator and the analyser. IQ arriving from the
    /// source thread is demodulated, drawn and analysed under one lock.
    /// </summary>
    internal sealed class RadioEngine : IIqConsumer, IDisposable
    {
        private readonly ScopeViewPanel _panel;
        private readonly IqDemodulator _demod = new IqDemodulator();
        private readonly SpectrumAnalyzer _spectrum = new SpectrumAnalyzer();
        private readonly object _sync = new object();

        /// <summary>
        /// Grown by EnsureAudio and never shrunk.
        /// </summary>
        private float[] _audio = new float[65536];
        private IRadioSource _source;

        public RadioEngine(ScopeViewPanel panel)
        {
            if (panel == null) throw new ArgumentNullException("panel");
            _panel = panel;
        }

        public DemodMode Mode
        {
            get { return _demod.Mode; }
            set
            {
                // The demodulator is reconfigured only while a source exists; otherwise Start
                // configures it. The lock keeps the source thread out of it meanwhile.
                lock (_sync)
                {
                    _demod.Mode = value;
                    if (_source != null)
                    {
                        _demod.Configure(_source.SampleRate);
                        _panel.SampleRate = _demod.AudioRate;
                    }
                }
            }
        }

        /// <summary>
        /// Whether the demodulator filters its audio output.
        /// </summary>
        public bool FilterAudio
        {
            get { return _demod.FilterAudio; }
            set { _demod.FilterAudio = value; }
        }

        public IRadioSource Source { get { return _source; } }
        public SpectrumAnalyzer Spectrum { get { return _spectrum; } }
        public bool IsRunning { get { return _source != null && _source.IsRunning; } }

        public void Start(IRadioSource source, int deviceIndex, double sampleRate, long frequencyHz)
        {
            // The previous source is stopped and disposed before the new one starts, so two
            // sources never feed this engine.
            Stop();
            _demod.Configure(sampleRate);
            _panel.SampleRate = _demod.AudioRate;
            // Samples can arrive from here on, so the demodulator and panel rate are set first.
            source.Start(deviceIndex, sampleRate, frequencyHz, this);
            // Assigned only after Start returns; if it throws, _source stays null.
            _source = source;
        }

        public void Stop()
        {
            IRadioSource s = _source;
            // Cleared before stopping so IsRunning reports false at once and a second Stop does
            // nothing.
            _source = null;
            if (s == null) return;
            s.Stop();
            s.Dispose();
        }

        public void Dispose()
        {
            Stop();
        }

        // Called by the source thread — must not hold the UI thread.

        public unsafe void PushU8(byte* buffer, int length)
        {
            if (buffer == null || length < 2) return;
            // One lock orders demodulation, drawing and analysis across source callbacks.
            lock (_sync)
            {
                // Sized from the input length so ProcessU8 has at least one float per IQ byte.
                EnsureAudio(length);
                float[] audio = _audio;
                int n;
                fixed (float* p = audio)
                {
                    n = _demod.ProcessU8(buffer, length, p, audio.Length);
                    if (n > 0) _panel.Render(p, n);
                }
                // The analyser reads `buffer` in place, so it runs before this call returns.
                _spectrum.AddU8(buffer, length);
            }
        }

        public unsafe void PushI16(short* i, short* q, int count)
        {
            if (i == null || q == null || count <= 0) return;
            lock (_sync)
            {
                EnsureAudio(count * 2);
                float[] audio = _audio;
                int n;
                fixed (float* p = audio)
                {
                    n = _demod.ProcessI16(i, q, count, p, audio.Length);
                    if (n > 0) _panel.Render(p, n);
                }
                // The analyser reads `i`/`q` in place, so it runs before this call returns.
                _spectrum.AddI16(i, q, count);
            }
        }

        private void EnsureAudio(int iqBytesOrCount)
        {
            // At least 4096 floats, plus 16 spare.
            int need = Math.Max(4096, iqBytesOrCount + 16);
            if (_audio.Length < need) _audio = new float[need];
        }
    }
}
