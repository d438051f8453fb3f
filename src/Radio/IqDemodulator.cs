using System;

namespace ScopeViewApp.Radio
{
    /// <summary>
    /// IQ → audio. Runs on the radio worker thread and allocates nothing:
    /// decimation is integrate &amp; dump to about 32 kHz, and the audio is
    /// written as interleaved stereo floats into a caller-owned buffer.
    /// </summary>
    internal sealed class IqDemodulator
    {
        private const double TargetAudioRate = 32000.0;
        // output scale of the demodulated audio
        private const float AfScale = 1.5e-5f;

        private int _decim = 32;
        private int _count;
        private float _accI, _accQ;
        private float _prevI, _prevQ;
        private float _dc, _deemp;
        private float _dcAlpha = 0.0003f;
        private float _deempAlpha = 0.24f;
        private float _ncoRe = 1f, _ncoIm = 0f, _ncoStepRe = 1f, _ncoStepIm = 0f;
        private DemodMode _mode;
        private double _audioRate = TargetAudioRate;
        private bool _filterAudio;
        private float _lpAlpha = 0.4f;   // audio low-pass, 4 kHz
        private float _lpL, _lpR;
        private float _iqLpI, _iqLpQ, _iqAlpha = 0.8f;  // 8 kHz IQ low-pass

        public DemodMode Mode { get { return _mode; } set { _mode = value; } }

        // 75 us de-emphasis (FM) and 4 kHz audio low-pass
        public bool FilterAudio { get { return _filterAudio; } set { _filterAudio = value; } }

        public double AudioRate { get { return _audioRate; } }

        public void Configure(double iqSampleRate)
        {
            if (iqSampleRate < 8000) iqSampleRate = 8000;
            // The decimation factor is rounded (to even on a tie), so the audio rate is only near
            // 32 kHz: 2e6 / 62 is about 32,258 Hz.
            _decim = Math.Max(1, (int)Math.Round(iqSampleRate / TargetAudioRate));
            _audioRate = iqSampleRate / _decim;
            _count = 0;
            _accI = 0f;
            _accQ = 0f;
            _lpL = _lpR = 0f;
            _iqLpI = _iqLpQ = 0f;
            _dc = 0f;
            _deemp = 0f;
            // audio low-pass after decimation, 4 kHz
            double f = 4000.0 / _audioRate;
            // Clamped to 0.45 of the rate, so the filters stay stable at low IQ rates.
            if (f > 0.45) f = 0.45;
            _lpAlpha = (float)(1.0 - Math.Exp(-2.0 * Math.PI * f));
            // one-pole 8 kHz low-pass on the decimated IQ
            double fq = 8000.0 / _audioRate;
            if (fq > 0.45) fq = 0.45;
            _iqAlpha = (float)(1.0 - Math.Exp(-2.0 * Math.PI * fq));
            double dt = 1.0 / _audioRate;
            // DC-removal high-pass: 8 Hz for AM, 1.5 Hz otherwise
            double dcHz = _mode == DemodMode.Am ? 8.0 : 1.5;
            _dcAlpha = (float)(1.0 - Math.Exp(-2.0 * Math.PI * dcHz * dt));
            const double deempTau = 75e-6;            // 75 us FM broadcast de-emphasis
            _deempAlpha = (float)(1.0 - Math.Exp(-dt / deempTau));
            // SSB: shift the IQ by ±1.5 kHz before decimation
            double bfo = _mode == DemodMode.Usb ? 1500.0 : -1500.0;
            // The oscillator step is per input sample, so it uses the IQ rate, not the audio rate.
            double step = 2.0 * Math.PI * bfo / iqSampleRate;
            _ncoStepRe = (float)Math.Cos(step);
            _ncoStepIm = (float)Math.Sin(step);
            _ncoRe = 1f;
            _ncoIm = 0f;
        }

