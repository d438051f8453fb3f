using System;

namespace ScopeViewApp.Radio
{
    /// <summary>
    /// A small spectrum analyser for the tuned window: a 4096-point FFT computed
    /// from a block of IQ and kept as a smoothed magnitude table in dB, with the
    /// source's centre frequency in the middle bin (Size / 2), increasing to the right.
    ///
    /// The IQ is decimated by the zoom factor (each kept sample is the average of
    /// N source samples), so a higher zoom shows a narrower part of the band.
    /// _dbOff removes the FFT's own gain of 20*log10(Size).
    /// </summary>
    internal sealed class SpectrumAnalyzer
    {
        public const int Size = 4096;

        private readonly float[] _re = new float[Size];
        private readonly float[] _im = new float[Size];
        private readonly float[] _win = new float[Size];
        private readonly float[] _fftRe = new float[Size];
        private readonly float[] _fftIm = new float[Size];
        private readonly float[] _mag = new float[Size];
        private readonly int[] _bitrev = new int[Size];
        /// <summary>
        /// Twiddle factors e^(-2πik/Size) for k below Size/2; the butterfly stage of length len
        /// steps through them by Size/len.
        /// </summary>
        private readonly float[] _cos = new float[Size / 2];
        private readonly float[] _sin = new float[Size / 2];
        private readonly object _sync = new object();
        /// <summary>
        /// 20*log10(4096) is about 72.2 dB, so a full-scale tone through the unscaled FFT lands
        /// near 0 dB less the window loss.
        /// </summary>
        private readonly float _dbOff = 20f * (float)Math.Log10(Size);  // reference level

        private int _fill;
        private int _decimCount;     // position within the current decimation group
        private float _accI, _accQ;   // sums of the current decimation group
        private int _zoom = 50;
        /// <summary>
        /// Used with _zoom to cap decimation and to scale bin offsets; setting it does not reset
        /// the partial block.
        /// </summary>
        private double _iqRate = 1_024_000;   // source rate — what the window actually samples
        private bool _have;
        public bool Enabled;

        public SpectrumAnalyzer()
        {
            int lg = 0;
            // lg = log2(Size) = 12; Size must stay a power of two for the bit reversal and the
            // radix-2 stages.
            for (int n = Size; n > 1; n >>= 1) lg++;
            for (int i = 0; i < Size; i++)
            {
                int b = 0, x = i;
                for (int j = 0; j < lg; j++) { b = (b << 1) | (x & 1); x >>= 1; }
                _bitrev[i] = b;
                // Size - 1 makes the window symmetric, zero at both ends.
                _win[i] = 0.5f * (1f - (float)Math.Cos(2 * Math.PI * i / (Size - 1)));  // Hann
                // Starts every bin at -140 dB so the table has a floor value before the first
                // block.
                _mag[i] = -140f;
            }
            for (int k = 0; k < Size / 2; k++)
            {
                double a = -2 * Math.PI * k / Size;
                _cos[k] = (float)Math.Cos(a);
                _sin[k] = (float)Math.Sin(a);
            }
        }

        /// <summary>The SOURCE sample rate — the width of the band the window can show.</summary>
        public double IqRate
        {
            get { return _iqRate; }
            set { if (value > 0) _iqRate = value; }
        }

        /// <summary>
        /// Zoom factor, at least 1 (whole source band). The IQ is averaged over this
        /// many samples before the FFT, so a higher zoom shows a narrower window of
        /// the spectrum.
        /// </summary>
        public int Zoom
        {
            get { return _zoom; }
            set
            {
                int v = value < 1 ? 1 : value;
                if (v == _zoom) return;
                // Changing the decimation mid-block would mix samples at two rates, so the partial
                // block and group sums are dropped.
                lock (_sync) { _zoom = v; _fill = 0; _decimCount = 0; _accI = 0f; _accQ = 0f; }
            }
        }

        /// <summary>
        /// Effective decimation: the zoom factor, capped so the kept rate never drops
        /// below 8 kHz. 2.048 MHz allows up to 256, 1.024 MHz up to 128.
        /// </summary>
        public int Decimation
        {
            get
            {
                int d = _zoom;
                // Example: 2,048,000 / 8000 = 256, so a zoom of 300 becomes 256.
                int floor = (int)(_iqRate / 8000.0);
                if (floor < 1) floor = 1;
                if (d > floor) d = floor;
                return d < 1 ? 1 : d;
            }
        }

        /// <summary>Width in Hz of the current window.</summary>
        public double ViewSampleRate { get { return _iqRate / Decimation; } }

