/*
 * Runs the live sound as an IWaveProvider. The speaker, or in clock-only mode a 48 kHz timer
 * thread, pulls blocks through Render, which takes voice from a ring, removes echo, runs the
 * chain, mixes in the ducked song, limits, and writes the result to the take, the speaker and the
 * echo remover's reference. PushVoice fills that ring from the mic callback, the phone or the
 * self-test, resampling to the output rate under the ring lock that Render also takes. Settings
 * either reconfigure the running path or close and reopen it. Start, Stop and Record are the outer
 * calls, and OnEvent reports what happened.
 */
namespace MicFlow;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using NAudio.CoreAudioApi;
using NAudio.Wave;

/// <summary>The live sound: voice in → echo removal → chain → plus the song → limiter → speaker
/// and the take.</summary>
sealed class Engine : IWaveProvider
{
    public static readonly Engine Shared = new();

    public Cfg Config { get; private set; } = new();
    public bool Wanted { get; private set; }
    public bool Live { get; private set; }
    public string LastError { get; private set; } = "";
    public bool Silent { get; private set; }
    /// <summary>
    /// ClockOnly runs without a speaker, and TestSource accepts only voice pushed with test set.
    /// Mute silences the speaker and the echo reference but not the take, which is written before
    /// the mute is applied.
    /// </summary>
    public bool ClockOnly, TestSource, Mute;
    public int FsInt { get; private set; } = 48000;
    /// <summary>
    /// Both peaks only ever rise in this code, as running maxima. GuardHz holds the last nonzero
    /// value the chain's guard caught.
    /// </summary>
    public float InPeak, OutPeak, GuardHz;
    public Action<string, string> OnEvent;

    // devices
    WasapiOut _out;
    WasapiCapture _cap;
    Thread _clock;
    /// <summary>
    /// Polled by the clock thread's loop; volatile so that the write in Close is seen there.
    /// </summary>
    volatile bool _halt;
    bool _phone;
    string _outId, _inId;
    System.Threading.Timer _est;
    WaveFormat _fmt;
    int _ch;

    // the path
    EchoRemover _echo;
    Chain _chain;
    Limiter _lim;
    /// <summary>
    /// Render never handles more than this many frames; Read splits larger requests, so the work
    /// arrays, and _st with room for two interleaved channels, cannot overflow.
    /// </summary>
    const int Block = 2048;
    readonly float[] _v = new float[Block], _l = new float[Block], _r = new float[Block],
        _ml = new float[Block], _mr = new float[Block], _st = new float[Block * 2];
    float _duck = 1;
    int _loud;

    // the voice ring, at FsInt; pushes write it, the render path reads it
    const int Mask = (1 << 18) - 1;
    readonly float[] _ring = new float[Mask + 1];
    /// <summary>
    /// Write and read positions only grow between opens, and _w - _rd is the buffered voice.
    /// </summary>
    long _w, _rd;
    /// <summary>
    /// _hold is the cushion to fill before voice is taken, _blk the last render size, and _rate the
    /// source rate last seen.
    /// </summary>
    int _hold, _blk, _rate;
    bool _primed;
    float[] _tmp = new float[0], _mic = new float[0];
    readonly MonoResampler _rs = new();
    /// <summary>
    /// Seconds of unbroken all-zero input.
    /// </summary>
    double _zeros;

    // the take
    readonly object _recLock = new();
    WaveFileWriter _wav;
    long _recFrames;
    public bool Recording { get; private set; }
    public string RecordingFile { get; private set; }
    public double RecSeconds => Recording ? _recFrames / (double)FsInt : 0;

    void Raise(string t, string d) => OnEvent?.Invoke(t, d);

    public void Settings(JsonObject s)
    {
        var old = Config;
        Config = Cfg.From(s);
        // A change that needs a restart rebuilds the devices only while wanted. Otherwise the
        // chain and the echo switch take the new values live, and a stopped engine reads Config at
        // its next Open.
        if (Wanted && old.NeedsRestart(Config)) Reopen();
        else
        {
            _chain?.Configure(Config);
            if (_echo != null) _echo.On = Config.EchoCut;
        }
    }

    public void Start()
    {
        Wanted = true;
        // A failed Open leaves Live false, so calling Start again retries.
        if (!Live) Reopen();
    }

    public void Stop()
    {
        Wanted = false;
        Close();
        Record(false);
        Phone.Shared.Stop();
        Raise("stopped", "");
    }

    public void Reopen()
    {
        Close();
        Open();
    }

