// Stand-in for Windows' sound devices (Core Audio, as NAudio.Wasapi wraps it), from the program's
// calls. Devices are WAV files under $MICFLOW_SOUND_DIR: in/NAME.wav, a microphone playing that
// file looped in real time; out/NAME.wav, a speaker recording what it plays.
namespace NAudio.CoreAudioApi;

using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

/// <summary>
/// State is only Active or NotPresent in this stub. Windows can also report Disabled and Unplugged,
/// which never appear here.
/// </summary>
public enum DataFlow { Render, Capture, All }
[Flags] public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }
public enum Role { Console, Multimedia, Communications }
public enum AudioClientShareMode { Shared, Exclusive }

public struct PropertyKey
{
    public Guid formatId;
    public int propertyId;
    public PropertyKey(Guid formatId, int propertyId) { this.formatId = formatId; this.propertyId = propertyId; }
}

public static class PropertyKeys
{
    public static readonly PropertyKey PKEY_AudioEndpoint_FormFactor = new(new Guid("1da5d803-d492-4edd-8c23-e0c0ffee7f0e"), 0);
}

public class PropertyStoreProperty
{
    internal PropertyStoreProperty(object v) => Value = v;
    public object Value { get; }
}

// A device's properties: only its form factor (1 speakers, 4 microphone).
public class PropertyStore
{
    readonly uint _formFactor;
    internal PropertyStore(uint formFactor) => _formFactor = formFactor;
    public bool Contains(PropertyKey key) => key.Equals(PropertyKeys.PKEY_AudioEndpoint_FormFactor);
    public PropertyStoreProperty this[PropertyKey key] => Contains(key) ? new(_formFactor) : null;
}

public class AudioClient
{
    internal AudioClient(WaveFormat f) => MixFormat = f;
    public WaveFormat MixFormat { get; }
}

public class MMDevice : IDisposable
{
    internal readonly string Wav;
    internal MMDevice(string wav, DataFlow flow) { Wav = wav; DataFlow = flow; }
    public DataFlow DataFlow { get; }
    public string FriendlyName => Path.GetFileNameWithoutExtension(Wav);
    public string ID => (DataFlow == DataFlow.Render ? "out:" : "in:") + FriendlyName;
    public DeviceState State => File.Exists(Wav) ? DeviceState.Active : DeviceState.NotPresent;
    public PropertyStore Properties => new(DataFlow == DataFlow.Render ? 1u : 4u);

    // Speakers mix at 48 kHz float stereo; a microphone gives its file's rate and channels as float.
    public AudioClient AudioClient
    {
        get
        {
            if (DataFlow == DataFlow.Render) return new(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2));
            using var r = new WaveFileReader(Wav);
            return new(WaveFormat.CreateIeeeFloatWaveFormat(r.WaveFormat.SampleRate, r.WaveFormat.Channels));
        }
    }

    /// <summary>
    /// Dispose does nothing in this stub, unlike NAudio, whose MMDevice releases the COM objects it
    /// holds.
    /// </summary>
    public void Dispose() { }
}

public class MMDeviceCollection : IEnumerable<MMDevice>
{
    readonly List<MMDevice> _all;
    internal MMDeviceCollection(List<MMDevice> all) => _all = all;
    public int Count => _all.Count;
    public MMDevice this[int i] => _all[i];
    public IEnumerator<MMDevice> GetEnumerator() => _all.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _all.GetEnumerator();
}

public class MMDeviceEnumerator : IDisposable
{
    readonly List<IMMNotificationClient> _clients = new();
    Thread _poll;
    volatile bool _done;

    // The devices of a kind, sorted by name (the first is the default).
    static List<MMDevice> List(DataFlow flow)
    {
        var all = new List<MMDevice>();
        string root = Environment.GetEnvironmentVariable("MICFLOW_SOUND_DIR");
        if (string.IsNullOrEmpty(root)) return all;
        foreach (var f in flow == DataFlow.All ? new[] { DataFlow.Render, DataFlow.Capture } : new[] { flow })
        {
            string dir = Path.Combine(root, f == DataFlow.Render ? "out" : "in");
            if (Directory.Exists(dir))
                all.AddRange(Directory.GetFiles(dir, "*.wav").OrderBy(x => x, StringComparer.Ordinal).Select(x => new MMDevice(x, f)));
        }
        return all;
    }

    static COMException NotFound() => new("Element not found", unchecked((int)0x80070490));

