// Stand-in for Windows' Media Foundation (as NAudio.Wasapi wraps it), written from the program's
// calls: decoding and AAC encoding are handed on to ffmpeg, run as a process.
namespace NAudio.MediaFoundation;

using System.Diagnostics;
using NAudio.Wave;

public static class MediaFoundationApi
{
    // Throws where ffmpeg is missing.
    public static void Startup() => Ffmpeg.Run("-version");
}

public static class AudioSubtypes
{
    public static readonly Guid MFAudioFormat_AAC = new("00001610-0000-0010-8000-00aa00389b71");
}

static class Ffmpeg
{
    // Runs ffmpeg, fed the provider's bytes when given: its output, or an exception with its errors.
    internal static string Run(string args, IWaveProvider feed = null)
    {
        using var p = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg", "-hide_banner -nostdin -loglevel error " + args)
        {
            UseShellExecute = false, RedirectStandardInput = feed != null, RedirectStandardOutput = true, RedirectStandardError = true
        });
        var o = p.StandardOutput.ReadToEndAsync();
        var e = p.StandardError.ReadToEndAsync();
        if (feed != null)
        {
            var s = p.StandardInput.BaseStream;
            var b = new byte[feed.WaveFormat.AverageBytesPerSecond];
            int n;
            while ((n = feed.Read(b, 0, b.Length)) > 0) s.Write(b, 0, n);
            s.Close();
        }
        p.WaitForExit();
        if (p.ExitCode != 0) throw new IOException("ffmpeg: " + e.Result.Trim());
        return o.Result;
    }
}