    /// <summary>Wanted, and the device that would open now is not the one in use.</summary>
    public bool RouteStale()
    {
        if (!Wanted) return false;
        // A pick that throws gives null for the comparison. The phone and the self-test open no
        // capture device, so they never make the route stale.
        static string Now(DataFlow f, string k) { try { return Devices.Pick(f, k).ID; } catch { return null; } }
        var c = Config;
        return (!ClockOnly && Now(DataFlow.Render, c.OutKey) != _outId)
               || (!TestSource && c.InKey != "phone" && Now(DataFlow.Capture, c.InKey) != _inId);
    }

    void Open()
    {
        string what = "speaker";
        try
        {
            LastError = "";
            var c = Config;
            MMDevice dev = null;
            // Clock-only mode fixes 48 kHz stereo. Otherwise the speaker's shared-mode mix format
            // sets the rate and channel count, so the mix runs at the device rate with no output
            // conversion.
            if (ClockOnly) { FsInt = 48000; _ch = 2; }
            else
            {
                dev = Devices.Pick(DataFlow.Render, c.OutKey);
                var mf = dev.AudioClient.MixFormat;
                FsInt = mf.SampleRate; _ch = mf.Channels;
            }
            _fmt = WaveFormat.CreateIeeeFloatWaveFormat(FsInt, _ch);
            _echo = new EchoRemover(FsInt) { On = c.EchoCut };
            _chain = new Chain(FsInt);
            _chain.Configure(c);
            _lim = new Limiter(FsInt);
            // Steady holds about 120 ms of voice against a jittery source, else 20 ms to start.
            _hold = FsInt * (c.Steady ? 120 : 20) / 1000;
            // Reset under the same lock that PushVoice and Render take.
            lock (_ring) { _w = _rd = 0; _primed = false; _rate = 0; }
            _zeros = 0; Silent = false;
            // Set before output starts, because PushVoice drops everything while Live is false.
            Live = true;
            if (ClockOnly)
            {
                _halt = false;
                _clock = new Thread(Clock) { IsBackground = true, Name = "engine clock" };
                _clock.Start();
            }
            else
            {
                // Event-driven shared mode, asking for 150 ms of latency with Steady, else 40 ms.
                _out = new WasapiOut(dev, AudioClientShareMode.Shared, true, c.Steady ? 150 : 40);
                _out.PlaybackStopped += (_, e) => { if (e.Exception != null) Raise("route", "speaker"); };
                // The speaker now pulls the mix through IWaveProvider.Read.
                _out.Init(this);
                _out.Play();
                _outId = dev.ID;
            }
            if (!TestSource && c.InKey == "phone")
            {
                what = "phone";
                // With an empty address no stream starts, and the voice stays silent.
                if (c.PhoneAddr.Length > 0) { Phone.Shared.Stream(c.PhoneAddr); _phone = true; }
            }
            else if (!TestSource)
            {
                what = "mic";
                var mic = Devices.Pick(DataFlow.Capture, c.InKey);
                _cap = new WasapiCapture(mic, true, 20);
                _cap.DataAvailable += OnMic;
                _cap.RecordingStopped += (_, e) => { if (e.Exception != null) Raise("route", "mic"); };
                _cap.StartRecording();
                _inId = mic.ID;
            }
            // The delay search is heavy: a timer thread, not the audio thread.
            _est = new System.Threading.Timer(_ => _echo?.EstimateNow(), null, 700, 700);
        }
        catch (Exception e)
        {
            // Close releases whatever had opened before the failure. LastError then names the
            // stage reached: speaker, phone or mic.
            Close();
            // E_ACCESSDENIED, also UnauthorizedAccessException's code: Windows refuses the mic.
            LastError = e.HResult == unchecked((int)0x80070005) ? "permission" : what;
            Raise("error", LastError);
            return;
        }
        Raise("live", "");
    }

    void Close()
    {
        Live = false;
        _est?.Dispose(); _est = null;
        _halt = true;
        // Join waits until the clock thread sees _halt and finishes its current Render, before the
        // path is replaced.
        _clock?.Join(); _clock = null;
        try { _out?.Dispose(); } catch { }
        try { _cap?.Dispose(); } catch { }
        _out = null; _cap = null;
        // Only a phone stream that this Open started is stopped here.
        if (_phone) Phone.Shared.Stop();
        _phone = false;
        _outId = _inId = null;
    }

    void Clock()
    {
        // Pulls the mix in real time, 10 ms at a time.
        var sw = Stopwatch.StartNew();
        long done = 0;
        while (!_halt)
        {
            // Frames due are the elapsed time × 48000, rendered in 480-frame steps. After 23 ms,
            // 1104 are due, so two steps run and 144 frames wait for the next pass. The empty span
            // means the steps feed only the take and the echo reference.
            for (; done + 480 <= (long)(sw.Elapsed.TotalSeconds * 48000); done += 480) Render(default, 480);
            Thread.Sleep(5);
        }
    }