        /// <summary>RTL-SDR: interleaved 8-bit IQ, raw 127.4=0.</summary>
        public unsafe void AddU8(byte* src, int length)
        {
            // An odd trailing byte is ignored because n = length / 2 pairs.
            if (!Enabled || src == null || length < 2) return;
            int n = length / 2;
            int performed = 0;
            lock (_sync)
            {
                // Read under the lock, so a zoom change cannot reset the block between the two.
                int dec = Decimation;
                // At most two FFTs per call, so a large buffer cannot hold the lock for long; the
                // rest of the buffer is not analysed.
                for (int i = 0; i < n && performed < 2; i++)
                {
                    // 127.4 is taken as zero and 1/128 scales to about ±1.
                    _accI += (src[i * 2] - 127.4f) * (1f / 128f);
                    _accQ += (src[i * 2 + 1] - 127.4f) * (1f / 128f);
                    // Accumulate until a decimation group of dec samples is complete; the average
                    // is the kept sample.
                    if (++_decimCount < dec) continue;
                    // The window is applied as each sample is stored, so ComputeLocked sees
                    // windowed data.
                    _re[_fill] = (_accI / dec) * _win[_fill];
                    _im[_fill] = (_accQ / dec) * _win[_fill];
                    _accI = 0f; _accQ = 0f; _decimCount = 0;
                    _fill++;
                    if (_fill < Size) continue;
                    ComputeLocked();
                    _fill = 0;
                    performed++;
                }
            }
        }

        /// <summary>SDRplay: separate int16 I and Q, raw 0=0.</summary>
        public unsafe void AddI16(short* xi, short* xq, int count)
        {
            if (!Enabled || xi == null || xq == null || count <= 0) return;
            int performed = 0;
            lock (_sync)
            {
                int dec = Decimation;
                // Same two-FFT limit per call as AddU8.
                for (int i = 0; i < count && performed < 2; i++)
                {
                    _accI += xi[i] * (1f / 32768f);
                    _accQ += xq[i] * (1f / 32768f);
                    if (++_decimCount < dec) continue;
                    _re[_fill] = (_accI / dec) * _win[_fill];
                    _im[_fill] = (_accQ / dec) * _win[_fill];
                    _accI = 0f; _accQ = 0f; _decimCount = 0;
                    _fill++;
                    if (_fill < Size) continue;
                    ComputeLocked();
                    _fill = 0;
                    performed++;
                }
            }
        }

        public bool CopyDb(float[] dst)
        {
            if (dst == null || dst.Length < Size) return false;
            lock (_sync)
            {
                // False until the first FFT completes, so callers never see the -140 dB
                // placeholder.
                if (!_have) return false;
                Array.Copy(_mag, dst, Size);
                return true;
            }
        }

        /// <summary>
        /// The strongest bin, ignoring the bins within two of the centre (the carrier's
        /// own DC leakage) and the two at each edge. Returns bin 2 when no bin is above
        /// -999 dB.
        /// </summary>
        public static int PeakBin(float[] mag)
        {
            const int dc = Size / 2;      // FFT bin = the source's centre frequency
            const int guard = 2;
            int peakBin = guard;
            float peakDb = -999f;
            // Skips the two bins at each edge.
            for (int i = guard; i < Size - guard; i++)
            {
                // Skips bins dc-2 to dc+2.
                if (i >= dc - guard && i <= dc + guard) continue;
                if (mag[i] > peakDb)
                {
                    peakDb = mag[i];
                    peakBin = i;
                }
            }
            return peakBin;
        }

        /// <summary>
        /// Hz offset of an FFT bin from centre, for the kept-sample rate of the window.
        /// </summary>
        public static double BinOffsetHz(int bin, double viewSampleRate)
        {
            // Example: bin 3072 at a 20 kHz view rate is (3072 - 2048) * 20000 / 4096 = +5000 Hz.
            return (bin - Size / 2) * (viewSampleRate / Size);
        }

        /// <summary>
        /// Caller must hold _sync; runs an in-place radix-2 decimation-in-time FFT over the filled
        /// block.
        /// </summary>
        private void ComputeLocked()
        {
            // Bit-reversed copy so the butterflies can run in natural order.
            for (int i = 0; i < Size; i++)
            {
                int j = _bitrev[i];
                _fftRe[i] = _re[j];
                _fftIm[i] = _im[j];
            }
            for (int len = 2; len <= Size; len <<= 1)
            {
                int half = len >> 1;
                int step = Size / len;
                for (int start = 0; start < Size; start += len)
                {
                    int t = 0;
                    for (int k = 0; k < half; k++)
                    {
                        float wr = _cos[t], wi = _sin[t];
                        float tr = wr * _fftRe[start + k + half] - wi * _fftIm[start + k + half];
                        float ti = wr * _fftIm[start + k + half] + wi * _fftRe[start + k + half];
                        _fftRe[start + k + half] = _fftRe[start + k] - tr;
                        _fftIm[start + k + half] = _fftIm[start + k] - ti;
                        _fftRe[start + k] += tr;
                        _fftIm[start + k] += ti;
                        t += step;
                    }
                }
            }
            int half2 = Size / 2;
            for (int i = 0; i < Size; i++)
            {
                // Rotates by Size/2 so negative frequencies sit left of centre and 0 Hz at index
                // Size/2.
                int bin = i + half2;
                if (bin >= Size) bin -= Size;
                float p = _fftRe[bin] * _fftRe[bin] + _fftIm[bin] * _fftIm[bin];
                // 1e-20 keeps Log10 finite when a bin is exactly zero.
                float db = 10f * (float)Math.Log10(p + 1e-20) - _dbOff;
                // Exponential smoothing, 55% old and 45% new; the first block is taken as is.
                _mag[i] = _have ? (_mag[i] * 0.55f) + (db * 0.45f) : db;
            }
            _have = true;
        }
    }
}
