/*
 * Drives the shared Engine with a synthetic 300 Hz voice pushed at real-time pace. It checks that
 * a live take holds that voice, that a settings change reaches the output, and that a missing
 * device fails fast. It also checks that MonoResampler carries on correctly after an output buffer
 * too small for its input.
 */
namespace MicFlow.Tests;

using System.Diagnostics;
using System.Text.Json.Nodes;

// Engine.Shared is one for all: its tests take turns.
[Collection("Engine")]
public class EngineTests
{
    static readonly Engine E = Engine.Shared;

    // A 300 Hz tone at 0.3, pushed in real time as the self-test's mic.
    static void Feed(double sec)
    {
        var b = new float[480];
        var sw = Stopwatch.StartNew();
        for (long sent = 0; sw.Elapsed.TotalSeconds < sec; Thread.Sleep(4))
            for (; sent < sw.Elapsed.TotalSeconds * 48000; sent += 480)
            {
                // Phase runs on sent + i across blocks, so the 480-sample blocks (10 ms each) join
                // into one unbroken tone. After each 4 ms sleep, the inner loop catches up to the
                // stopwatch.
                for (int i = 0; i < 480; i++) b[i] = 0.3f * (float)Math.Sin(2 * Math.PI * 300 * (sent + i) / 48000);
                E.PushVoice(b, 480, 48000, true);
            }
    }

    static List<string> GoLive(bool clock = true)
    {
        var events = new List<string>();
        // The lock guards the list, since events may arrive on other threads while the test reads
        // it.
        E.OnEvent = (t, _) => { lock (events) events.Add(t); };
        E.Settings(new JsonObject { ["guard"] = false, ["echoCut"] = false });
        E.ClockOnly = clock;
        E.TestSource = true;
        E.OutPeak = 0;
        E.Start();
        return events;
    }

    [Fact]
    public void LiveVoiceLandsInATake()
    {
        var events = GoLive();
        Assert.True(E.Live);
        E.Record(true);
        string wav = E.RecordingFile;
        Feed(1.0);
        E.Record(true);
        Feed(0.5);
        E.Stop();
        Assert.Contains("recBusy", events);
        for (int i = 0; i < 100 && !events.Contains("recSaved"); i++) Thread.Sleep(100);
        Assert.False(E.Live || E.Recording);
        string take = new[] { wav, Path.ChangeExtension(wav, ".m4a") }.First(File.Exists);
        var (sec, rms, hz) = SelfTest.Analyse(take);
        File.Delete(take);
        // 1.5 s was fed in all, and the range allows for start and stop timing. A sine peaking at
        // 0.3 has an RMS of about 0.212, inside 0.15 to 0.25.
        Assert.InRange(sec, 1.2, 2.0);
        Assert.InRange(rms, 0.15, 0.25);
        Assert.InRange(hz, 290, 310);
    }

    // A block that outgrows the resampler's output leaves its place right for the next block.
    [Fact]
    public void ResamplerGoesOnAfterAFullOutput()
    {
        var rs = new MonoResampler();
        var block = Enumerable.Repeat(0.5f, 100).ToArray();
        var outp = new float[200];
        Assert.Equal(10, rs.Run(block, 100, 1.0, outp.AsSpan(0, 10)));
        Assert.Equal(100, rs.Run(block, 100, 1.0, outp));
        // At ratio 1.0 a constant 0.5 must come out unchanged. So 100 equal values after a
        // cut-short first call show that the first call's stopping point left no gap or jump.
        Assert.All(outp.Take(100), v => Assert.Equal(0.5f, v));
    }

    [Fact]
    public void SettingChangeIsHeardLive()
    {
        GoLive();
        Feed(0.5);
        float loud = E.OutPeak;
        E.Settings(new JsonObject { ["guard"] = false, ["echoCut"] = false, ["vol"] = 0.0 });
        Feed(0.3);
        // The peak is cleared only after 0.3 s at volume 0, so the measurement leaves out the
        // change-over.
        E.OutPeak = 0;
        Feed(0.3);
        float quiet = E.OutPeak;
        E.Stop();
        Assert.InRange(loud, 0.25, 0.35);
        Assert.True(quiet < 0.01f, quiet.ToString());
    }

    [Fact]
    public void NoDeviceIsAnErrorAtOnce()
    {
        string was = Environment.GetEnvironmentVariable("MICFLOW_SOUND_DIR");
        // An empty folder under the temp path leaves the sound stub with no devices at all.
        Environment.SetEnvironmentVariable("MICFLOW_SOUND_DIR", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "micflow-none")).FullName);
        var sw = Stopwatch.StartNew();
        var events = GoLive(clock: false);
        Assert.True(sw.Elapsed.TotalSeconds < 5);
        Assert.False(E.Live);
        Assert.Equal("speaker", E.LastError);
        Assert.Contains("error", events);
        E.Stop();
        Environment.SetEnvironmentVariable("MICFLOW_SOUND_DIR", was);
    }
}
