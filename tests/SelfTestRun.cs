// The sound runs in real time on two cores: the tests take turns.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MicFlow.Tests;

using System.Diagnostics;

public class SelfTestRun
{
    /// <summary>The program's own end-to-end check, run as a user runs it, with a stand-in speaker.</summary>
    [Fact]
    public void SelfTestReportsAllPass()
    {
        string dir = Path.Combine(Path.GetTempPath(), "micflow-selftest-" + Guid.NewGuid().ToString("N"));
        string sound = Path.Combine(dir, "sound");
        Directory.CreateDirectory(Path.Combine(sound, "out"));
        File.WriteAllBytes(Path.Combine(sound, "out", "Speakers.wav"), new byte[0]);
        var start = new ProcessStartInfo("mono", "MicFlow.exe --test \"" + Path.Combine(dir, "report") + "\"")
        {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            UseShellExecute = false,
        };
        start.EnvironmentVariables["MICFLOW_SOUND_DIR"] = sound;
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(dir, "data");
        using var p = Process.Start(start);
        if (!p.WaitForExit(300_000)) p.Kill();
        string file = Path.Combine(dir, "report", "selftest-report.txt");
        string report = File.Exists(file) ? File.ReadAllText(file) : "no report";
        Assert.True(report.TrimEnd().EndsWith("ALL PASS"), report);
    }
}
