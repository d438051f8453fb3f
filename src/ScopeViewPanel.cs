/*
 * Render and UpdateView share only the ring, its write position and the _fresh flag, all guarded
 * by _sync. The windowing copy happens inside the lock, while the DFT and the bitmap writes run
 * after it is released. Draw serves both the inline panel and any control given to
 * SetExternalDrawTarget, and each UpdateView with new audio invalidates whichever of them is
 * present.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using ScopeViewApp;

namespace SDRSharp.ScopeView
{
    /// <summary>
    /// Spectrum of the newest demodulated audio (left channel, 0..SampleRate/2) above a scrolling
    /// waterfall. Render is called on the radio thread and only copies the samples; a UI timer
    /// computes the spectrum and repaints the inline area or the external draw target.
    /// </summary>
    internal sealed class ScopeViewPanel : UserControl
    {
        private const int FftSize = 512;
        /// <summary>
        /// A 512-point real transform has 257 distinct bins, from 0 up to the Nyquist bin 256. At
        /// 32000 Hz each bin is 62.5 Hz wide.
        /// </summary>
        private const int Bins = FftSize / 2 + 1;
        private const int WaterfallRows = 240;
        /// <summary>The demodulator's output scale (IqDemodulator.AfScale) is drawn as 0 dB.</summary>
        private const float AfScale = 1.5e-5f;
        private const float TopDb = 10f, BottomDb = -90f;

        private readonly object _sync = new object();
        private readonly float[] _ring = new float[FftSize];
        private int _ringPos;
        /// <summary>
        /// Render sets this flag and UpdateView clears it, so a tick with no new audio leaves the
        /// spectrum and the waterfall unchanged.
        /// </summary>
        private bool _fresh;

        private readonly float[] _samples = new float[FftSize];
        private readonly float[] _window = new float[FftSize];
        /// <summary>
        /// These are the DFT's twiddle tables, indexed by (n * k) mod 512 so that one period serves
        /// every bin.
        /// </summary>
        private readonly float[] _cos = new float[FftSize];
        private readonly float[] _sin = new float[FftSize];
        /// <summary>The last spectrum in dB, bin k at k * SampleRate / 512 Hz.</summary>
        internal readonly float[] SpectrumDb = new float[Bins];
        private readonly Bitmap _waterfall = new Bitmap(Bins, WaterfallRows);
        /// <summary>
        /// Holds the bitmap row written last. It moves up one row per update and wraps, so the
        /// bitmap is a ring read downward from here.
        /// </summary>
        private int _newestRow;

        private readonly Label _caption = new Label();
        private readonly Label _rateLbl = new Label();
        private readonly Panel _inline = new Panel();
        private readonly Timer _timer = new Timer();
        private Control _target;

        public ScopeViewPanel()
        {
            for (int n = 0; n < FftSize; n++)
            {
                _window[n] = 0.5f * (1f - (float)Math.Cos(2 * Math.PI * n / FftSize));
                _cos[n] = (float)Math.Cos(2 * Math.PI * n / FftSize);
                _sin[n] = (float)Math.Sin(2 * Math.PI * n / FftSize);
            }
            for (int k = 0; k < Bins; k++) SpectrumDb[k] = BottomDb;
            using (Graphics g = Graphics.FromImage(_waterfall)) g.Clear(Color.Black);

            SampleRate = 32000;
            _caption.Dock = DockStyle.Top;
            _caption.Height = 24;
            _caption.TextAlign = ContentAlignment.MiddleLeft;
            _caption.Font = new Font(Font, FontStyle.Bold);
            _rateLbl.Dock = DockStyle.Top;
            _rateLbl.Height = 22;
            _rateLbl.TextAlign = ContentAlignment.MiddleLeft;
            _inline.Dock = DockStyle.Fill;
            _inline.BackColor = Color.Black;
            _inline.Paint += (_, e) => Draw(e.Graphics, _inline.ClientRectangle);
            Controls.Add(_inline);
            Controls.Add(_rateLbl);
            Controls.Add(_caption);
            ApplyLanguage();

            _timer.Interval = 50;
            _timer.Tick += (_, __) => UpdateView();
            _timer.Start();
        }

        /// <summary>Rate of the audio handed to Render, Hz.</summary>
        public double SampleRate { get; set; }

        /// <summary>Interleaved stereo floats; keeps the newest left-channel samples.</summary>
        public unsafe void Render(float* buffer, int length)
        {
            lock (_sync)
            {
                // Takes every even float as the left channel. With a length of 1024 the ring
                // receives 512 samples and wraps exactly once, and an odd trailing float is
                // skipped.
                for (int k = 0; k + 1 < length; k += 2)
                {
                    _ring[_ringPos] = buffer[k];
                    _ringPos = (_ringPos + 1) % FftSize;
                }
                _fresh = true;
            }
        }

        public void SetExternalDrawTarget(Control target)
        {
            _target = target;
            target.Paint += (_, e) => Draw(e.Graphics, target.ClientRectangle);
            target.Resize += (_, __) => target.Invalidate();
        }

        public void SetInlineScopeVisible(bool visible)
        {
            _inline.Visible = visible;
        }

        public void ApplyLanguage()
        {
            _caption.Text = I18n.T("scope");
            _rateLbl.Text = I18n.T("audio_rate") + ": " + SampleRate.ToString("0", CultureInfo.InvariantCulture) + " Hz";
        }

        /// <summary>UI thread: turns the newest samples into a spectrum and a waterfall row.</summary>
        internal void UpdateView()
        {
            // Relabels on every tick, so a language change or a new SampleRate shows within 50 ms
            // without any subscription to I18n.Changed.
            ApplyLanguage();
            lock (_sync)
            {
                if (!_fresh) return;
                _fresh = false;
                // _ringPos is the slot the next sample will overwrite, which is the oldest one.
                // Reading from there puts the samples in time order before the window is applied.
                for (int n = 0; n < FftSize; n++) _samples[n] = _ring[(_ringPos + n) % FftSize] * _window[n];
            }
            // A Hann-windowed sine of amplitude A gives |X| = A * FftSize / 4.
            const float norm = 16f / ((float)FftSize * FftSize * AfScale * AfScale);
            _newestRow = (_newestRow + WaterfallRows - 1) % WaterfallRows;
            for (int k = 0; k < Bins; k++)
            {
                float re = 0f, im = 0f;
                // t tracks (n * k) mod 512 step by step, so the table lookup needs no multiply and
                // never leaves the table.
                for (int n = 0, t = 0; n < FftSize; n++, t = (t + k) % FftSize)
                {
                    re += _samples[n] * _cos[t];
                    im -= _samples[n] * _sin[t];
                }
                // After scaling by norm, a windowed sine of amplitude AfScale gives 0 dB and one
                // of AfScale / 10 gives -20 dB. The 1e-12 term keeps silence at -120 dB instead of
                // taking the log of zero.
                SpectrumDb[k] = 10f * (float)Math.Log10((re * re + im * im) * norm + 1e-12);
                // Maps BottomDb..TopDb onto 0..1 for the colour, so -40 dB gives 0.5.
                _waterfall.SetPixel(k, _newestRow, Heat((SpectrumDb[k] - BottomDb) / (TopDb - BottomDb)));
            }
            if (_inline.Visible) _inline.Invalidate();
            if (_target != null) _target.Invalidate();
        }

        private static Color Heat(float t)
        {
            // Values outside 0..1 are clamped first. The colour is black at 0, (127, 0, 255) at
            // 0.5 and yellow (255, 255, 0) at 1.
            t = Math.Max(0f, Math.Min(1f, t));
            return Color.FromArgb((int)(255 * Math.Max(0f, Math.Min(1f, 2 * t - 0.5f))),
                (int)(255 * Math.Max(0f, 2 * t - 1f)), (int)(255 * (t < 0.5f ? 2 * t : 2 - 2 * t)));
        }

        /// <summary>The spectrum in the top third, the waterfall below with the newest row on top.</summary>
        private void Draw(Graphics g, Rectangle r)
        {
            // The trace takes the top third and the waterfall the rest, so a 300-pixel area splits
            // into 100 and 200.
            int specH = r.Height / 3, wfH = r.Height - specH;
            if (r.Width < 2 || specH < 2) return;
            var pts = new PointF[Bins];
            for (int k = 0; k < Bins; k++)
            {
                float y = (TopDb - SpectrumDb[k]) / (TopDb - BottomDb) * specH;
                pts[k] = new PointF(r.Left + k * (r.Width - 1f) / (Bins - 1), r.Top + Math.Max(0f, Math.Min(specH - 1, y)));
            }
            g.DrawLines(Pens.Lime, pts);
            g.DrawString((SampleRate / 2).ToString("0", CultureInfo.InvariantCulture) + " Hz", Font, Brushes.Gray, r.Right - 70, r.Top + 2);

            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            // Draws the bitmap in two slices: rows _newestRow..239 go at the top, then rows
            // 0.._newestRow-1 beneath them. After the first update _newestRow is 239, so one new
            // row sits above 239 older ones.
            int older = WaterfallRows - _newestRow;
            float rowH = (float)wfH / WaterfallRows;
            g.DrawImage(_waterfall, new RectangleF(r.Left, r.Top + specH, r.Width, older * rowH),
                new RectangleF(0, _newestRow, Bins, older), GraphicsUnit.Pixel);
            if (_newestRow > 0)
                g.DrawImage(_waterfall, new RectangleF(r.Left, r.Top + specH + older * rowH, r.Width, _newestRow * rowH),
                    new RectangleF(0, 0, Bins, _newestRow), GraphicsUnit.Pixel);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
                _waterfall.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
