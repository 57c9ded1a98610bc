namespace MicFlow;

using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>The phone as a microphone: its app serves its name at "/" and endless s16le mono 48 kHz at "/audio".</summary>
sealed class Phone
{
    public static readonly Phone Shared = new();
    const int DefaultPort = 8765;
    // A phone is on the local network: a system proxy would only get in the way.
    static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false });

    public Action<string> Found;
    public Action OnChange;
    public string State { get; private set; } = "off";
    string _addr = "", _name = "";
    readonly object _gate = new();
    CancellationTokenSource _stream;
    UdpClient _search;

    public JsonObject Json => new() { ["state"] = State, ["addr"] = _addr, ["name"] = _name };

    void Set(string s) { if (State == s) return; State = s; OnChange?.Invoke(); }

    /// <summary>Set from the stream's thread, unless Stop or a new Stream has ended that stream.</summary>
    void Set(string s, CancellationToken owner) { lock (_gate) if (!owner.IsCancellationRequested) Set(s); }

    /// <summary>"host", "host:port" or a link → "host:port"; null when it is no address.</summary>
    public static string Normalize(string text)
    {
        var m = Regex.Match(text?.Trim() ?? "", @"^(?:[a-z]+://)?([a-z0-9.-]+)(?::(\d{1,5}))?(?:/.*)?$", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value + ":" + (m.Groups[2].Success ? m.Groups[2].Value : DefaultPort.ToString()) : null;
    }

    /// <summary>Asks the address typed for a phone's name; a phone's answer is handed to Found.</summary>
    public async Task Connect(string text)
    {
        var a = Normalize(text);
        if (a == null) { Set("lost"); return; }
        Set("connecting");
        try
        {
            using var cts = new CancellationTokenSource(3000);
            using var r = await Http.GetAsync("http://" + a + "/", cts.Token);
            _name = JsonNode.Parse(await r.Content.ReadAsStringAsync())?["name"]?.GetValue<string>()
                    ?? throw new Exception("no phone");
        }
        catch { Set("lost"); return; }
        _addr = a;
        Set("off");
        Found?.Invoke(a);
    }

    /// <summary>Waits up to 30 s for a phone's announcement on UDP; sends nothing itself.</summary>
    public void Find()
    {
        _search?.Close();
        UdpClient u;
        try { u = new UdpClient(DefaultPort); }
        catch { Set("off"); return; }
        _search = u;
        Set("looking");
        Task.Run(async () =>
        {
            var timeout = Task.Delay(30000);
            try
            {
                while (true)
                {
                    var got = u.ReceiveAsync();
                    if (await Task.WhenAny(got, timeout) != got) break;
                    var r = got.Result;
                    try
                    {
                        var j = JsonNode.Parse(Encoding.UTF8.GetString(r.Buffer));
                        _addr = r.RemoteEndPoint.Address + ":" + j["port"].GetValue<int>();
                        _name = j["name"]?.GetValue<string>() ?? "";
                    }
                    catch { continue; }             // not an announcement
                    u.Close(); _search = null;
                    Set("off");
                    Found?.Invoke(_addr);
                    return;
                }
            }
            catch { return; }                       // closed by Stop or a new Find
            u.Close();
            if (_search == u) { _search = null; Set("off"); }
        });
    }

    /// <summary>Pulls addr's audio into the engine, trying again every 2 s while it is lost.</summary>
    internal void Stream(string addr)
    {
        lock (_gate) _stream?.Cancel();
        var cts = _stream = new CancellationTokenSource();
        _addr = addr;
        Set("connecting");
        Task.Run(async () =>
        {
            var tok = cts.Token;
            while (!tok.IsCancellationRequested)
            {
                try { await Pull(addr, tok); } catch { }
                Set("lost", tok);
                try { await Task.Delay(2000, tok); } catch { return; }
            }
        });
    }

    async Task Pull(string addr, CancellationToken stop)
    {
        // A phone gone quiet counts as lost: each read gets 3 s.
        using var quiet = CancellationTokenSource.CreateLinkedTokenSource(stop);
        using var r = await Http.GetAsync("http://" + addr + "/audio", HttpCompletionOption.ResponseHeadersRead, stop);
        r.EnsureSuccessStatusCode();
        using var s = await r.Content.ReadAsStreamAsync();
        // Disposing the response wakes a read that ignores its token.
        using var reg = quiet.Token.Register(r.Dispose);
        var b = new byte[960];                         // 480 samples, 10 ms
        var f = new float[480];
        int have = 0, n;
        while (true)
        {
            quiet.CancelAfter(3000);
            if ((n = await s.ReadAsync(b, have, b.Length - have, quiet.Token)) <= 0) return;
            if ((have += n) < b.Length) continue;
            have = 0;
            for (int i = 0; i < f.Length; i++) f[i] = (short)(b[2 * i] | b[2 * i + 1] << 8) / 32768f;
            Engine.Shared.PushVoice(f, f.Length, 48000, false);
            Set("on", stop);
        }
    }

    /// <summary>Ends the stream and any search.</summary>
    internal void Stop()
    {
        lock (_gate) { _stream?.Cancel(); _stream = null; }
        _search?.Close(); _search = null;
        Set("off");
    }
}

