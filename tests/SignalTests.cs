using System;
using System.Linq;
using ScopeViewApp.Radio;
using Xunit;

/// <summary>IqDemodulator and SpectrumAnalyzer on IQ made here, through the calls RadioEngine makes.</summary>
public unsafe class SignalTests
{
    const double Rate = 1024000;

    /// <summary>n samples of a complex tone at offsetHz whose phase and amplitude the two functions add.</summary>
    static void Tone(int n, double offsetHz, Func<double, double> phaseMod, Func<double, double> amplitude, out short[] i, out short[] q)
    {
        i = new short[n];
        q = new short[n];
        for (int k = 0; k < n; k++)
        {
            // Full scale is 16000. phaseMod adds to the carrier phase and amplitude scales the
            // envelope, so NoMod with Full gives a plain tone.
            double t = k / Rate, ph = 2 * Math.PI * offsetHz * t + phaseMod(t), a = amplitude(t) * 16000;
            i[k] = (short)Math.Round(a * Math.Cos(ph));
            q[k] = (short)Math.Round(a * Math.Sin(ph));
        }
    }

    static float[] DemodI16(DemodMode mode, bool filter, short[] i, short[] q)
    {
        var d = new IqDemodulator { Mode = mode, FilterAudio = filter };
        d.Configure(Rate);
        var dst = new float[i.Length * 2];
        int n;
        fixed (short* pi = i) fixed (short* pq = q) fixed (float* p = dst)
            n = d.ProcessI16(pi, pq, i.Length, p, dst.Length);
        return dst.Take(n).ToArray();
    }

    static float[] DemodU8(DemodMode mode, short[] i, short[] q)
    {
        var bytes = new byte[i.Length * 2];
        for (int k = 0; k < i.Length; k++)
        {
            // Shifts each signed value into an unsigned byte: 16000 becomes 190, 0 becomes 127 and
            // -16000 becomes 65.
            bytes[2 * k] = (byte)Math.Round(127.4 + i[k] / 256.0);
            bytes[2 * k + 1] = (byte)Math.Round(127.4 + q[k] / 256.0);
        }
        var d = new IqDemodulator { Mode = mode };
        d.Configure(Rate);
        var dst = new float[bytes.Length];
        int n;
        fixed (byte* b = bytes) fixed (float* p = dst)
            n = d.ProcessU8(b, bytes.Length, p, dst.Length);
        return dst.Take(n).ToArray();
    }

    /// <summary>Power of the left channel at f, past the first quarter (filters settling).</summary>
    static double Power(float[] stereo, double f)
    {
        double re = 0, im = 0;
        int n = stereo.Length / 2;
        // Correlates the even-indexed floats with a cosine and a sine at f, taking the audio rate
        // as 32000 Hz.
        for (int k = n / 4; k < n; k++)
        {
            double a = 2 * Math.PI * f * k / 32000.0;
            re += stereo[2 * k] * Math.Cos(a);
            im += stereo[2 * k] * Math.Sin(a);
        }
        return re * re + im * im;
    }

    /// <summary>The audio frequency, in 250 Hz steps, that holds the most power.</summary>
    static double ToneHz(float[] stereo)
    {
        return Enumerable.Range(1, 40).Select(k => k * 250.0).OrderByDescending(f => Power(stereo, f)).First();
    }

    static double Rms(float[] stereo)
    {
        return Math.Sqrt(stereo.Skip(stereo.Length / 2).Select(x => (double)x * x).Average());
    }

    static readonly Func<double, double> NoMod = t => 0, Full = t => 1;

    [Fact]
    public void ConfigureRoundsTheDecimationAndFloorsTheRate()
    {
        var d = new IqDemodulator();
        d.Configure(1024000);
        // 1024000 / 32000 is an exact decimation of 32. 2000000 / 32000 = 62.5 is expected to
        // become 62, giving about 32258 Hz. A 1000 Hz input is expected to give the 8000 Hz floor.
        Assert.Equal(32000, d.AudioRate);
        d.Configure(2000000);
        Assert.Equal(2000000 / 62.0, d.AudioRate);
        d.Configure(1000);
        Assert.Equal(8000, d.AudioRate);
    }

    [Fact]
    public void NfmAndAmRecoverTheirTone()
    {
        short[] i, q;
        // A phase swing of 2 rad at 1000 Hz is a 2000 Hz peak deviation around a 3000 Hz offset.
        // Both the 16-bit and the 8-bit paths must put the tone at 1000 Hz.
        Tone(204800, 3000, t => 2.0 * Math.Sin(2 * Math.PI * 1000 * t), Full, out i, out q);
        Assert.Equal(1000, ToneHz(DemodI16(DemodMode.Nfm, false, i, q)));
        Assert.Equal(1000, ToneHz(DemodU8(DemodMode.Nfm, i, q)));

        Tone(204800, 0, NoMod, t => 0.6 + 0.4 * Math.Sin(2 * Math.PI * 1500 * t), out i, out q);
        Assert.Equal(1500, ToneHz(DemodI16(DemodMode.Am, false, i, q)));
    }

