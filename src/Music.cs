namespace MicFlow;

using NAudio.CoreAudioApi;
using NAudio.Wave;

/// <summary>The song mixed under the voice. The UI thread opens, plays and seeks; the engine's
/// audio thread pulls it through Mix, so the reader is only touched under the lock.</summary>
sealed class Music
{
    public static readonly Music Shared = new();
    readonly object _lock = new();
    readonly MonoResampler _rl = new(), _rr = new();
    WaveStream _r;
    ISampleProvider _s;
    float[] _buf = new float[0], _ql = new float[0], _qr = new float[0];
    int _qo, _qn, _gen;
    bool _opening;

    public string Title { get; private set; } = "";
    public bool Has { get; private set; }
    public bool Playing { get; private set; }
    public bool Ended { get; private set; }
    public bool Failed { get; private set; }
    public double Duration { get; private set; }
    public double Position { get; private set; }
    public Action OnChange;

    // A link goes to Media Foundation whatever its name ends with.
    internal static WaveStream Read(string file) => file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) && !file.Contains("://")
        ? new WaveFileReader(file) : new MediaFoundationReader(file);

    public void Open(string fileOrLink, string title)
    {
        Forget();
        int gen;
        lock (_lock) { gen = _gen; _opening = true; Title = title; }
        // A link can take seconds to answer, so the load runs off the UI thread; a newer Open or a
        // Forget in the meantime makes this one stale.
        Task.Run(() =>
        {
            WaveStream r = null;
            try { r = Read(fileOrLink); } catch { }
            lock (_lock)
            {
                if (gen != _gen) { r?.Dispose(); return; }
                _opening = false;
                if (r == null) { Failed = true; Playing = false; }
                else { _r = r; _s = r.ToSampleProvider(); Duration = r.TotalTime.TotalSeconds; Has = true; }
            }
            OnChange?.Invoke();
        });
    }

    // Playing may be set before the load ends: Mix starts the song once it is there.
    public void Play()
    {
        lock (_lock)
        {
            if (_r == null && !_opening) return;
            if (Ended) To(0);
            Playing = true;
        }
    }

    public void Pause() => Playing = false;

    public void StopToStart()
    {
        lock (_lock) { Playing = false; if (_r != null) To(0); }
    }

    public void Seek(double sec)
    {
        lock (_lock) if (_r != null) To(Math.Clamp(sec, 0, Duration));
    }

    void To(double sec)
    {
        var f = _r.WaveFormat;
        long b = (long)(sec * f.AverageBytesPerSecond);
        _r.Position = b - b % f.BlockAlign;
        _qn = 0;
        Position = sec;
        Ended = false;
    }

    public void Forget()
    {
        lock (_lock)
        {
            _gen++;
            _r?.Dispose();
            _r = null;
            _opening = Has = Playing = Ended = Failed = false;
            Title = "";
            Duration = Position = 0;
            _qn = 0;
            _rl.Reset(); _rr.Reset();
        }
    }

    /// <summary>The next frames of the song as stereo at fs, zeros when nothing plays.</summary>
    internal void Mix(float[] left, float[] right, int frames, int fs)
    {
        int got = 0;
        bool end = false;
        lock (_lock)
        {
            if (Playing && _r != null)
            {
                int ch = _s.WaveFormat.Channels, n = 1024;
                double step = (double)_s.WaveFormat.SampleRate / fs;
                int cap = (int)(n / step) + 2;
                if (_buf.Length < n * ch) _buf = new float[n * ch];
                if (_ql.Length < cap) { _ql = new float[cap]; _qr = new float[cap]; }
                while (got < frames)
                {
                    // Whole source blocks are resampled into the queue, which then hands out
                    // exactly what was asked for.
                    if (_qn == 0)
                    {
                        int m = _s.Read(_buf, 0, n * ch) / ch;
                        if (m == 0) { end = true; break; }
                        _qo = 0;
                        // A mono song feeds both sides from its one channel.
                        _qn = _rl.Run(_buf, m, step, _ql, 0, ch);
                        _rr.Run(_buf, m, step, _qr, ch > 1 ? 1 : 0, ch);
                        continue;
                    }
                    int k = Math.Min(_qn, frames - got);
                    Array.Copy(_ql, _qo, left, got, k);
                    Array.Copy(_qr, _qo, right, got, k);
                    _qo += k; _qn -= k; got += k;
                }
                Position = _r.CurrentTime.TotalSeconds;
                if (end) { Ended = true; Playing = false; }
            }
        }
        Array.Clear(left, got, frames - got);
        Array.Clear(right, got, frames - got);
        if (end) OnChange?.Invoke();
    }
}

/// <summary>Plays a take through the chosen speaker; onEnd once it has played out (or was
/// stopped).</summary>
sealed class Preview : IDisposable
{
    readonly WaveStream _r;
    readonly WasapiOut _out;

    public Preview(string file, string outKey, Action onEnd)
    {
        _r = Music.Read(file);
        try
        {
            // Shared mode brings the take to the device's own rate and layout itself.
            _out = new WasapiOut(Devices.Pick(DataFlow.Render, outKey), AudioClientShareMode.Shared, true, 100);
            _out.PlaybackStopped += (_, _) => onEnd();
            _out.Init(_r);
            _out.Play();
        }
        catch { _out?.Dispose(); _r.Dispose(); throw; }
    }

    public void Dispose() { _out.Dispose(); _r.Dispose(); }
}