/// <summary>Stands in for the phone in the self-test: "/", "/audio" (700 Hz at 0.3) and "/tone.m4a" on 127.0.0.1.</summary>
sealed class TestServer
{
    readonly TcpListener _l = new(IPAddress.Loopback, 0);
    readonly string _song;
    volatile bool _stopped;

    public int Port { get; }

    public TestServer(string songFile)
    {
        _song = songFile;
        _l.Start();
        Port = ((IPEndPoint)_l.LocalEndpoint).Port;
        new Thread(() =>
        {
            try { while (true) { var c = _l.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } }
            catch { }                               // Stop
        }) { IsBackground = true, Name = "test phone" }.Start();
    }

    void Serve(TcpClient c)
    {
        using (c)
        try
        {
            var s = c.GetStream();
            var rd = new StreamReader(s, Encoding.ASCII);
            string path = rd.ReadLine()?.Split(' ')[1] ?? "", line;
            long from = 0;
            while (!string.IsNullOrEmpty(line = rd.ReadLine()))
            {
                // ffmpeg seeks in a song with ranges.
                var m = Regex.Match(line, @"^Range:\s*bytes=(\d+)-", RegexOptions.IgnoreCase);
                if (m.Success) from = long.Parse(m.Groups[1].Value);
            }
            void Send(string head, byte[] body, int at = 0)
            {
                var h = Encoding.ASCII.GetBytes(head + "Connection: close\r\n\r\n");
                s.Write(h, 0, h.Length);
                s.Write(body, at, body.Length - at);
            }
            if (path == "/") Send("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\n", Encoding.UTF8.GetBytes("{\"name\":\"Test phone\"}"));
            if (path == "/tone.m4a")
            {
                var all = File.ReadAllBytes(_song);
                int n = all.Length, at = (int)Math.Min(from, n);
                Send((at > 0 ? $"HTTP/1.1 206 Partial Content\r\nContent-Range: bytes {at}-{n - 1}/{n}\r\n" : "HTTP/1.1 200 OK\r\n")
                     + $"Content-Type: audio/mp4\r\nAccept-Ranges: bytes\r\nContent-Length: {n - at}\r\n", all, at);
            }
            if (path != "/audio") return;
            var b = new byte[960];
            Send("HTTP/1.1 200 OK\r\n", []);
            var clock = Stopwatch.StartNew();
            for (long sent = 0; !_stopped; sent += 480)
            {
                for (int i = 0; i < 480; i++)
                {
                    short v = (short)(0.3 * 32767 * Math.Sin(2 * Math.PI * 700 * (sent + i) / 48000));
                    b[2 * i] = (byte)v; b[2 * i + 1] = (byte)(v >> 8);
                }
                s.Write(b, 0, b.Length);
                // Real time: never more than 10 ms ahead of the clock.
                long ahead = sent * 1000 / 48000 - clock.ElapsedMilliseconds;
                if (ahead > 0) Thread.Sleep((int)ahead);
            }
        }
        catch { }                                   // the client went
    }

    public void Stop() { _stopped = true; _l.Stop(); }
}
