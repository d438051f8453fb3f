/*
 * Runs the radio engine end to end with the scope panel as its audio sink and reads results from
 * the engine's spectrum analyser. Each test starts a source and polls until the analyser's
 * strongest bin sits at the carrier offset computed from the dial and the PPM. It then checks
 * retuning, gain, AGC, the demodulated tone, restart after stop or start failures. Dispose stops
 * the engine and frees the panel after each test.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ScopeViewApp;
using ScopeViewApp.Radio;
using SDRSharp.ScopeView;
using Xunit;

/// <summary>The sources against the driver stand-ins, joined as MainForm joins them.</summary>
public class RadioTests : IDisposable
{
    const double TxHz = 439755000, XtalPpm = 12;

    readonly ScopeViewPanel _panel = new ScopeViewPanel();
    readonly RadioEngine _engine;
    readonly float[] _db = new float[SpectrumAnalyzer.Size];

    public RadioTests()
    {
        TestEnv.Init();
        _engine = new RadioEngine(_panel);
        _engine.Spectrum.Enabled = true;
    }

    public void Dispose()
    {
        _engine.Dispose();
        _panel.Dispose();
    }

    static IRadioSource Create(string kind)
    {
        return kind == "rtl" ? new RtlSdrSource() : kind == "sdrplay" ? (IRadioSource)new SdrPlaySource() : new MirSdrSource();
    }

    static double RateOf(string kind) { return kind == "rtl" ? 1024000 : 2000000; }

    /// <summary>Where the carrier lands, for a dial and a PPM correction.</summary>
    static double Offset(double dialHz, int ppm) { return TxHz - dialHz * (1 + XtalPpm * 1e-6) / (1 + ppm * 1e-6); }

    void Start(IRadioSource source, double rate, long dialHz)
    {
        _engine.Spectrum.IqRate = rate;
        _engine.Start(source, 0, rate, dialHz);
    }

    double PeakOffset() { return SpectrumAnalyzer.BinOffsetHz(SpectrumAnalyzer.PeakBin(_db), _engine.Spectrum.ViewSampleRate); }

    /// <summary>Polls the analyser's table until it meets the condition, for at most 15 s.</summary>
    bool Until(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < 15)
        {
            // The condition is tested only after CopyDb has filled _db with a finished block, so
            // it never judges a stale or empty table. A miss waits 100 ms, and the loop gives up
            // after 15 s.
            if (_engine.Spectrum.CopyDb(_db) && condition()) return true;
            Thread.Sleep(100);
        }
        return false;
    }

    bool PeakNear(double offsetHz) { return Until(() => Math.Abs(PeakOffset() - offsetHz) < 15); }

    /// <summary>The strongest level once the analyser's smoothing has taken up a change (ten blocks).</summary>
    float SettledMax()
    {
        // Ten blocks take 10 * Size * Decimation IQ samples, so the wait in milliseconds is that
        // count divided by IqRate, times 1000.
        Thread.Sleep((int)(10 * 1000.0 * SpectrumAnalyzer.Size * _engine.Spectrum.Decimation / _engine.Spectrum.IqRate));
        _engine.Spectrum.CopyDb(_db);
        return _db.Max();
    }

    [Fact]
    public void ProbeLoadsAllThreeDrivers()
    {
        Assert.True(NativeProbe.RtlReady && NativeProbe.SdrPlayReady && NativeProbe.MirSdrReady);
        Assert.Contains("RTL-SDR: ", NativeProbe.Status);
        Assert.Contains("sdrplay_api: ", NativeProbe.Status);
        Assert.Contains("mir_sdr_api: ", NativeProbe.Status);
    }

    [Fact]
    public void EachKindListsItsDevices()
    {
        Assert.Equal(new[] { "RTL-SDR #0  RTL2838UHIDIR  00000001" }, RtlSdrSource.ListDevices().Select(d => d.Name));
        var sdrplay = SdrPlaySource.ListDevices().Single();
        Assert.Equal(RadioKind.SdrPlay, sdrplay.Kind);
        Assert.Equal("SDRplay RSP1A  1804000001  [sdrplay_api]", sdrplay.Name);
        var mir = MirSdrSource.ListDevices().Single();
        Assert.Equal(RadioKind.SdrPlayMir, mir.Kind);
        Assert.Equal("SDRplay RSP  [mir_sdr_api / 17xx]  v1.97", mir.Name);
    }

    [Theory]
    [InlineData("rtl")]
    [InlineData("sdrplay")]
    [InlineData("mir")]
    public void StreamsTheCarrierAndItsToneAndStartsAgainAfterStop(string kind)
    {
        Start(Create(kind), RateOf(kind), (long)TxHz);
        // With no correction, Offset(TxHz, 0) = TxHz * -12e-6, about -5277 Hz, so the carrier
        // first shows just over 5 kHz below the centre.
        Assert.True(PeakNear(Offset(TxHz, 0)), "peak at " + PeakOffset());
        float[] audio = _panel.SpectrumDb;
        Assert.True(Until(() =>
        {
            // Calls UpdateView directly because the panel's WinForms timer raises Tick only
            // through a message loop on its thread.
            _panel.UpdateView();
            // With the panel's 32000 Hz default and 257 bins, binHz is 62.5. The 1000 Hz tone must
            // therefore peak at bin 16, with half a bin of slack.
            double binHz = _panel.SampleRate / (2 * (audio.Length - 1));
            return Math.Abs(Array.IndexOf(audio, audio.Max()) * binHz - 1000) <= binHz / 2;
        }));

        _engine.Stop();
        Assert.False(_engine.IsRunning);
        Start(Create(kind), RateOf(kind), (long)TxHz);
        Assert.True(_engine.IsRunning);
    }

    [Theory]
    [InlineData("rtl")]
    [InlineData("sdrplay")]
    [InlineData("mir")]
    public void APpmOfTwelveCentresTheCarrier(string kind)
    {
        Start(Create(kind), RateOf(kind), (long)TxHz);
        Assert.True(PeakNear(Offset(TxHz, 0)));
        // Another instance of the kind, disposed, leaves this stream running.
        Create(kind).Dispose();
        _engine.Source.FrequencyCorrectionPpm = 12;
        // A PPM of 12 cancels the crystal error, so Offset(TxHz, 12) is 0. The raw maximum must
        // land on the centre bin, and PeakBin, which passes over the centre guard, must no longer
        // find the old peak near -5277 Hz.
        Assert.True(Until(() => Array.IndexOf(_db, _db.Max()) == SpectrumAnalyzer.Size / 2 && Math.Abs(PeakOffset() - Offset(TxHz, 0)) > 1000));
    }

    [Fact]
    public void RetuneMovesThePeakAndGainRaisesIt()
    {
        Start(new RtlSdrSource(), 1024000, (long)TxHz);
        Assert.True(PeakNear(Offset(TxHz, 0)));
        _engine.Source.CenterFrequencyHz = 439753000;
        Assert.True(PeakNear(Offset(439753000, 0)));

        float before = SettledMax();
        // 297 tenths is 29.7 dB, and the trace must climb more than 10 dB above the settled level.
        _engine.Source.GainTenthsDb = 297;
        Assert.True(Until(() => _db.Max() > before + 10));
    }

    [Fact]
    public void MirSdrRestartsAcrossABandEdgeAndItsAgcLowersAStrongLevel()
    {
        Start(new MirSdrSource(), 2000000, 419999000);
        _engine.Source.GainTenthsDb = 400;
        _engine.Source.CenterFrequencyHz = (long)TxHz;
        Assert.True(PeakNear(Offset(TxHz, 0)), "peak at " + PeakOffset());

        float strong = SettledMax();
        _engine.Source.Agc = true;
        Assert.True(Until(() => _db.Max() < strong - 20));
    }

    [Fact]
    public void StartOnAMissingDeviceThrowsTheSourcesMessage()
    {
        // Passes 3 as the second argument where Start passes 0. It expects each source's own
        // Chinese message and an engine that is still stopped afterwards.
        var rtl = Assert.Throws<InvalidOperationException>(() => _engine.Start(new RtlSdrSource(), 3, 1024000, (long)TxHz));
        Assert.StartsWith("无法打开 RTL-SDR", rtl.Message);
        var sdrplay = Assert.Throws<InvalidOperationException>(() => _engine.Start(new SdrPlaySource(), 3, 2000000, (long)TxHz));
        Assert.Equal("没有可用的 SDRplay 设备。", sdrplay.Message);
        Assert.False(_engine.IsRunning);
    }
}
