// Stand-in for NAudio.Wasapi's Windows-only speaker output (see CoreAudio.cs) and Media Foundation
// reader and AAC encoder (handed on to ffmpeg, see MediaFoundation.cs).
namespace NAudio.Wave;

using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.MediaFoundation;

public class WasapiOut : IWavePlayer
{
    readonly MMDevice _dev;
    readonly int _latency;
    readonly SynchronizationContext _sc = SynchronizationContext.Current;
    static readonly HashSet<string> Busy = new();
    ISampleProvider _src;
    Thread _th;
    volatile PlaybackState _state;

    /// <summary>
    /// shareMode and useEventSync are ignored, so an exclusive request is converted to the mix
    /// format like any other stream, where NAudio opens the device in the mode asked.
    /// </summary>
    public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency)
        => (_dev, _latency) = (device, latency);

    public WaveFormat OutputWaveFormat => _dev.AudioClient.MixFormat;
    public PlaybackState PlaybackState => _state;
    public float Volume { get; set; } = 1;
    public event EventHandler<StoppedEventArgs> PlaybackStopped;

    public void Init(IWaveProvider waveProvider) => _src = Sound.Conv(waveProvider, OutputWaveFormat);

    public void Play()
    {
        if (_state == PlaybackState.Stopped)
        {
            _th = new Thread(Run) { IsBackground = true, Name = "speaker " + _dev.FriendlyName };
            _state = PlaybackState.Playing;
            _th.Start();
        }
        _state = PlaybackState.Playing;
    }

    public void Pause()
    {
        if (_state == PlaybackState.Playing) _state = PlaybackState.Paused;
    }

    public void Stop()
    {
        if (_state == PlaybackState.Stopped) return;
        _state = PlaybackState.Stopped;
        if (_th != Thread.CurrentThread) _th.Join();
    }

    public void Dispose() => Stop();

    // Pulls latency-sized blocks as the clock reaches them; writes them into the speaker's file.
    void Run()
    {
        Exception err = null;
        WaveFileWriter w = null;
        bool mine = false;
        try
        {
            var f = OutputWaveFormat;
            // A second stream on a speaker in use plays without writing: the file holds one stream.
            lock (Busy) mine = Busy.Add(_dev.Wav);
            if (mine) w = new WaveFileWriter(_dev.Wav, f);
            int blk = f.SampleRate * _latency / 1000;
            var buf = new float[blk * f.Channels];
            var sw = new Stopwatch();
            long done = 0;
            bool end = false;
            while (!end && _state != PlaybackState.Stopped)
            {
                if (_dev.State != DeviceState.Active) throw new IOException("the speaker was removed");
                if (_state == PlaybackState.Playing) sw.Start(); else sw.Stop();
                while (_state == PlaybackState.Playing && done < sw.Elapsed.TotalSeconds * f.SampleRate + blk)
                {
                    int n = _src.Read(buf, 0, buf.Length);
                    if (end = n == 0) break;
                    for (int i = 0; i < n; i++) buf[i] *= Volume;
                    w?.WriteSamples(buf, 0, n);
                    w?.Flush();
                    done += n / f.Channels;
                }
                Thread.Sleep(Math.Max(1, _latency / 4));
            }
        }
        catch (Exception e) { err = e; }
        w?.Dispose();
        if (mine) lock (Busy) Busy.Remove(_dev.Wav);
        _state = PlaybackState.Stopped;
        Sound.Raise(_sc, () => PlaybackStopped?.Invoke(this, new StoppedEventArgs(err)));
    }
}

// Decodes a file or an http(s) link whole, as 32-bit float, into a temporary WAV it then reads.
public class MediaFoundationReader : WaveStream
{
    readonly FileStream _file;
    readonly WaveFileReader _pcm;

    public MediaFoundationReader(string url)
    {
        string tmp = Path.GetTempFileName();
        try { Ffmpeg.Run($"-i \"{url}\" -vn -c:a pcm_f32le -f wav -y \"{tmp}\""); }
        catch { File.Delete(tmp); throw; }
        // Unlinked at once: a reader left open at exit leaves nothing behind.
        _file = new FileStream(tmp, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 65536);
        File.Delete(tmp);
        _pcm = new WaveFileReader(_file);
        // The output is 32-bit float for every input, while NAudio's reader gives 16-bit PCM
        // unless its settings request float output.
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_pcm.WaveFormat.SampleRate, _pcm.WaveFormat.Channels);
    }

    public override WaveFormat WaveFormat { get; }
    public override long Length => _pcm.Length;
    public override long Position { get => _pcm.Position; set => _pcm.Position = value; }
    public override int Read(byte[] buffer, int offset, int count) => _pcm.Read(buffer, offset, count);

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _pcm.Dispose(); _file.Dispose(); }
        base.Dispose(disposing);
    }
}

/// <summary>
/// GetEncodeBitrates gives one fixed list whatever the sample rate and channels, where NAudio asks
/// Media Foundation which bitrates fit that format.
/// </summary>
public static class MediaFoundationEncoder
{
    // The AAC encoder's bitrates, where ffmpeg has one.
    public static int[] GetEncodeBitrates(Guid audioSubtype, int sampleRate, int channels) =>
        audioSubtype == AudioSubtypes.MFAudioFormat_AAC && Ffmpeg.Run("-encoders").Contains(" aac ")
            ? [96000, 128000, 160000, 192000] : [];

    public static void EncodeToAac(IWaveProvider input, string outputFile, int desiredBitRate = 192000)
    {
        var f = input.WaveFormat;
        string pcm = f.Encoding == WaveFormatEncoding.IeeeFloat ? "f32le" : f.BitsPerSample == 8 ? "u8" : $"s{f.BitsPerSample}le";
        Ffmpeg.Run($"-f {pcm} -ar {f.SampleRate} -ac {f.Channels} -i - -c:a aac -b:a {desiredBitRate} -f mp4 -y \"{outputFile}\"", input);
    }
}