    void OnMic(object s, WaveInEventArgs a)
    {
        var f = ((WasapiCapture)s).WaveFormat;
        // For example, 3840 bytes of stereo float give 3840 / (4 × 2) = 480 frames.
        int ch = f.Channels, bytes = f.BitsPerSample / 8, n = a.BytesRecorded / (bytes * ch);
        // The scratch buffer only grows and is reused across callbacks.
        if (_mic.Length < n) _mic = new float[n];
        // Shared-mode capture is 32-bit float, now and then 16-bit; the channels are averaged.
        for (int i = 0; i < n; i++)
        {
            float sum = 0;
            for (int k = 0; k < ch; k++)
            {
                int at = (i * ch + k) * bytes;
                sum += bytes == 2 ? BitConverter.ToInt16(a.Buffer, at) / 32768f : BitConverter.ToSingle(a.Buffer, at);
            }
            _mic[i] = sum / ch;
        }
        PushVoice(_mic, n, f.SampleRate, false);
    }

    /// <summary>Voice in, from the mic, the phone or the self-test, at its own rate.</summary>
    public void PushVoice(float[] buf, int n, int rate, bool test)
    {
        // Real input is ignored while testing, test input is ignored while not testing, and
        // everything is ignored while not live.
        if (test != TestSource || !Live) return;
        bool zero = true;
        float pk = InPeak;
        for (int i = 0; i < n; i++)
        {
            float a = Math.Abs(buf[i]);
            if (a > 0) zero = false;
            if (a > pk) pk = a;
        }
        InPeak = pk;
        // Any nonzero sample restarts the count; 2 s of exact zeros sets Silent.
        _zeros = zero ? _zeros + n / (double)rate : 0;
        Silent = _zeros >= 2;
        lock (_ring)
        {
            // A change of source rate resets the resampler before it converts at the new ratio.
            if (rate != _rate) { _rs.Reset(); _rate = rate; }
            // Room for the converted count plus two. For example, 441 frames from 44100 Hz into
            // 48000 Hz give 480 + 2 = 482 slots.
            int cap = (int)((long)n * FsInt / rate) + 2;
            if (_tmp.Length < cap) _tmp = new float[cap];
            // The ratio is source over output, for example 44100 / 48000 = 0.91875.
            int m = _rs.Run(buf, n, (double)rate / FsInt, _tmp);
            for (int i = 0; i < m; i++) _ring[(_w + i) & Mask] = _tmp[i];
            _w += m;
            // A source faster than the speaker piles up: drop the oldest, and tell the echo
            // remover the voice jumped.
            long keep = _hold + _blk;
            // At 48 kHz with _hold 960 and _blk 480, keep is 1440. Nothing is dropped until more
            // than 2 × 1440 + 4800 = 7680 samples are buffered, and then the fill is cut back to
            // 1440.
            if (_w - _rd > 2 * keep + FsInt / 10)
            {
                int drop = (int)(_w - _rd - keep);
                _rd += drop;
                _echo.MicSkipped(drop);
            }
        }
    }

    WaveFormat IWaveProvider.WaveFormat => _fmt;

    int IWaveProvider.Read(byte[] buffer, int offset, int count)
    {
        // The format is 32-bit float, so the bytes are viewed as floats in place. Returning count
        // every time means the stream never reports an end.
        var f = MemoryMarshal.Cast<byte, float>(buffer.AsSpan(offset, count));
        for (int done = 0, n; done < f.Length / _ch; done += n)
        {
            // A 4800-frame request becomes blocks of 2048, 2048 and 704.
            n = Math.Min(Block, f.Length / _ch - done);
            Render(f.Slice(done * _ch, n * _ch), n);
        }
        return count;
    }

