/*
 * Builds the main window for a software-defined radio viewer and connects its toolbar controls to
 * a single RadioEngine, which owns the active radio source, the demodulator and a spectrum tap.
 * The constructor lays out the controls, restores the saved gain and AGC settings, and lists
 * devices of the default kind. A 250 ms timer drives the optional Frequency Monitor window. Start
 * creates a source class that matches the selected device's kind and hands it to the engine. After
 * that, the frequency, PPM, gain, AGC, mode and audio-filter controls write straight through to
 * the engine or its source, and the hardware selectors stay locked until Stop.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ScopeViewApp.Radio;
using SDRSharp.ScopeView;

namespace ScopeViewApp
{
    /// <summary>
    /// Scope View shell: top menu (Settings, About) + tuning toolbar + the
    /// full ScopeView spectrum/waterfall control.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Created before the toolbar is built, because setting the frequency default in
        /// BuildToolbar already raises ValueChanged, and its handler reads _engine.Source.
        /// </summary>
        private readonly RadioEngine _engine;
        /// <summary>
        /// Created lazily by ShowFrequencyWindow and recreated if it has been disposed, so every
        /// use checks it for null and IsDisposed.
        /// </summary>
        private FrequencyMonitorForm _freqWin;

        // --- tuning toolbar ---
        private readonly ComboBox _kindBox = new ComboBox();
        private readonly ComboBox _deviceBox = new ComboBox();
        private readonly ComboBox _rateBox = new ComboBox();
        private readonly ComboBox _modeBox = new ComboBox();
        private readonly NumericUpDown _freqMhz = new NumericUpDown();
        private readonly NumericUpDown _ppmBox = new NumericUpDown();
        private readonly TrackBar _gainBar = new TrackBar();
        private readonly Label _gainValue = new Label();
        private readonly CheckBox _agcBox = new CheckBox();
        private readonly CheckBox _filterAudioBox = new CheckBox();
        private readonly Button _refreshButton = new Button();
        private readonly Button _startButton = new Button();
        private readonly Button _freqButton = new Button();
        private readonly Label _status = new Label();
        private readonly Label _credit = new Label();

        // --- spectrum ---
        private readonly Panel _scopeHost = new Panel();
        private readonly ScopeViewPanel _scope = new ScopeViewPanel();

        // Frequency Monitor snapshot timer.
        private readonly Timer _freqTimer = new Timer();
        /// <summary>
        /// Reused buffer that Spectrum.CopyDb fills on each timer tick, so no new array is
        /// allocated per refresh.
        /// </summary>
        private readonly float[] _specDb = new float[4096];

        // Toolbar label tags are set in AddLabeled; track them for relabeling.
        private Label _kindLbl, _devLbl, _freqLbl, _rateLbl, _modeLbl, _gainLbl, _ppmLbl;
        private ToolStripMenuItem _menuSettings, _menuAbout;
        /// <summary>
        /// Gain table in tenths of a dB that the trackbar indexes into. It starts with the RTL-SDR
        /// table and is replaced by the source's AvailableGains once a device starts.
        /// </summary>
        private int[] _gainSteps = RtlSdrSource.R820TGains;

        public MainForm()
        {
            Text = "Scope View  v1.0.0.1732";
            Name = "ScopeViewApp";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(1080, 600);
            Size = new Size(1280, 720);
            Font = new Font("Segoe UI", 9F);

            // The engine is given the scope panel, which it later reads for SampleRate in the
            // running status text.
            _engine = new RadioEngine(_scope);

            var menu = BuildMenu();
            var toolbar = BuildToolbar();

            // ScopeViewPanel is an inline spectrum + waterfall control; host it
            // in the remaining space.
            _scope.Dock = DockStyle.Left;
            // The scope panel keeps only a 240-pixel docked strip, with its inline scope hidden,
            // and draws its display into _scopeHost, which fills the rest of the window.
            _scope.Width = 240;
            _scope.SetInlineScopeVisible(false);
            _scopeHost.Dock = DockStyle.Fill;
            _scopeHost.BackColor = Color.Black;
            _scope.SetExternalDrawTarget(_scopeHost);

            _credit.Dock = DockStyle.Right;
            _credit.AutoSize = true;
            _credit.TextAlign = ContentAlignment.MiddleRight;
            _credit.Padding = new Padding(8, 0, 12, 0);
            _credit.ForeColor = Color.FromArgb(40, 80, 140);

            _status.Dock = DockStyle.Fill;
            _status.TextAlign = ContentAlignment.MiddleLeft;
            _status.Padding = new Padding(8, 0, 8, 0);
            _status.Text = NativeProbe.Status;

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 28 };
            bottom.Controls.Add(_status);
            bottom.Controls.Add(_credit);

            // WinForms docks controls in reverse order of addition, so the menu, bottom bar,
            // toolbar and scope strip claim their edges first and _scopeHost, added first, fills
            // whatever space is left.
            Controls.Add(_scopeHost);
            Controls.Add(_scope);
            Controls.Add(toolbar);
            Controls.Add(bottom);
            Controls.Add(menu);
            MainMenuStrip = menu;

            // Settings must be loaded before BindGainBar and the AGC checkbox read GainTenths and
            // Agc.
            AppSettings.Load();

            // The gain bar is bound to the RTL-SDR table here because the kind box defaults to
            // index 0 (RTL-SDR).
            LoadRates(RadioKind.RtlSdr);
            BindGainBar(_gainSteps, AppSettings.GainTenths);
            _agcBox.Checked = AppSettings.Agc;
            // Manual gain is usable only while AGC is off. The CheckedChanged handler keeps this
            // in step afterwards.
            _gainBar.Enabled = !_agcBox.Checked;

            ApplyLanguage();
            // Relabels the whole UI on every language change, including the Frequency Monitor
            // window if it is open.
            I18n.Changed += (_, __) => ApplyLanguage();
            RefreshDevices();

            _freqTimer.Interval = 250;
            _freqTimer.Tick += (_, __) => RefreshFrequencyWindow();
            _freqTimer.Start();

            FormClosing += OnFormClosing;
        }

        // -------------------------------------------------------------- layout
        private MenuStrip BuildMenu()
        {
            var strip = new MenuStrip();

            _menuSettings = new ToolStripMenuItem();
            _menuSettings.Click += (_, __) =>
            {
                // Both dialogs are modal and disposed as soon as they close.
                using (var f = new SettingsForm()) f.ShowDialog(this);
            };

            _menuAbout = new ToolStripMenuItem();
            _menuAbout.Click += (_, __) =>
            {
                using (var f = new AboutForm()) f.ShowDialog(this);
            };

            strip.Items.Add(_menuSettings);
            strip.Items.Add(_menuAbout);
            return strip;
        }

        private Panel BuildToolbar()
        {
            // Two stacked rows: top = hardware/tuning, bottom = input & monitor.
            var host = new Panel { Dock = DockStyle.Top, Height = 100 };
            var row1 = new Panel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(8, 4, 8, 0) };
            var row2 = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 4) };

            // Every toolbar input sits at y=20, under its label at y=4, and x advances left to
            // right as AddLabeled returns the next free column.
            int x, y = 20;

            // ---- row 1: source + frequency ----
            x = 8;
            x = AddLabeled(row1, out _kindLbl, "device", _kindBox, x, 100);
            _kindBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _kindBox.Items.Add("RTL-SDR");
            _kindBox.Items.Add("SDRplay");
            _kindBox.SelectedIndex = 0;
            // Switching the radio kind reloads the kind-specific sample rates and re-enumerates
            // devices. It does not rebind the gain table.
            _kindBox.SelectedIndexChanged += (_, __) => { LoadRates(CurrentKind()); RefreshDevices(); };

            x = AddLabeled(row1, out _devLbl, "select", _deviceBox, x, 220);
            _deviceBox.DropDownStyle = ComboBoxStyle.DropDownList;

            _refreshButton.Text = I18n.T("refresh");
            _refreshButton.Location = new Point(x, y);
            _refreshButton.Size = new Size(64, 24);
            _refreshButton.Click += (_, __) => RefreshDevices();
            row1.Controls.Add(_refreshButton);
            x += 72;

            x = AddLabeled(row1, out _freqLbl, "freq_mhz", _freqMhz, x, 110);
            _freqMhz.DecimalPlaces = 6;
            _freqMhz.Minimum = 0.001M;
            _freqMhz.Maximum = 2000M;
            _freqMhz.Increment = 0.005M;
            // Changing this value raises ValueChanged, which calls ApplyFrequency. That call
            // returns early while no source is running.
            _freqMhz.Value = 439.755M;
            _freqMhz.ValueChanged += (_, __) => ApplyFrequency();

            x = AddLabeled(row1, out _rateLbl, "sample_rate", _rateBox, x, 110);
            _rateBox.DropDownStyle = ComboBoxStyle.DropDownList;

            x = AddLabeled(row1, out _modeLbl, "demod", _modeBox, x, 80);
            _modeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _modeBox.Items.AddRange(new object[] { "NFM", "AM", "USB", "LSB", "IQ" });
            _modeBox.SelectedIndex = 0;
            // The index is cast directly to DemodMode, so the item order here must match the
            // enum's values.
            _modeBox.SelectedIndexChanged += (_, __) => _engine.Mode = (DemodMode)_modeBox.SelectedIndex;

            _startButton.Text = I18n.T("start");
            _startButton.Location = new Point(x, 16);
            _startButton.Size = new Size(88, 28);
            _startButton.Click += OnStartStop;
            row1.Controls.Add(_startButton);

            // ---- row 2: input gain, PPM, audio filter ----
            int x2 = 8;
            _agcBox.Text = "AGC";
            _agcBox.AutoSize = true;
            _agcBox.Checked = false;
            _agcBox.Location = new Point(x2, 16);
            _agcBox.CheckedChanged += (_, __) =>
            {
                _gainBar.Enabled = !_agcBox.Checked;
                // ApplyGain also persists the AGC state, so toggling it saves settings
                // immediately.
                ApplyGain();
            };
            row2.Controls.Add(_agcBox);
            x2 += 52;

            _gainLbl = new Label();
            _gainLbl.Text = "Gain";
            _gainLbl.AutoSize = true;
            _gainLbl.Location = new Point(x2, 2);
            row2.Controls.Add(_gainLbl);

            _gainBar.Location = new Point(x2, 16);
            _gainBar.Size = new Size(220, 32);
            _gainBar.TickStyle = TickStyle.None;
            _gainBar.Scroll += (_, __) => ApplyGain();
            row2.Controls.Add(_gainBar);

            _gainValue.AutoSize = true;
            _gainValue.Font = new Font(Font, FontStyle.Bold);
            _gainValue.Location = new Point(x2 + 224, 18);
            // Placeholder text only; BindGainBar in the constructor replaces it with the label for
            // the selected step.
            _gainValue.Text = "15.7 dB";
            row2.Controls.Add(_gainValue);
            x2 += 300;

            x2 = AddLabeled(row2, out _ppmLbl, "PPM", _ppmBox, x2, 70);
            _ppmBox.Minimum = -150;
            _ppmBox.Maximum = 150;
            _ppmBox.DecimalPlaces = 0;
            _ppmBox.Value = 0;
            // Each PPM change is applied to the running source and mirrored into the Frequency
            // Monitor window, so both show the same correction.
            _ppmBox.ValueChanged += (_, __) =>
            {
                ApplyPpm();
                if (_freqWin != null && !_freqWin.IsDisposed)
                    _freqWin.Ppm = (int)_ppmBox.Value;
            };

            _filterAudioBox.Text = "Filter Audio";
            _filterAudioBox.AutoSize = true;
            _filterAudioBox.Checked = false;
            _filterAudioBox.Location = new Point(x2, 16);
            _filterAudioBox.CheckedChanged += (_, __) => _engine.FilterAudio = _filterAudioBox.Checked;
            row2.Controls.Add(_filterAudioBox);
            x2 += 110;

            _freqButton.Text = I18n.T("calibrate");
            _freqButton.Location = new Point(x2, 12);
            _freqButton.Size = new Size(96, 28);
            _freqButton.Click += (_, __) => ShowFrequencyWindow();
            row2.Controls.Add(_freqButton);

            host.Controls.Add(row2);
            host.Controls.Add(row1);
            return host;
        }

        /// <summary>
        /// Places a label at y=4 and the control at y=20 in the same column, then returns x plus
        /// width plus a 12-pixel gap. Stores the key in the label's Tag, and uses "PPM" literally
        /// instead of looking it up in I18n.
        /// </summary>
        private static int AddLabeled(Control parent, out Label label, string key, Control control, int x, int width)
        {
            label = new Label();
            label.Tag = key;
            label.Text = key == "PPM" ? "PPM" : I18n.T(key);
            label.AutoSize = true;
            label.Location = new Point(x, 4);
            parent.Controls.Add(label);
            control.Location = new Point(x, 20);
            control.Size = new Size(width, 24);
            parent.Controls.Add(control);
            return x + width + 12;
        }

        /// <summary>
        /// Concatenates two device arrays, treating null as empty. For example, 1 device and a null
        /// array give a 1-element array, and two nulls give an empty array.
        /// </summary>
        private static RadioDeviceInfo[] MergeDevices(RadioDeviceInfo[] a, RadioDeviceInfo[] b)
        {
            int al = a == null ? 0 : a.Length, bl = b == null ? 0 : b.Length;
            var r = new RadioDeviceInfo[al + bl];
            if (al > 0) Array.Copy(a, 0, r, 0, al);
            if (bl > 0) Array.Copy(b, 0, r, al, bl);
            return r;
        }

        // --------------------------------------------------------- behaviour
        private void ApplyLanguage()
        {
            // Everything below is rebuilt from I18n keys so that the language can change while the
            // app is running.
            Text = "Scope View  v1.0.0.1732  |  Provided by @XX0AAA , Source from @XX0BBB";
            _credit.Text = "Provided by @XX0AAA , Source from @XX0BBB";
            // The null guards let this run even before the menu and toolbar labels exist.
            if (_menuSettings != null) _menuSettings.Text = I18n.T("menu_settings");
            if (_menuAbout != null) _menuAbout.Text = I18n.T("menu_about");
            if (_kindLbl != null) _kindLbl.Text = I18n.T("device");
            if (_devLbl != null) _devLbl.Text = I18n.T("select");
            if (_freqLbl != null) _freqLbl.Text = I18n.T("freq_mhz");
            if (_rateLbl != null) _rateLbl.Text = I18n.T("sample_rate");
            if (_modeLbl != null) _modeLbl.Text = I18n.T("demod");
            if (_gainLbl != null) _gainLbl.Text = I18n.T("gain");
            _refreshButton.Text = I18n.T("refresh");
            _startButton.Text = _engine != null && _engine.IsRunning ? I18n.T("stop") : I18n.T("start");
            _freqButton.Text = I18n.T("calibrate");
            _scope.ApplyLanguage();
            if (_freqWin != null && !_freqWin.IsDisposed) _freqWin.ApplyLanguage();
            // The status line is rewritten only while idle, so a language change does not replace
            // the running-device summary that Start wrote.
            if (_engine != null && !_engine.IsRunning)
            {
                if (_deviceBox.Items.Count == 0)
                    _status.Text = CurrentKind() == RadioKind.SdrPlay
                        ? I18n.T("no_dev_gen") : I18n.T("hint_rtl");
                else
                    _status.Text = NativeProbe.Status + string.Format(I18n.T("found_devices"), _deviceBox.Items.Count);
            }
        }

        private RadioKind CurrentKind()
        {
            // Index 1 of _kindBox is SDRplay, and any other index, including -1, is treated as
            // RTL-SDR.
            return _kindBox.SelectedIndex == 1 ? RadioKind.SdrPlay : RadioKind.RtlSdr;
        }

        /// <summary>
        /// Fills the rate box with the sample rates offered for the kind and always selects the
        /// first one. Rates are plain integer strings in Hz, which OnStartStop parses back.
        /// </summary>
        private void LoadRates(RadioKind kind)
        {
            _rateBox.Items.Clear();
            if (kind == RadioKind.SdrPlay)
            {
                _rateBox.Items.Add("2000000");
                _rateBox.Items.Add("4000000");
                _rateBox.Items.Add("6000000");
                _rateBox.Items.Add("8000000");
                _rateBox.SelectedIndex = 0;
                return;
            }

            _rateBox.Items.Add("1024000");
            _rateBox.Items.Add("1536000");
            _rateBox.Items.Add("2048000");
            _rateBox.Items.Add("2400000");
            _rateBox.SelectedIndex = 0;
        }

        /// <summary>
        /// An empty or null step table falls back to the RTL-SDR table, so IndexOfNearest always
        /// gets at least one element. For example, with steps [0, 9, 14, 27] and a preferred value
        /// of 20, the differences are 20, 11, 6 and 7, so the bar gets Maximum 3, Value 2 and the
        /// label "1.4 dB".
        /// </summary>
        private void BindGainBar(int[] steps, int preferredTenths)
        {
            if (steps == null || steps.Length == 0)
                steps = RtlSdrSource.R820TGains;
            _gainSteps = steps;
            int hi = steps.Length - 1;
            int idx = IndexOfNearest(steps, preferredTenths);
            _gainBar.Minimum = 0;
            _gainBar.Maximum = hi < 0 ? 0 : hi;
            if (idx < 0) idx = 0;
            if (idx > _gainBar.Maximum) idx = _gainBar.Maximum;
            _gainBar.Value = idx;
            UpdateGainLabel();
        }

        private void UpdateGainLabel()
        {
            int tenths = CurrentGainTenths();
            // Converts tenths to dB with the invariant culture, so 157 always shows as "15.7 dB"
            // whatever the locale.
            _gainValue.Text = (tenths / 10.0).ToString("0.0", CultureInfo.InvariantCulture) + " dB";
        }

        /// <summary>
        /// Clamps the trackbar index into the table range, so a table shorter than the bar's
        /// current position still yields a valid entry.
        /// </summary>
        private int CurrentGainTenths()
        {
            if (_gainSteps == null || _gainSteps.Length == 0) return 0;
            int i = _gainBar.Value;
            if (i < 0) i = 0;
            if (i >= _gainSteps.Length) i = _gainSteps.Length - 1;
            return _gainSteps[i];
        }

        /// <summary>
        /// Linear scan for the closest entry. Because the comparison is strict, a tie keeps the
        /// earlier index: with 0 and 10 available and a target of 5, it returns index 0.
        /// </summary>
        private static int IndexOfNearest(int[] steps, int tenths)
        {
            int best = 0, bestDiff = Math.Abs(steps[0] - tenths);
            for (int i = 1; i < steps.Length; i++)
            {
                int diff = Math.Abs(steps[i] - tenths);
                if (diff < bestDiff) { best = i; bestDiff = diff; }
            }
            return best;
        }

        /// <summary>
        /// Clears the list first, so a failed enumeration leaves it empty and shows the error text
        /// in the status bar instead.
        /// </summary>
        private void RefreshDevices()
        {
            _deviceBox.Items.Clear();
            RadioDeviceInfo[] devices;
            try
            {
                if (CurrentKind() == RadioKind.SdrPlay)
                {
                    // SDRplay mode lists devices from two source classes together. Each entry's
                    // Kind later picks the matching class in OnStartStop.
                    var a = SdrPlaySource.ListDevices();
                    var b = MirSdrSource.ListDevices();
                    devices = MergeDevices(a, b);
                }
                else
                    devices = RtlSdrSource.ListDevices();
            }
            catch (Exception ex)
            {
                _status.Text = I18n.T("enum_fail") + ex.Message;
                return;
            }

            for (int i = 0; i < devices.Length; i++)
                _deviceBox.Items.Add(devices[i]);
            if (_deviceBox.Items.Count > 0)
            {
                _deviceBox.SelectedIndex = 0;
                _status.Text = NativeProbe.Status + string.Format(I18n.T("found_devices"), devices.Length);
            }
            else
            {
                string hint = CurrentKind() == RadioKind.SdrPlay ? I18n.T("no_dev_gen") : I18n.T("hint_rtl");
                _status.Text = hint;
            }
        }

        /// <summary>
        /// Toggles between running and idle. Stopping unlocks the hardware selectors, and starting
        /// builds a source for the selected device.
        /// </summary>
        private void OnStartStop(object sender, EventArgs e)
        {
            if (_engine.IsRunning)
            {
                _engine.Stop();
                _startButton.Text = I18n.T("start");
                SetIdleEnabled(true);
                _status.Text = I18n.T("stopped");
                return;
            }

            var info = _deviceBox.SelectedItem as RadioDeviceInfo;
            if (info == null)
            {
                MessageBox.Show(this, I18n.T("select_device"),
                    "Scope View", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            double iqRate;
            // Parses the selected rate string as an integer in the invariant culture. If parsing
            // fails, it falls back to the first rate for the kind, such as 1024000 Hz for RTL-SDR.
            if (!double.TryParse(Convert.ToString(_rateBox.SelectedItem, CultureInfo.InvariantCulture),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out iqRate))
                iqRate = CurrentKind() == RadioKind.SdrPlay ? 2000000.0 : 1024000.0;

            // Six decimal places of MHz times 1e6 give a whole number of Hz, so 439.755 MHz
            // becomes 439755000.
            long freq = (long)(_freqMhz.Value * 1000000M);

            _engine.Mode = (DemodMode)_modeBox.SelectedIndex;
            _engine.FilterAudio = _filterAudioBox.Checked; // full preview by default, optional filter

            IRadioSource src;
            if (info.Kind == RadioKind.SdrPlayMir)
                src = new MirSdrSource();
            else if (info.Kind == RadioKind.SdrPlay)
                src = new SdrPlaySource();
            else
                src = new RtlSdrSource();
            // Order matters here. PPM is set before Start, then the gain bar is rebound to the
            // source's own gain table, keeping the gain nearest the current one. After that, gain
            // and PPM are pushed to the now-running source.
            try
            {
                src.FrequencyCorrectionPpm = (int)_ppmBox.Value;
                _engine.Start(src, info.Index, iqRate, freq);
                BindGainBar(src.AvailableGains, CurrentGainTenths());
                ApplyGain();
                ApplyPpm();
                _startButton.Text = I18n.T("stop");
                SetIdleEnabled(false);
                _status.Text = I18n.T("running") + "  " + info.Name + "  " + (freq / 1000000.0).ToString("0.000000")
                    + " MHz  IQ " + iqRate.ToString("0") + " Hz  " + I18n.T("sample_rate") + " "
                    + _scope.SampleRate.ToString("0") + " Hz  " + _modeBox.Text + "  " + "v1.0.0.1732";
            }
            catch (Exception ex)
            {
                // On failure, the newly created source is disposed and the UI stays in the idle
                // state.
                src.Dispose();
                MessageBox.Show(this, ex.Message, "Scope View",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Retunes the running source live from the MHz box. It does nothing while stopped, and the
        /// value is used again at Start.
        /// </summary>
        private void ApplyFrequency()
        {
            if (_engine.Source == null) return;
            _engine.Source.CenterFrequencyHz = (long)(_freqMhz.Value * 1000000M);
            RefreshFrequencyWindow();
        }

        private void ShowFrequencyWindow()
        {
            if (_freqWin == null || _freqWin.IsDisposed)
            {
                _freqWin = new FrequencyMonitorForm();
                _freqWin.Owner = this;
                // Clamps the window's PPM to the box range of ±150 and assigns it only when
                // different. The box's ValueChanged handler then applies it and echoes the same
                // value back.
                _freqWin.PpmChanged += (_, __) =>
                {
                    decimal v = _freqWin.Ppm;
                    if (v < _ppmBox.Minimum) v = _ppmBox.Minimum;
                    if (v > _ppmBox.Maximum) v = _ppmBox.Maximum;
                    if (_ppmBox.Value != v) _ppmBox.Value = v;
                };
                _freqWin.AlignPeakRequested += (_, __) => AlignPpmToPeak();
                _freqWin.ZoomChanged += (_, __) => ApplySpectrumZoom();
                // Closing the monitor turns the engine's spectrum tap off. The timer would also do
                // so on its next tick.
                _freqWin.FormClosed += (_, __) => _engine.Spectrum.Enabled = false;
                _freqWin.StartPosition = FormStartPosition.Manual;
                // Opens near the main window's top-left corner, but never less than 20 pixels from
                // the screen's left edge.
                _freqWin.Location = new Point(Math.Max(20, Left + 60), Top + 80);
            }

            _freqWin.Ppm = (int)_ppmBox.Value;
            // The spectrum tap is enabled only while the monitor is shown. RefreshFrequencyWindow
            // disables it whenever the window is hidden or gone.
            _engine.Spectrum.Enabled = true;
            ApplySpectrumZoom();
            if (!_freqWin.Visible) _freqWin.Show(this);
            _freqWin.TopMost = true;
            _freqWin.BringToFront();
            RefreshFrequencyWindow();
        }

        /// <summary>Shift PPM by the peak's error vs the dial so the peak sits at center.</summary>
        private void AlignPpmToPeak()
        {
            if (_freqWin == null || _freqWin.IsDisposed) return;
            long center = (long)(_freqMhz.Value * 1000000M);
            if (center <= 0) return;
            double dial = _freqWin.PeakOffsetHz;   // peak error vs dial (Hz, left<0)
            // peak = f0*(1+ppm*1e-6)  =>  ppm needed to center it
            int addPpm = (int)Math.Round(-dial / center * 1e6);
            // Nudges PPM by one step when the error rounds to zero but is still at least 80 Hz.
            // For instance, +100 Hz at 439.755 MHz computes -0.23 ppm, which becomes -1.
            if (addPpm == 0 && Math.Abs(dial) >= 80) addPpm = dial > 0 ? -1 : 1;
            if (addPpm == 0) return;

            // Clamped to the box range before assignment, and the box's ValueChanged handler then
            // applies it to the source and the window.
            int ppm = (int)_ppmBox.Value + addPpm;
            if (ppm < (int)_ppmBox.Minimum) ppm = (int)_ppmBox.Minimum;
            if (ppm > (int)_ppmBox.Maximum) ppm = (int)_ppmBox.Maximum;
            _ppmBox.Value = ppm;
        }

        /// <summary>
        /// Runs on every timer tick and after a retune. It pushes either a fresh dB spectrum or,
        /// when CopyDb has no data, only the center and PPM labels.
        /// </summary>
        private void RefreshFrequencyWindow()
        {
            if (_freqWin == null || _freqWin.IsDisposed || !_freqWin.Visible)
            {
                _engine.Spectrum.Enabled = false;
                return;
            }
            _engine.Spectrum.Enabled = true;
            ApplySpectrumZoom();

            long center = (long)(_freqMhz.Value * 1000000M);
            int ppm = (int)_ppmBox.Value;
            double viewRate = _engine.Spectrum.ViewSampleRate;
            if (_engine.Spectrum.CopyDb(_specDb))
                _freqWin.UpdateSpectrum(_specDb, viewRate, center, ppm);
            else
                _freqWin.UpdateLabels(center, ppm);
        }

        /// <summary>Keep large capture-sink FFT, but override its visible zoom with the window selection.</summary>
        private void ApplySpectrumZoom()
        {
            if (_freqWin == null || _freqWin.IsDisposed) return;
            // Refreshes the spectrum's IQ rate from the live source before applying the zoom, so
            // the zoom is computed against the actual capture rate.
            if (_engine.Source != null) _engine.Spectrum.IqRate = _engine.Source.SampleRate;
            _engine.Spectrum.Zoom = _freqWin.Zoom;
        }

        private void ApplyPpm()
        {
            if (_engine.Source == null) return;
            _engine.Source.FrequencyCorrectionPpm = (int)_ppmBox.Value;
        }

        /// <summary>
        /// Updates the label and saves the AGC state and gain in settings even while stopped. The
        /// source receives them only when one is running.
        /// </summary>
        private void ApplyGain()
        {
            UpdateGainLabel();
            AppSettings.Agc = _agcBox.Checked;
            AppSettings.GainTenths = CurrentGainTenths();
            AppSettings.Save();
            if (_engine.Source == null) return;
            _engine.Source.Agc = _agcBox.Checked;
            _engine.Source.GainTenthsDb = CurrentGainTenths();
        }

        /// <summary>
        /// Only the device kind, device, sample rate and refresh controls are locked while running.
        /// Frequency, mode, gain, PPM and filter stay adjustable live.
        /// </summary>
        private void SetIdleEnabled(bool idle)
        {
            _kindBox.Enabled = idle;
            _deviceBox.Enabled = idle;
            _rateBox.Enabled = idle;
            _refreshButton.Enabled = idle;
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // The timer is stopped first so no tick reaches the engine after it is disposed.
            // Settings are then saved and the monitor window is closed.
            _freqTimer.Stop();
            AppSettings.Agc = _agcBox.Checked;
            AppSettings.GainTenths = CurrentGainTenths();
            AppSettings.Save();
            if (_freqWin != null && !_freqWin.IsDisposed) _freqWin.Close();
            _engine.Dispose();
        }
    }
}