        /// <summary>Demodulates 8-bit interleaved IQ into interleaved stereo floats.
        /// Returns the number of floats written (even, &lt;= dstMax).</summary>
        public unsafe int ProcessU8(byte* src, int length, float* dst, int dstMax)
        {
            int n = length / 2;
            int written = 0;
            // The output stops while there is room for one more stereo pair; input past a full
            // buffer is dropped, and the decimator state keeps its partial sum.
            for (int s = 0; s < n && written + 1 < dstMax; s++)
            {
                // Centered at 127.4 rather than 127.5, and scaled to roughly ±1.
                float i = (src[s * 2] - 127.4f) * (1.0f / 128.0f);
                float q = (src[s * 2 + 1] - 127.4f) * (1.0f / 128.0f);
                written += Accumulate(i, q, dst, written);
            }
            return written;
        }

        public unsafe int ProcessI16(short* xi, short* xq, int count, float* dst, int dstMax)
        {
            int written = 0;
            for (int s = 0; s < count && written + 1 < dstMax; s++)
            {
                float i = xi[s] * (1.0f / 32768.0f);
                float q = xq[s] * (1.0f / 32768.0f);
                written += Accumulate(i, q, dst, written);
            }
            return written;
        }

        private unsafe int Accumulate(float i, float q, float* dst, int written)
        {
            if (_mode == DemodMode.Usb || _mode == DemodMode.Lsb)
            {
                // mix to baseband: multiply by the complex oscillator, keep IQ
                float nr = _ncoRe * _ncoStepRe - _ncoIm * _ncoStepIm;
                float ni = _ncoRe * _ncoStepIm + _ncoIm * _ncoStepRe;
                // The oscillator is rotated by repeated multiplication, so each step pulls its
                // magnitude back to 1 (first-order), or float rounding would let it drift.
                float g = 1.5f - 0.5f * (nr * nr + ni * ni);
                nr *= g;
                ni *= g;
                _ncoRe = nr;
                _ncoIm = ni;
                float m = i * nr - q * ni;
                float nq = i * ni + q * nr;
                i = m;
                q = nq;
            }
            _accI += i;
            _accQ += q;
            _count++;
            if (_count < _decim)
                return 0;
            // Integrate and dump: the mean of _decim samples is a boxcar filter as well as the
            // decimation.
            float si = _accI / _decim, sq = _accQ / _decim;
            _accI = 0f;
            _accQ = 0f;
            _count = 0;

            if (_mode != DemodMode.Iq)
            {
                // 8 kHz low-pass before demodulation
                _iqLpI += _iqAlpha * (si - _iqLpI);
                _iqLpQ += _iqAlpha * (sq - _iqLpQ);
                si = _iqLpI;
                sq = _iqLpQ;
            }

            float left, right;
            if (_mode == DemodMode.Iq)
            {
                // I and Q go out unprocessed on left and right, scaled up
                left = si * AfScale * 40f;
                right = sq * AfScale * 40f;
            }
            else
            {
                right = left = Demod(si, sq);
            }
            if (_filterAudio && _mode != DemodMode.Iq)
            {
                _lpL += _lpAlpha * (left - _lpL);
                _lpR += _lpAlpha * (right - _lpR);
                left = _lpL;
                right = _lpR;
            }
            dst[written] = left;
            dst[written + 1] = right;
            return 2;
        }

        private float Demod(float i, float q)
        {
            float raw;
            if (_mode == DemodMode.Am)
            {
                raw = (float)Math.Sqrt(i * i + q * q);
            }
            else if (_mode == DemodMode.Usb || _mode == DemodMode.Lsb)
            {
                raw = i; // IQ already mixed to baseband; the real part is the audio
            }
            else
            {
                // The product with the conjugate of the previous sample gives the phase step;
                // atan2 turns it into the instantaneous frequency in radians per sample.
                float re = i * _prevI + q * _prevQ;
                float im = q * _prevI - i * _prevQ;
                raw = (float)Math.Atan2(im, re);
                _prevI = i;
                _prevQ = q;
                if (_filterAudio)
                {
                    _deemp += _deempAlpha * (raw - _deemp);
                    raw = _deemp;
                }
            }
            // A one-pole high-pass: the running mean _dc is subtracted, which for AM removes the
            // carrier level.
            _dc += _dcAlpha * (raw - _dc);
            return (raw - _dc) * AfScale;
        }
    }
}