    [Fact]
    public void SidebandsShiftByOneAndAHalfKilohertz()
    {
        short[] i, q;
        Tone(204800, 500, NoMod, Full, out i, out q);
        // A +500 Hz tone comes out at 2000 Hz in USB and at 1000 Hz in LSB, which is 1500 Hz plus
        // or minus the offset.
        Assert.Equal(2000, ToneHz(DemodI16(DemodMode.Usb, false, i, q)));
        Assert.Equal(1000, ToneHz(DemodI16(DemodMode.Lsb, false, i, q)));

        // Twenty seconds on, the shifted carrier is as loud as in the first second.
        var d = new IqDemodulator { Mode = DemodMode.Usb };
        d.Configure(Rate);
        // One second of constant I = 16000 and Q = 0 is fed twenty times to the same demodulator,
        // so its state carries across the calls.
        short[] carrier = Enumerable.Repeat((short)16000, (int)Rate).ToArray(), zero = new short[(int)Rate];
        var dst = new float[2 * (int)Rate];
        double first = 0, last = 0;
        fixed (short* pi = carrier) fixed (short* pq = zero) fixed (float* p = dst)
            for (int second = 0; second < 20; second++)
            {
                last = Rms(dst.Take(d.ProcessI16(pi, pq, carrier.Length, p, dst.Length)).ToArray());
                if (second == 0) first = last;
            }
        Assert.InRange(last / first, 0.95, 1.05);
    }

    [Fact]
    public void IqModePassesIAndQToLeftAndRight()
    {
        var i = Enumerable.Repeat((short)16384, 640).ToArray();
        var q = Enumerable.Repeat((short)-8192, 640).ToArray();
        float[] audio = DemodI16(DemodMode.Iq, false, i, q);
        // 640 IQ pairs at 1024000 Hz decimate by 32 to 20 stereo frames, or 40 floats. Left over
        // right is 16384 / -8192 = -2.
        Assert.Equal(40, audio.Length);
        Assert.True(audio[0] > 0);
        Assert.Equal(-2.0, audio[0] / audio[1], 3);
    }

    [Fact]
    public void FilterAudioLowersAToneAboveFourKilohertz()
    {
        short[] i, q;
        Tone(204800, 0, NoMod, t => 0.6 + 0.4 * Math.Sin(2 * Math.PI * 10000 * t), out i, out q);
        Assert.True(Rms(DemodI16(DemodMode.Am, true, i, q)) < 0.6 * Rms(DemodI16(DemodMode.Am, false, i, q)));
    }

    [Fact]
    public void OutputStaysWithinDstMaxAndEven()
    {
        var bytes = new byte[4096];
        var i = new short[2048];
        var dst = new float[7];
        var d = new IqDemodulator();
        d.Configure(32000);
        fixed (byte* b = bytes) fixed (short* pi = i) fixed (float* p = dst)
        {
            // dst holds 7 floats, so each path writes 6, the most whole stereo frames that fit.
            Assert.Equal(6, d.ProcessU8(b, bytes.Length, p, dst.Length));
            Assert.Equal(6, d.ProcessI16(pi, pi, i.Length, p, dst.Length));
        }
    }

    static double AnalysedOffset(int zoom, double offsetHz)
    {
        var a = new SpectrumAnalyzer { Enabled = true, IqRate = Rate, Zoom = zoom };
        short[] i, q;
        // Exactly Size * zoom samples are fed, in chunks of at most 65536. Zoom 1 is checked
        // within 250 Hz and zoom 50 within 5 Hz.
        Tone(SpectrumAnalyzer.Size * zoom, offsetHz, NoMod, Full, out i, out q);
        var db = new float[SpectrumAnalyzer.Size];
        fixed (short* pi = i) fixed (short* pq = q)
            for (int k = 0; k < i.Length; k += 65536)
                a.AddI16(pi + k, pq + k, Math.Min(65536, i.Length - k));
        Assert.True(a.CopyDb(db));
        return SpectrumAnalyzer.BinOffsetHz(SpectrumAnalyzer.PeakBin(db), a.ViewSampleRate);
    }

    [Fact]
    public void AnalyserPutsAToneAtItsOffsetAtZoomOneAndFifty()
    {
        Assert.Equal(100000, AnalysedOffset(1, 100000), 250.0);
        Assert.Equal(-3000, AnalysedOffset(50, -3000), 5.0);
    }

    [Fact]
    public void DecimationIsCappedAtEightKilohertz()
    {
        var a = new SpectrumAnalyzer { IqRate = Rate, Zoom = 300 };
        // 1024000 / 300 would fall below 8000 Hz, so the expected factor is 128, which gives
        // exactly 8000 Hz.
        Assert.Equal(128, a.Decimation);
    }

    [Fact]
    public void CopyDbWaitsForAFullBlockAndIsFalseWhileDisabled()
    {
        var a = new SpectrumAnalyzer { IqRate = Rate, Zoom = 1 };
        var bytes = new byte[2 * SpectrumAnalyzer.Size];
        var db = new float[SpectrumAnalyzer.Size];
        fixed (byte* b = bytes)
        {
            // While disabled, the analyser gets a full block yet CopyDb reports false. Once
            // enabled, one IQ pair short of a block still reports false, and the last pair makes
            // it true.
            a.AddU8(b, bytes.Length);
            Assert.False(a.CopyDb(db));
            a.Enabled = true;
            a.AddU8(b, bytes.Length - 2);
            Assert.False(a.CopyDb(db));
            a.AddU8(b, 2);
            Assert.True(a.CopyDb(db));
        }
    }

    [Fact]
    public void PeakBinPassesOverTheCentreAndEdgeGuards()
    {
        var db = Enumerable.Repeat(-100f, SpectrumAnalyzer.Size).ToArray();
        db[SpectrumAnalyzer.Size / 2 + 2] = 0f;
        db[1] = 0f;
        db[SpectrumAnalyzer.Size - 2] = 0f;
        db[700] = -50f;
        // Bins near the centre and one in from each edge hold 0 dB but are expected to be skipped,
        // so bin 700 at -50 dB wins.
        Assert.Equal(700, SpectrumAnalyzer.PeakBin(db));
    }
}
