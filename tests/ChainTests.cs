/*
 * Most tests build a Chain at 48 kHz from a JSON settings string through Cfg.From, and the gate
 * test runs Gate alone. Each feeds a generated tone or noise through one sample at a time for a
 * second or more. The output is measured only after it has settled, either as a Goertzel amplitude
 * over the last half second or as an RMS over the second half. Every chain test except the howl
 * test sets guard to false, so the guard cannot notch its tone.
 */
namespace MicFlow.Tests;

using System;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

public class ChainTests
{
    const double Fs = 48000;

    static Chain Make(string json)
    {
        var c = new Chain(Fs);
        c.Configure(Cfg.From((JsonObject)JsonNode.Parse(json)));
        return c;
    }

    static float[] Run(Func<float, float> p, Func<int, double> src, double sec = 1)
    {
        var y = new float[(int)(Fs * sec)];
        for (int i = 0; i < y.Length; i++) y[i] = p((float)src(i));
        return y;
    }

    static Func<int, double> Tone(double hz, double a) => i => a * Math.Sin(2 * Math.PI * hz * i / Fs);

    /// <summary>Amplitude of hz over the last half second (Goertzel), after settling.</summary>
    static double Amp(float[] y, double hz)
    {
        // 24000 samples is half a second at 48 kHz. Scaling the Goertzel magnitude by 2/n gives
        // the sine's amplitude, so a 0.3 tone at hz reads about 0.3.
        int n = 24000;
        double k = 2 * Math.Cos(2 * Math.PI * hz / Fs), s1 = 0, s2 = 0;
        for (int i = y.Length - n; i < y.Length; i++) { double s = y[i] + k * s1 - s2; s2 = s1; s1 = s; }
        return 2 * Math.Sqrt(s1 * s1 + s2 * s2 - k * s1 * s2) / n;
    }

    static double Rms(float[] y) => Math.Sqrt(y.Skip(y.Length / 2).Average(v => (double)v * v));

    static double Db(double r) => 20 * Math.Log10(r);

    // The job: a voice effect as the page sets it moves a tone's pitch by its ratio.
    [Theory]
    [InlineData("deep", 0.74)]
    [InlineData("high", 1.42)]
    public void VoiceEffectMovesPitch(string fx, double ratio)
    {
        var y = Run(Make($$"""{"fx":"{{fx}}","fxAmount":100,"guard":false}""").Process, Tone(300, 0.3));
        // Scans whole hertz from 100 to 699 for the loudest. For deep, 300 × 0.74 = 222 Hz must
        // land within 2%, about 217.6 to 226.4.
        int top = Enumerable.Range(100, 600).OrderBy(f => -Amp(y, f)).First();
        Assert.InRange(top, 300 * ratio * 0.98, 300 * ratio * 1.02);
    }

    [Theory]
    [InlineData(40, 0, 0.25)]
    [InlineData(1000, 0.9, 1.1)]
    public void LowCutRemovesRumbleKeepsVoice(double hz, double lo, double hi)
        => Assert.InRange(Amp(Run(Make("""{"clean":true,"guard":false}""").Process, Tone(hz, 0.3)), hz) / 0.3, lo, hi);

    // Each band moves by its dB and leaves a far band alone.
    [Theory]
    [InlineData("bass", 9, 40, 3000)]
    [InlineData("mid", -9, 1200, 40)]
    [InlineData("treble", 9, 16000, 500)]
    public void EqMovesItsBand(string band, double db, double inHz, double outHz)
    {
        var c = Make($$"""{"{{band}}":{{db}},"guard":false}""");
        Assert.InRange(Db(Amp(Run(c.Process, Tone(inHz, 0.1)), inHz) / 0.1), db - 1, db + 1);
        Assert.InRange(Db(Amp(Run(c.Process, Tone(outHz, 0.1)), outHz) / 0.1), -1, 1);
    }

    [Theory]
    [InlineData(false, 0, 0.2)]
    [InlineData(true, 0.95, 1.05)]
    public void GateQuietsHissPassesVoice(bool voice, double lo, double hi)
    {
        var r = new Random(1);
        // Both runs draw noise from one seeded generator, so the gated and ungated runs get
        // different samples at the same level, and the ratio compares levels.
        var src = voice ? Tone(300, 0.1) : _ => (r.NextDouble() - 0.5) * 0.01;
        Assert.InRange(Rms(Run(new Gate(Fs).Process, src)) / Rms(Run(x => x, src)), lo, hi);
    }

    [Fact]
    public void HearingEvensLoudAndSoft()
    {
        double Gain(double a) => Amp(Run(Make("""{"hearing":true,"guard":false}""").Process, Tone(1000, a)), 1000) / a;
        // 20 dB apart at the input, under 12 dB apart after, and the soft part comes up.
        Assert.True(Db(Gain(0.05) / Gain(0.5)) > 8);
        Assert.True(Gain(0.05) > 1);
    }

    [Fact]
    public void GuardNotchesHeldHowl()
    {
        var c = Make("{}");
        // Three seconds of a steady 0.5 tone. Afterwards the guard must report a frequency within
        // 10 Hz of 1000, and the tone must be down below 0.05, more than 20 dB under its input.
        var y = Run(c.Process, Tone(1000, 0.5), 3);
        Assert.InRange(c.GuardFx.Caught, 990, 1010);
        Assert.True(Amp(y, 1000) < 0.05);
    }
}
