/*
 * Tests the shared Music player on its own and as mixed by the shared Engine. WAV files written to
 * the temp folder are loaded, played, sought and mixed into float buffers, and live takes are
 * measured for 440 Hz with a Goertzel over their middle half. Load waits on OnChange, so the tests
 * that use it rely on OnChange firing when loading ends.
 */
namespace MicFlow.Tests;

using System.Text.Json.Nodes;
using NAudio.Wave;

[Collection("Engine")]
public class MusicTests
{
    static readonly Music M = Music.Shared;

    static string Wav(string name, int rate, int ch, double sec, Func<double, float> f)
    {
        string p = Path.Combine(Path.GetTempPath(), "micflow-music-" + name);
        using var w = new WaveFileWriter(p, WaveFormat.CreateIeeeFloatWaveFormat(rate, ch));
        for (int i = 0; i < rate * sec; i++)
            for (int c = 0; c < ch; c++) w.WriteSample(f(i / (double)rate));
        return p;
    }

    static string Tone => Wav("tone.wav", 44100, 2, 6, t => (float)(0.5 * Math.Sin(2 * Math.PI * 440 * t)));

    static void Load(string file)
    {
        var done = new ManualResetEventSlim();
        M.OnChange = done.Set;
        M.Open(file, "t");
        Assert.True(done.Wait(5000));
    }

    /// <summary>Amplitude of 440 Hz in the middle of a take's first channel (Goertzel).</summary>
    static double Amp(string file)
    {
        using var r = Music.Read(file);
        var s = r.ToSampleProvider();
        int ch = s.WaveFormat.Channels, fs = s.WaveFormat.SampleRate;
        // The buffer is sized one second beyond the stated length so the read loop always has
        // room, and each read takes at most fs samples.
        var all = new float[(int)(r.TotalTime.TotalSeconds * fs * ch) + fs * ch];
        int n = 0, got;
        while ((got = s.Read(all, n, Math.Min(fs, all.Length - n))) > 0) n += got;
        // n now counts frames. Only the first channel, all[i * ch], feeds the filter, over the
        // middle half from n/4 to 3n/4.
        n /= ch;
        double k = 2 * Math.Cos(2 * Math.PI * 440 / fs), s1 = 0, s2 = 0;
        int a = n / 4, b = n * 3 / 4;
        for (int i = a; i < b; i++) { double s0 = all[i * ch] + k * s1 - s2; s2 = s1; s1 = s0; }
        return 2 * Math.Sqrt(s1 * s1 + s2 * s2 - k * s1 * s2) / (b - a);
    }

    /// <summary>A take of what the engine plays, with a voice pushed all along when asked.</summary>
    static double Take(bool voice)
    {
        var e = Engine.Shared;
        string saved = null;
        e.OnEvent = (t, d) => { if (t == "recSaved") saved = d; };
        bool on = true;
        var feeder = new Thread(() =>
        {
            var buf = new float[480];
            for (int j = 0; on; j++)
            {
                for (int i = 0; i < 480; i++) buf[i] = voice ? (float)(0.3 * Math.Sin(2 * Math.PI * 300 * (j * 480 + i) / 48000)) : 0;
                e.PushVoice(buf, 480, 48000, true);
                Thread.Sleep(10);
            }
        });
        feeder.Start();
        // 300 ms of input runs before recording starts, then 1.5 s is taken. The saved name
        // arrives with recSaved, which is awaited for up to 10 s.
        Thread.Sleep(300);
        e.Record(true);
        Thread.Sleep(1500);
        e.Record(false);
        on = false; feeder.Join();
        for (int i = 0; i < 100 && saved == null; i++) Thread.Sleep(100);
        return Amp(Path.Combine(Paths.Recordings, saved));
    }

    static void Live(bool duck, Action run)
    {
        var e = Engine.Shared;
        e.Settings(new JsonObject { ["musicVol"] = 50.0, ["duck"] = duck, ["guard"] = false });
        e.TestSource = true; e.ClockOnly = true; e.Mute = true;
        // Played at once, as a link is: the song starts when its load ends.
        M.OnChange = null;
        M.Open(Tone, "tone");
        M.Play();
        e.Start();
        try { run(); } finally { e.Stop(); M.Forget(); }
    }

    /// <summary>
    /// The song peaks at 0.5 and musicVol is 50, and the range is set around 0.25.
    /// </summary>
    [Fact]
    public void SongIsMixedIntoTheTake() => Live(false, () => Assert.InRange(Take(false), 0.22, 0.28));

    [Fact]
    public void DuckLowersTheSongUnderAVoice() => Live(true, () =>
    {
        double alone = Take(false);
        Assert.True(Take(true) < 0.8 * alone);
    });

    [Fact]
    public void SeekMovesPositionAndWhatMixGives()
    {
        Load(Wav("ramp.wav", 8000, 1, 2, t => (float)t / 2));
        M.Play();
        M.Seek(1.5);
        Assert.Equal(1.5, M.Position);
        float[] l = new float[480], r = new float[480];
        M.Mix(l, r, 480, 48000);
        // Seek lands at 1.5 s, where the ramp t/2 is 0.75. Sample 240 at 48 kHz is 5 ms later,
        // giving 1.505 / 2 ≈ 0.7525. The mono file gives both sides the same value, and 480
        // samples advance the position by 10 ms to about 1.51.
        Assert.InRange(l[240], 0.745, 0.76);
        Assert.Equal(l[240], r[240]);
        Assert.InRange(M.Position, 1.5, 1.65);
        M.Forget();
    }

    [Fact]
    public void EndedAtTheEnd()
    {
        Load(Wav("short.wav", 48000, 2, 0.1, t => 0.5f));
        int changes = 0;
        M.OnChange = () => changes++;
        M.Play();
        float[] l = new float[9600], r = new float[9600];
        // The file is 4800 frames at 48 kHz, so l[4000] lies inside the song and l[9000] past its
        // end, where silence must follow. Reaching the end raises OnChange exactly once.
        M.Mix(l, r, 9600, 48000);
        Assert.True(M.Ended && !M.Playing);
        Assert.Equal(1, changes);
        Assert.Equal(0.5f, l[4000]);
        Assert.Equal(0f, l[9000]);
        M.Forget();
    }

    [Fact]
    public void UnreadableFileFails()
    {
        string bad = Path.Combine(Path.GetTempPath(), "micflow-music-bad.wav");
        File.WriteAllText(bad, "not a song");
        Load(bad);
        Assert.True(M.Failed && !M.Has);
        M.Play();
        // The buffers start at 1, so the test sees that mixing a failed song writes zeros over
        // them.
        float[] l = [1, 1], r = [1, 1];
        M.Mix(l, r, 2, 48000);
        Assert.Equal(0f, l[0] + r[1]);
        M.Forget();
    }
}
