/*
 * Draws the analyser's latest dB table as a trace across the window around the tuned centre and
 * reports where the strongest bin lies. The owner pushes data in through UpdateSpectrum,
 * UpdateLabels and the Ppm setter. It reads Zoom, Ppm and PeakOffsetHz back after the ZoomChanged,
 * PpmChanged and AlignPeakRequested events. The paint handler and the labels read the same stored
 * table, rate, centre and peak, and ApplyLanguage rebuilds every text from the last stored centre
 * and PPM.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ScopeViewApp.Radio;

namespace ScopeViewApp
{
    /// <summary>
    /// Calibrate window: the analyser's spectrum around the dial, the peak's offset from the
    /// centre, a PPM field kept in step with MainForm's, the zoom and "align peak".
    /// </summary>
    internal sealed class FrequencyMonitorForm : Form
    {
        /// <summary>
        /// These are the zoom factors offered as "x1" to "x256". A combo box index is used as an
        /// index into this array, so the two lists must stay in the same order. x50 is selected at
        /// start.
        /// </summary>
        private static readonly int[] Zooms = { 1, 4, 16, 50, 128, 256 };

        private readonly ComboBox _zoomBox = new ComboBox();
        private readonly NumericUpDown _ppmBox = new NumericUpDown();
        private readonly Button _alignButton = new Button();
        private readonly Label _zoomLbl = new Label(), _centerLbl = new Label(), _peakLbl = new Label();
        private readonly Panel _plot = new Panel();
        private readonly float[] _db = new float[SpectrumAnalyzer.Size];
        /// <summary>
        /// _settingPpm is true only while the Ppm setter writes the box, so a value pushed in by
        /// code does not raise PpmChanged back to its owner.
        /// </summary>
        private bool _haveSpectrum, _settingPpm;
        private double _viewRate;
        private long _centerHz;
        private int _ppm;

        /// <summary>Raised when the user edits the PPM field.</summary>
        public event EventHandler PpmChanged;
        public event EventHandler AlignPeakRequested;
        public event EventHandler ZoomChanged;

        public FrequencyMonitorForm()
        {
            ClientSize = new Size(720, 360);
            MinimumSize = new Size(480, 260);
            ShowInTaskbar = false;

            var top = new Panel { Dock = DockStyle.Top, Height = 64 };
            _zoomLbl.AutoSize = true;
            _zoomLbl.Location = new Point(8, 10);
            _zoomBox.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (int z in Zooms) _zoomBox.Items.Add("x" + z);
            _zoomBox.SelectedIndex = Array.IndexOf(Zooms, 50);
            _zoomBox.Location = new Point(70, 6);
            _zoomBox.Width = 70;
            _zoomBox.SelectedIndexChanged += (_, __) => Raise(ZoomChanged);

            var ppmLbl = new Label { Text = "PPM", AutoSize = true, Location = new Point(160, 10) };
            _ppmBox.Minimum = -150;
            _ppmBox.Maximum = 150;
            _ppmBox.Location = new Point(200, 6);
            _ppmBox.Width = 64;
            _ppmBox.ValueChanged += (_, __) => { if (!_settingPpm) Raise(PpmChanged); };

            _alignButton.Location = new Point(280, 4);
            _alignButton.Size = new Size(110, 26);
            _alignButton.Click += (_, __) => Raise(AlignPeakRequested);

            _centerLbl.AutoSize = true;
            _centerLbl.Location = new Point(8, 40);
            _peakLbl.AutoSize = true;
            _peakLbl.Location = new Point(260, 40);
            top.Controls.AddRange(new Control[] { _zoomLbl, _zoomBox, ppmLbl, _ppmBox, _alignButton, _centerLbl, _peakLbl });

            _plot.Dock = DockStyle.Fill;
            _plot.BackColor = Color.Black;
            _plot.Paint += OnPlotPaint;
            _plot.Resize += (_, __) => _plot.Invalidate();

            Controls.Add(_plot);
            Controls.Add(top);
            ApplyLanguage();
            UpdateLabels(0, 0);
        }

        public int Ppm
        {
            get { return (int)_ppmBox.Value; }
            set
            {
                // Clamps to the box's -150..150 range before writing, because NumericUpDown throws
                // on a value outside it; setting 200 stores 150.
                decimal v = Math.Max(_ppmBox.Minimum, Math.Min(_ppmBox.Maximum, value));
                _settingPpm = true;
                try { _ppmBox.Value = v; }
                finally { _settingPpm = false; }
            }
        }

        public int Zoom { get { return Zooms[_zoomBox.SelectedIndex]; } }

        /// <summary>The last spectrum's peak, in Hz from the centre (below it &lt; 0).</summary>
        public double PeakOffsetHz { get; private set; }

        public void UpdateSpectrum(float[] db, double viewSampleRate, long centerHz, int ppm)
        {
            // Copies exactly SpectrumAnalyzer.Size values into the form's own table, so db must
            // hold at least that many. Later changes to the caller's array do not reach the plot.
            Array.Copy(db, _db, _db.Length);
            _viewRate = viewSampleRate;
            _haveSpectrum = true;
            // The peak is found once here and kept in PeakOffsetHz, which both the red marker and
            // the peak label read.
            PeakOffsetHz = SpectrumAnalyzer.BinOffsetHz(SpectrumAnalyzer.PeakBin(_db), viewSampleRate);
            _plot.Invalidate();
            UpdateLabels(centerHz, ppm);
        }

        public void UpdateLabels(long centerHz, int ppm)
        {
            _centerHz = centerHz;
            _ppm = ppm;
            CultureInfo ci = CultureInfo.InvariantCulture;
            _centerLbl.Text = I18n.T("center") + ": " + (centerHz / 1e6).ToString("0.000000", ci) + " MHz   PPM: " + ppm.ToString(ci);
            // Until the first spectrum arrives, the peak reads as a dash. After that the offset is
            // rounded and signed: -5277.06 Hz shows as "-5277 Hz", a positive one as "+250 Hz" and
            // zero as "0 Hz".
            _peakLbl.Text = I18n.T("peak") + ": " + (_haveSpectrum
                ? ((centerHz + PeakOffsetHz) / 1e6).ToString("0.000000", ci) + " MHz  (" + PeakOffsetHz.ToString("+0;-0;0", ci) + " Hz)"
                : "—");
        }

        public void ApplyLanguage()
        {
            Text = I18n.T("calibrate");
            _zoomLbl.Text = I18n.T("zoom");
            _alignButton.Text = I18n.T("align_peak");
            UpdateLabels(_centerHz, _ppm);
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>dB against frequency across the window, the centre in grey and the peak in red.</summary>
        private void OnPlotPaint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int w = _plot.ClientSize.Width, h = _plot.ClientSize.Height;
            if (w < 2 || h < 2) return;
            // The dB scale runs from 0 at the top to -120 at the bottom, so a bin at -60 dB lands
            // at half the height.
            const float top = 0f, bottom = -120f;
            using (var grid = new Pen(Color.FromArgb(60, 60, 60)))
                g.DrawLine(grid, w / 2, 0, w / 2, h);
            if (!_haveSpectrum) return;
            var pts = new PointF[w];
            for (int x = 0; x < w; x++)
            {
                // The strongest bin under each pixel column, so a narrow peak is never lost.
                int b0 = x * _db.Length / w, b1 = Math.Max(b0 + 1, (x + 1) * _db.Length / w);
                // Starting below any real level lets the first bin in the column always win. When
                // the plot is wider than the table, b1 = b0 + 1 still gives each column one bin.
                float v = float.MinValue;
                for (int b = b0; b < b1; b++) v = Math.Max(v, _db[b]);
                float y = (top - v) / (top - bottom) * h;
                pts[x] = new PointF(x, Math.Max(0f, Math.Min(h - 1, y)));
            }
            g.DrawLines(Pens.Lime, pts);
            // Maps the offset onto the width: 0 Hz is the centre column, -viewRate/4 is a quarter
            // of the way across and +viewRate/2 is the right edge.
            float px = (float)((PeakOffsetHz / _viewRate + 0.5) * w);
            g.DrawLine(Pens.Red, px, 0, px, h);
            CultureInfo ci = CultureInfo.InvariantCulture;
            string half = "±" + (_viewRate / 2).ToString("0", ci) + " Hz";
            g.DrawString(half, Font, Brushes.Gray, 4, h - 18);
        }
    }
}
