using System;

namespace ScopeViewApp.Radio
{
    /// <summary>
    /// SdrPlay and SdrPlayMir are kept as separate kinds.
    /// </summary>
    internal enum RadioKind
    {
        RtlSdr,
        SdrPlay,
        SdrPlayMir
    }

    /// <summary>
    /// Consumer side of the IQ stream. Two paths, matching the two formats the
    /// devices produce: RTL-SDR hands back raw 8-bit offset-binary interleaved IQ
    /// (0..255, centre near 255/2), SDRplay hands back separate int16 I and Q.
    /// </summary>
    internal interface IIqConsumer
    {
        /// <summary>
        /// length is in bytes, two per sample; the pointer is valid only during the call.
        /// </summary>
        unsafe void PushU8(byte* buffer, int length);
        /// <summary>
        /// count is the number of samples in each of i and q; both are valid only during the call.
        /// </summary>
        unsafe void PushI16(short* i, short* q, int count);
    }

    internal interface IRadioSource : IDisposable
    {
        RadioKind Kind { get; }
        bool IsRunning { get; }

        /// <summary>Baseband output sample rate, Hz.</summary>
        double SampleRate { get; }

        /// <summary>Tunes the local oscillator while running (no restart).</summary>
        long CenterFrequencyHz { get; set; }

        /// <summary>RTL-SDR: hardware gain control on. SDRplay: AGC on.</summary>
        bool Agc { get; set; }

        /// <summary>Manual gain in tenths of a dB.</summary>
        int GainTenthsDb { get; set; }

        /// <summary>RTL-SDR XTAL correction, ppm. No-op elsewhere.</summary>
        int FrequencyCorrectionPpm { get; set; }

        /// <summary>
        /// What the hardware is actually tuned to right now; <see cref="CenterFrequencyHz"/>
        /// is the requested frequency.
        /// </summary>
        long HardwareCenterFrequencyHz { get; }

        /// <summary>Hardware gain settings. Null if unknown.</summary>
        int[] AvailableGains { get; }

        /// <summary>
        /// Consumer calls come from the source's own thread, not the caller's.
        /// </summary>
        void Start(int deviceIndex, double sampleRate, long frequencyHz, IIqConsumer consumer);
        void Stop();
    }
}