    /// <summary>One block of the mix into dst (interleaved, _ch channels; empty for the clock).</summary>
    void Render(Span<float> dst, int n)
    {
        int got;
        lock (_ring)
        {
            // Take voice only once enough is buffered; after running dry, fill up again first,
            // and hold twice as much from then on (up to 300 ms) against a source this jittery.
            long fill = _w - _rd;
            _blk = n;
            // With n 480 and _hold 960, no voice is taken until 1440 samples wait in the ring.
            if (!_primed && fill >= n + _hold) _primed = true;
            got = _primed ? (int)Math.Min(n, fill) : 0;
            // An underrun while primed still uses what it got, then doubles the cushion. At 48 kHz
            // this goes 960, 1920, 3840 and so on, capped at 14400.
            if (got < n && _primed) _hold = Math.Min(_hold * 2, FsInt * 3 / 10);
            if (got < n) _primed = false;
            for (int i = 0; i < got; i++) _v[i] = _ring[(_rd + i) & Mask];
            _rd += got;
        }
        // Missing voice becomes zeros, so the rest of the block always runs on n samples.
        Array.Clear(_v, got, n - got);

        float vp = 0;
        for (int i = 0; i < n; i++)
        {
            float v = _chain.Process(_echo.Process(_v[i]));
            _v[i] = v;
            vp = Math.Max(vp, Math.Abs(v));
        }
        var g = _chain.GuardFx;
        // Caught is read and cleared here, so each nonzero value reaches GuardHz once.
        if (g.Caught > 0) { GuardHz = g.Caught; g.Caught = 0; }

        // The song, ducked to about a third while the voice is loud, and for 300 ms after.
        var c = Config;
        Music.Shared.Mix(_ml, _mr, n, FsInt);
        // At 48 kHz a loud block sets 14400 frames, and each block counts n of them down; the song
        // stays ducked while any remain.
        _loud = vp > 0.05f ? FsInt * 3 / 10 : Math.Max(0, _loud - n);
        float target = c.Duck && _loud > 0 ? 0.33f : 1f, peak = 0;
        for (int i = 0; i < n; i++)
        {
            // One-pole smoothing per sample: with 0.0005 the gain covers most of a step in a few
            // thousand samples, about 42 ms per time constant at 48 kHz, so ducking does not
            // click.
            _duck += (target - _duck) * 0.0005f;
            float m = c.MusicVol * _duck;
            _l[i] = _v[i] + _ml[i] * m;
            _r[i] = _v[i] + _mr[i] * m;
            peak = Math.Max(peak, Math.Max(Math.Abs(_l[i]), Math.Abs(_r[i])));
        }
        // One gain, from the block's peak, applies to the whole block.
        float lg = _lim.Gain(peak);
        for (int i = 0; i < n; i++) { _l[i] *= lg; _r[i] *= lg; }
        OutPeak = Math.Max(OutPeak, peak * lg);

        lock (_recLock)
            if (_wav != null)
            {
                // Interleaved for the two-channel take, whatever the speaker has.
                for (int i = 0; i < n; i++) { _st[2 * i] = _l[i]; _st[2 * i + 1] = _r[i]; }
                _wav.WriteSamples(_st, 0, 2 * n);
                _recFrames += n;
            }

        if (Mute) { Array.Clear(_l, 0, n); Array.Clear(_r, 0, n); }
        if (!dst.IsEmpty)
        {
            dst.Clear();
            // A mono speaker gets the average; channels past the second keep the zeros from Clear.
            for (int i = 0; i < n; i++)
                if (_ch == 1) dst[i] = (_l[i] + _r[i]) * 0.5f;
                else { dst[i * _ch] = _l[i]; dst[i * _ch + 1] = _r[i]; }
        }
        // The reference is exactly what the speaker got, so it is zeros while muted.
        _echo.PushRef(_l, _r, n);
    }

    public void Record(bool on)
    {
        // A second start raises recBusy; a second stop does nothing.
        if (on == Recording) { if (on) Raise("recBusy", ""); return; }
        if (on)
        {
            string f = Path.Combine(Paths.Recordings, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".wav");
            var w = new WaveFileWriter(f, WaveFormat.CreateIeeeFloatWaveFormat(FsInt, 2));
            // Set under the lock so that Render sees the writer and the frame count change
            // together.
            lock (_recLock) { RecordingFile = f; _wav = w; _recFrames = 0; Recording = true; }
            Raise("rec", "on");
            return;
        }
        string file = RecordingFile;
        // The lock keeps Render from writing into the file while it closes.
        lock (_recLock) { _wav.Dispose(); _wav = null; Recording = false; }
        Raise("rec", "off");
        // Made into .m4a off this thread; RecordingFile keeps the .wav out of the list until then,
        // and the .m4a is written beside the folder and moved in whole.
        Task.Run(() =>
        {
            string final = file;
            if (MediaFoundationReady.Ok)
                try
                {
                    string m4a = Path.ChangeExtension(file, ".m4a");
                    string tmp = Path.Combine(Paths.Data, Path.GetFileName(m4a));
                    using (var r = new WaveFileReader(file))
                        MediaFoundationEncoder.EncodeToAac(r.ToSampleProvider().ToWaveProvider16(), tmp);
                    File.Move(tmp, m4a);
                    File.Delete(file);
                    final = m4a;
                }
                catch { }
            // Cleared only if no newer take has started since this one stopped.
            lock (_recLock) if (RecordingFile == file) RecordingFile = null;
            Raise("recSaved", Path.GetFileName(final));
        });
    }
}