    public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask) =>
        new((dwStateMask & DeviceState.Active) != 0 ? List(dataFlow) : new());

    /// <summary>
    /// The role is ignored in this stub, so every role gets the same first device. Windows can give
    /// each role its own default.
    /// </summary>
    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) => List(dataFlow).FirstOrDefault() ?? throw NotFound();

    public bool HasDefaultAudioEndpoint(DataFlow dataFlow, Role role) => List(dataFlow).Count > 0;

    public MMDevice GetDevice(string id) => List(DataFlow.All).FirstOrDefault(d => d.ID == id) ?? throw NotFound();

    // A light poll of the file names (a speaker writing its file changes no name).
    public int RegisterEndpointNotificationCallback(IMMNotificationClient client)
    {
        lock (_clients)
        {
            _clients.Add(client);
            if (_poll != null) return 0;
            // Only the added, removed and state-changed callbacks are ever raised here. Windows
            // also calls OnDefaultDeviceChanged and OnPropertyValueChanged, which this poll never
            // does.
            var seen = List(DataFlow.All).Select(d => d.ID).ToList();
            _poll = new Thread(() =>
            {
                while (!_done)
                {
                    Thread.Sleep(300);
                    var now = List(DataFlow.All).Select(d => d.ID).ToList();
                    IMMNotificationClient[] cs;
                    lock (_clients) cs = _clients.ToArray();
                    foreach (var c in cs)
                    {
                        foreach (var id in now.Except(seen)) { c.OnDeviceAdded(id); c.OnDeviceStateChanged(id, DeviceState.Active); }
                        foreach (var id in seen.Except(now)) { c.OnDeviceRemoved(id); c.OnDeviceStateChanged(id, DeviceState.NotPresent); }
                    }
                    seen = now;
                }
            }) { IsBackground = true, Name = "sound device watch" };
            _poll.Start();
        }
        return 0;
    }

    public int UnregisterEndpointNotificationCallback(IMMNotificationClient client)
    {
        lock (_clients) _clients.Remove(client);
        return 0;
    }

    public void Dispose() => _done = true;
}

static class Sound
{
    // Shared mode converts any stream to the device's format, as Windows does.
    internal static ISampleProvider Conv(IWaveProvider p, WaveFormat to)
    {
        var s = p.ToSampleProvider();
        if (s.WaveFormat.Channels == 1 && to.Channels == 2) s = new MonoToStereoSampleProvider(s);
        if (s.WaveFormat.Channels == 2 && to.Channels == 1) s = new StereoToMonoSampleProvider(s);
        return s.WaveFormat.SampleRate == to.SampleRate ? s : new WdlResamplingSampleProvider(s, to.SampleRate);
    }

    // Stopped events go to the creator's synchronization context, as NAudio posts them.
    internal static void Raise(SynchronizationContext sc, Action a)
    {
        if (sc == null) a(); else sc.Post(_ => a(), null);
    }
}

// The microphone's file, started again at its end.
sealed class Loop(WaveFileReader r) : IWaveProvider
{
    public WaveFormat WaveFormat => r.WaveFormat;
    public int Read(byte[] b, int o, int c)
    {
        int t = 0;
        while (t < c)
        {
            int n = r.Read(b, o + t, c - t);
            if (n == 0) { if (r.Position == 0) break; r.Position = 0; }
            t += n;
        }
        return t;
    }
}

public class WasapiCapture : IWaveIn
{
    readonly MMDevice _dev;
    readonly SynchronizationContext _sc = SynchronizationContext.Current;
    Thread _th;
    volatile bool _on;

    /// <summary>
    /// useEventSync and audioBufferMillisecondsLength are ignored here, while NAudio passes them to
    /// the audio client. Data always arrives in 10 ms blocks from a polling thread.
    /// </summary>
    public WasapiCapture(MMDevice device, bool useEventSync, int audioBufferMillisecondsLength)
        => (_dev, WaveFormat) = (device, device.AudioClient.MixFormat);

    public WaveFormat WaveFormat { get; set; }
    public event EventHandler<WaveInEventArgs> DataAvailable;
    public event EventHandler<StoppedEventArgs> RecordingStopped;

    public void StartRecording()
    {
        var r = new WaveFileReader(_dev.Wav);
        var f = WaveFormat;
        var s = Sound.Conv(new Loop(r), f);
        IWaveProvider src = f.Encoding == WaveFormatEncoding.IeeeFloat ? new SampleToWaveProvider(s) : new SampleToWaveProvider16(s);
        _on = true;
        _th = new Thread(() =>
        {
            Exception err = null;
            try
            {
                // 10 ms blocks, each sent when the clock reaches it.
                int blk = f.SampleRate / 100;
                var sw = Stopwatch.StartNew();
                long sent = 0;
                while (_on)
                {
                    // A removed microphone ends recording with an IOException here, where Windows
                    // reports a COMException for the invalidated device.
                    if (_dev.State != DeviceState.Active) throw new IOException("the microphone was removed");
                    while (_on && sent + blk <= sw.Elapsed.TotalSeconds * f.SampleRate)
                    {
                        var b = new byte[blk * f.BlockAlign];
                        src.Read(b, 0, b.Length);
                        DataAvailable?.Invoke(this, new WaveInEventArgs(b, b.Length));
                        sent += blk;
                    }
                    Thread.Sleep(5);
                }
            }
            catch (Exception e) { err = e; }
            r.Dispose();
            Sound.Raise(_sc, () => RecordingStopped?.Invoke(this, new StoppedEventArgs(err)));
        }) { IsBackground = true, Name = "mic " + _dev.FriendlyName };
        _th.Start();
    }

    public void StopRecording() => _on = false;

    public void Dispose()
    {
        StopRecording();
        if (_th != null && _th != Thread.CurrentThread) _th.Join();
    }
}
