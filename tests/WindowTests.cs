/*
 * Drives the program's windows and settings the way a user would, reaching their private controls
 * through TestEnv.Field and clicking buttons with PerformClick. The tests check the status line,
 * relabelling and saving of the language, saving and defaults of settings, frequency calibration
 * and the scope spectrum. The language is static state shared by all tests, so tests that change
 * it set Chinese back in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ScopeViewApp;
using ScopeViewApp.Radio;
using SDRSharp.ScopeView;
using Xunit;

public class WindowTests
{
    /// <summary>
    /// The empty Init call makes TestEnv's static constructor run before any window is built.
    /// </summary>
    public WindowTests() { TestEnv.Init(); }

    [Fact]
    public void MainFormOpensWithTheProbeStatus()
    {
        using (var main = new MainForm())
        {
            main.Show();
            Application.DoEvents();
            Assert.StartsWith(NativeProbe.Status, TestEnv.Field<Label>(main, "_status").Text);
        }
    }

    [Fact]
    public void SettingsOkRelabelsTheMainWindowAndSavesTheLanguage()
    {
        try
        {
            using (var main = new MainForm())
            using (var settings = new SettingsForm())
            {
                main.Show();
                settings.Show();
                // Before the change the button carries the Chinese label.
                Assert.Equal("开始", TestEnv.Field<Button>(main, "_startButton").Text);
                TestEnv.Field<ComboBox>(settings, "_languageBox").SelectedIndex = 1;
                TestEnv.Field<Button>(settings, "_ok").PerformClick();

                Assert.Equal("Start", TestEnv.Field<Button>(main, "_startButton").Text);
                // OK relabels the already open main window and writes the language as a key=value
                // line.
                Assert.Contains("language=en", File.ReadAllLines(AppSettings.FilePath));
            }
        }
        finally { I18n.Language = "zh"; }
    }

    [Fact]
    public void SettingsKeepGainAgcAndLanguageAndAMissingFileGivesTheDefaults()
    {
        try
        {
            AppSettings.GainTenths = 297;
            AppSettings.Agc = true;
            I18n.Language = "en";
            AppSettings.Save();
            I18n.Language = "zh";
            AppSettings.Load();
            Assert.Equal(297, AppSettings.GainTenths);
            Assert.True(AppSettings.Agc);
            Assert.Equal("en", I18n.Language);

            // With no file, Load falls back to 157 tenths of gain, AGC off and Chinese.
            File.Delete(AppSettings.FilePath);
            AppSettings.Load();
            Assert.Equal(157, AppSettings.GainTenths);
            Assert.False(AppSettings.Agc);
            Assert.Equal("zh", I18n.Language);
        }
        finally { I18n.Language = "zh"; }
    }

    [Fact]
    public void CalibrateWindowFindsThePeakAndAlignSetsThePpm()
    {
        using (var main = new MainForm())
        {
            main.Show();
            TestEnv.Field<Button>(main, "_freqButton").PerformClick();
            var win = TestEnv.Field<FrequencyMonitorForm>(main, "_freqWin");
            Assert.Equal(50, win.Zoom);

            var db = Enumerable.Repeat(-100f, SpectrumAnalyzer.Size).ToArray();
            // One loud bin 1055 below the centre; expecting -5275 Hz at 20480 Hz means 5 Hz per
            // bin.
            db[SpectrumAnalyzer.Size / 2 - 1055] = -10f;
            win.UpdateSpectrum(db, 20480, 439755000, 0);
            Assert.Equal(-5275.0, win.PeakOffsetHz);

            TestEnv.Field<Button>(win, "_alignButton").PerformClick();
            // A negative offset gives a positive ppm: 5275 / 439755000 × 1e6 ≈ 11.995, rounded to
            // 12.
            int expected = (int)Math.Round(5275.0 / 439755000 * 1e6);
            Assert.Equal(expected, (int)TestEnv.Field<NumericUpDown>(main, "_ppmBox").Value);
            Assert.Equal(expected, win.Ppm);
        }
    }

    [Fact]
    public unsafe void ScopePanelShowsAToneAtItsFrequency()
    {
        using (var panel = new ScopeViewPanel())
        {
            panel.SampleRate = 32000;
            var audio = new float[2 * 2048];
            // Both interleaved channels carry the same 1 kHz sine at 32 kHz, 2048 frames.
            for (int n = 0; n < 2048; n++)
                audio[2 * n] = audio[2 * n + 1] = 1.5e-5f * (float)Math.Sin(2 * Math.PI * 1000 * n / 32000.0);
            fixed (float* p = audio) panel.Render(p, audio.Length);
            panel.UpdateView();

            float[] db = panel.SpectrumDb;
            int peak = Array.IndexOf(db, db.Max());
            // The bins span 0 to half the sample rate in Length − 1 steps, so the loudest index
            // maps back to the tone's frequency.
            Assert.Equal(1000.0, peak * panel.SampleRate / (2 * (db.Length - 1)));
        }
    }
}
