/*
 * Runs an unattended check of the app and writes a pass or fail report. The constructor fixes the
 * settings and starts two timers. PageReady then starts RunAsync once, when the page reports in.
 * RunAsync first tests the sound parts on their own: the feedback guard, the effect chain, the
 * resampler, address parsing, and the echo remover through EchoLoop. It then clicks through the
 * screens with page scripts, photographing each one with Shot, and drives the engine live with a
 * made-up tone, a song file, a song link and a test phone server, measuring each new take with
 * Analyse. Every Check adds a report line, and Finish runs once to write the report and quit.
 */
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace MicFlow;

/// <summary>
/// Runs the whole app by itself. The screens are driven through the same code a person's
/// clicks use, and a small test server stands in for the phone. Every screen is
/// photographed, and a report lands in selftest-report.txt in the given folder. The report
/// covers whether the tones came through, how loud and at what pitch, whether the
/// resampler keeps time, whether echo removal works, and whether the voice effects stay
/// calm.
/// </summary>
internal sealed class SelfTest
{
    /// <summary>
    /// The form whose script bridge, screen capture, recording list and live start are used to
    /// drive the app.
    /// </summary>
    readonly MainForm _f;
    /// <summary>
    /// Folder that receives the screenshots, the tone files and the report.
    /// </summary>
    readonly string _dir;
    /// <summary>
    /// Report lines in the order they were written; Finish adds the total and writes them out.
    /// </summary>
    readonly List<string> _lines = new();
    /// <summary>
    /// Number of FAIL lines so far; it becomes the process exit code, so 0 means everything passed.
    /// </summary>
    int _fails;
    /// <summary>
    /// _started makes PageReady run the sequence only once and tells the 30 s watchdog that the
    /// page did call in. _done makes Finish run only once, because the timeout, the watchdog and
    /// PageReady can all call it.
    /// </summary>
    bool _started, _done;
    /// <summary>
    /// Read in a loop by the feeder thread and cleared from the test code, so it is volatile.
    /// </summary>
    volatile bool _feeding;
    /// <summary>
    /// Test server that serves the song and stands in for the phone; it stays null until the
    /// devices step, which is why Finish uses _srv?.Stop().
    /// </summary>
    TestServer _srv;

    public SelfTest(MainForm f, string dir)
    {
        _f = f; _dir = dir;
        // known settings, so the run does not depend on the machine it is on
        Prefs.Update(new JsonObject
        {
            ["guard"] = false, ["lang"] = "en", ["theme"] = "light", ["inKey"] = "", ["outKey"] = "",
        });
        // Hard limit of 240000 ms (4 minutes) for the whole run; the handler stops the timer first
        // so it only fires once.
        var t = new System.Windows.Forms.Timer { Interval = 240000 };
        t.Tick += (_, _) => { t.Stop(); Fail("timed out"); Finish(); };
        t.Start();
        // Watchdog: if PageReady has not been called 30 s after start, this records what the page
        // looks like, fails the run and finishes it.
        Task.Delay(30000).ContinueWith(_ => _f.Later(async () =>
        {
            if (!_started) { await Diagnose(); Fail("the page never asked for its start-up data"); Finish(); }
        }));
    }

    /// <summary>
    /// For example, Check("x", false, "12") adds "FAIL  x  (12)" and raises the fail count.
    /// </summary>
    void Check(string name, bool ok, string detail = "")
    {
        _lines.Add((ok ? "PASS" : "FAIL") + "  " + name + (detail.Length > 0 ? "  (" + detail + ")" : ""));
        if (!ok) _fails++;
    }
    internal void Fail(string why) => Check(why, false);
    internal void Note(string text) => _lines.Add("NOTE  " + text);

    /// <summary>
    /// async void, so the caller does not wait for the run. Any exception from RunAsync becomes a
    /// crash FAIL that includes the first line of its stack, and Finish runs either way.
    /// </summary>
    internal async void PageReady()
    {
        if (_started) return;
        _started = true;
        try { await RunAsync(); }
        catch (Exception e) { Fail($"crash: {e.GetType().Name}: {e.Message} @ {e.StackTrace?.Split('\n')[0]?.Trim()}"); }
        Finish();
    }

    internal void Finish()
    {
        if (_done) return;
        _done = true;
        _feeding = false;
        // Each teardown step has its own try, so a failing stop cannot keep the report from being
        // written.
        try { Engine.Shared.Stop(); } catch { }
        try { _srv?.Stop(); } catch { }
        _lines.Add(_fails == 0 ? "ALL PASS" : $"{_fails} FAIL");
        // UTF8Encoding(false) writes the report without a byte-order mark.
        File.WriteAllLines(Path.Combine(_dir, "selftest-report.txt"), _lines, new UTF8Encoding(false));
        // The exit code is the number of failures, so a script can read the result without opening
        // the report.
        Environment.ExitCode = _fails;
        _f.Quit();
    }

    /// <summary>
    /// The page never started: write into the report what the web view and the page say
    /// about themselves, whether the page's files load, and whether the prompt bridge
    /// still answers.
    /// </summary>
    private async Task Diagnose()
    {
        try
        {
            // NavLog and PromptCount come from the form; the count shows whether the page ever
            // used the prompt bridge.
            Note("web: " + _f.NavLog + " prompts " + _f.PromptCount);
            await Shot("0-stuck");
            // The page builds a JSON string describing itself, and Js unwraps it into plain text.
            var page = await Js("(() => { const r = {}; r.mfa = typeof window.MFA; r.href = location.href; " +
                "r.ready = document.readyState; r.err = window.__mfErr || ''; " +
                "r.text = document.body ? document.body.innerText.slice(0, 160) : ''; return JSON.stringify(r); })()");
            Note("page: " + page);
            // Starts an async probe that fetches and then imports each of the three page files,
            // collecting the results in window.__probe. The trailing 1 makes the script return at
            // once, so the code waits 3 s before reading the probe.
            await Js("window.__probe = ''; (async () => { const o = []; for (const f of ['strings.js', " +
                "'vendor/qrcode.js', 'app.js']) { try { const r = await fetch(f); o.push(f + ' ' + r.status + " +
                "' ' + r.headers.get('content-type')); } catch (e) { o.push(f + ' fetch ' + e); } " +
                "try { await import('./' + f + '?probe'); o.push(f + ' import ok'); } catch (e) { o.push(f + ' import ' + e); } } " +
                "window.__probe = o.join(' | '); })(); 1");
            await Wait(3);
            var files = await Js("String(window.__probe)");
            Note("files: " + files);
            Note("console: " + _f.ConsoleLog.Replace("\n", " // "));
            // _f.Js is called directly so that its task can be raced against a 5 s delay; a bridge
            // that never answers then cannot stall the report.
            var ping = _f.Js("String(prompt('MFA:[\"ping\"]'))");
            var done = await Task.WhenAny(ping, Task.Delay(5000));
            Note("prompt bridge: " + (done == ping ? ping.Result : "no answer in 5 s")
                 + ", prompts seen " + _f.PromptCount);
        }
        catch (Exception e) { Note("diagnose failed: " + e.Message); }
    }

    static Task Wait(double s) => Task.Delay(TimeSpan.FromSeconds(s));

    /// <summary>
    /// Script results come back JSON-encoded. A JSON string is unwrapped, so "\"abc\"" becomes abc.
    /// Booleans, numbers and text that will not parse are returned unchanged, so a JSON true still
    /// compares equal to "true".
    /// </summary>
    async Task<string> Js(string code)
    {
        var res = await _f.Js(code);
        try
        {
            return JsonNode.Parse(res) is JsonValue v &&
                   v.TryGetValue<string>(out var s) ? s ?? "" : res;
        }
        catch { return res; }
    }

    async Task Shot(string name)
    {
        // Waits 0.6 s so the screen can settle before it is captured; a failed capture only adds a
        // NOTE, not a FAIL.
        await Wait(0.6);
        try
        {
            using var ms = new MemoryStream();
            await _f.CaptureAsync(ms);
            File.WriteAllBytes(Path.Combine(_dir, name + ".png"), ms.ToArray());
        }
        catch (Exception e) { Note("picture " + name + " failed: " + e.Message); }
    }

    void StartFeeder()
    {
        // Stands in for the microphone: a 300 Hz tone at 48 kHz, pushed in real time.
        _feeding = true;
        new Thread(() =>
        {
            float[] tmp = new float[480];
            double ph = 0;
            var sw = Stopwatch.StartNew();
            long needed = 0;
            while (_feeding)
            {
                // total is the number of samples real time calls for since the start. The inner
                // loop pushes 480-sample (10 ms) blocks until needed catches up, so after a stall
                // it sends a burst instead of falling behind.
                long total = (long)(sw.Elapsed.TotalSeconds * 48000);
                while (needed < total)
                {
                    // The phase is carried over from block to block, so the tone has no breaks;
                    // each sample advances it by 2π·300/48000 ≈ 0.0393 rad.
                    for (int i = 0; i < 480; i++) { tmp[i] = (float)(Math.Sin(ph) * 0.3); ph += 2 * Math.PI * 300 / 48000.0; }
                    Engine.Shared.PushVoice(tmp, 480, 48000, true);
                    needed += 480;
                }
                // Sleeps 4 ms between catch-ups. The thread is a background thread and ends when
                // _feeding is cleared.
                Thread.Sleep(4);
            }
        }) { IsBackground = true, Name = "test mic" }.Start();
    }

    /// <summary>(seconds, loudness, pitch in Hz) of a saved take or song file, or zeros.</summary>
    internal static (double sec, double rms, double hz) Analyse(string file)
    {
        try
        {
            using WaveStream reader = file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)
                ? new WaveFileReader(file)
                : new MediaFoundationReader(file);
            // Turns the file into float samples whatever its stored format is.
            var samples = reader.ToSampleProvider();
            int ch = samples.WaveFormat.Channels, sr = samples.WaveFormat.SampleRate;
            var all = new List<float>();
            var buf = new float[8192 * ch];
            int got;
            while ((got = samples.Read(buf, 0, buf.Length)) > 0)
                for (int i = 0; i < got; i += ch) all.Add(buf[i]);
            int n = all.Count;
            // Only the middle half is measured, which leaves out the start and end of the take.
            // For a 2 s take at 48 kHz, n = 96000, so a = 24000 and b = 72000.
            int a = n / 4, b = n * 3 / 4;       // the middle half
            // With fewer than 100 middle samples, only the length is returned and loudness and
            // pitch stay 0.
            if (b - a < 100) return (n / (double)sr, 0, 0);
            double sum = 0;
            int cross = 0;
            for (int i = a; i < b; i++)
            {
                sum += all[i] * all[i];
                // Pitch is the number of upward zero crossings per second. A 300 Hz tone over the
                // 48000 middle samples (1 s) gives about 300 crossings, so hz ≈ 300.
                if (i > a && all[i - 1] < 0 && all[i] >= 0) cross++;
            }
            // Loudness is the RMS of the middle half; a sine with a peak of 0.3 gives about 0.212.
            return (n / (double)sr, Math.Sqrt(sum / (b - a)), cross / ((b - a) / (double)sr));
        }
        catch { return (0, 0, 0); }
    }

    /// <summary>
    /// Invariant formatting keeps a dot as the decimal mark on every machine locale.
    /// </summary>
    static string Fmt((double sec, double rms, double hz) r)
        => FormattableString.Invariant($"sec {r.sec:0.00}, rms {r.rms:0.000}, hz {r.hz:0.0}");

    async Task<(double sec, double rms, double hz)> Record(double sec)
    {
        // The list length is taken before recording, so a new take shows up as growth.
        int before = _f.RecList().Count;
        Engine.Shared.Record(true);
        await Wait(sec);
        Engine.Shared.Record(false);
        // This waits up to 10 s for the list to grow. If it never grows, there is no new take.
        for (int i = 0; i < 100 && _f.RecList().Count <= before; i++) await Wait(0.1);
        if (_f.RecList().Count <= before) return (0, 0, 0);
        // The first entry of the list is the one analysed as the new take; if it has no name,
        // zeros come back and the calling check fails.
        string name = _f.RecList().FirstOrDefault()?["name"]?.GetValue<string>();
        return name == null ? (0, 0, 0) : Analyse(Path.Combine(Paths.Recordings, name));
    }

    static void MakeTone(string wav)
    {
        // 44.1 kHz stereo float; each pass of the outer loop writes one second, and both channels
        // get the same value.
        using var w = new WaveFileWriter(wav, WaveFormat.CreateIeeeFloatWaveFormat(44_100, 2));
        var buf = new float[44_100 * 2];
        for (int k = 0; k < 6; k++)                       // six seconds of an A at 440 Hz
        {
            for (int i = 0; i < 44_100; i++)
            {
                // The sample index k*44100+i keeps the phase continuous across the one-second
                // passes. A peak of 0.5 gives an RMS of about 0.354.
                float v = (float)(Math.Sin(2 * Math.PI * 440 * (k * 44_100 + i) / 44_100) * 0.5);
                buf[2 * i] = v; buf[2 * i + 1] = v;
            }
            w.WriteSamples(buf, 0, buf.Length);
        }
    }

    /// <summary>
    /// A simulated room. A voice-like source sings phrases with rests in between, and what
    /// the speaker plays comes back into the microphone: one tap 9744 samples (203 ms)
    /// late, and two weaker ones after it. When on, the echo remover cleans the
    /// microphone. Returns the delay the remover found in ms, the level left in the rests,
    /// and the error against the clean source. Both levels are in dB against the source.
    /// </summary>
    internal static (int foundMs, double gapsDb, double errorDb) EchoLoop(float couple, bool on)
    {
        var c = new EchoRemover(48000);
        // 576000 samples is 12 s at 48 kHz.
        var src = new float[576000];
        var spk = new float[576000];
        uint seed = 12345u;
        float colored = 0;
        double hum = 0;
        for (int i = 0; i < 576000; i++)
        {
            // a few sung words, a breath, the same words again, then a rest
            int a = i % 50880;
            // The pattern repeats every 50880 samples (1.06 s). In the first 31680 samples, each
            // 10560-sample slot (220 ms) sings for its first 7200 samples (150 ms); the last 19200
            // samples (400 ms) are silent.
            bool sing = a < 31680 && a % 10560 < 7200;
            // A linear congruential generator with a fixed seed, so every run makes exactly the
            // same signal.
            seed = unchecked(seed * 1664525u + 1013904223u);
            // Casting to int reads the value as signed, and dividing by about 2^31 scales it to
            // roughly -1..1.
            float white = (int)seed / 2.1474836e+09f;
            colored = 0.7f * colored + 0.3f * white;              // some breathiness on it
            // The fundamental glides slowly between 110 and 170 Hz.
            hum += 2 * Math.PI * (140 + 30 * Math.Sin(i / 9000.0)) / 48000.0;
            src[i] = sing
                ? 0.12f * (float)(Math.Sin(hum) + 0.5 * Math.Sin(2 * hum) + 0.3 * Math.Sin(3 * hum)) + 0.08f * colored
                : 0f;
        }
        var block = new float[240];
        // With the remover on, the output is compared against the source 256 samples earlier.
        int delay = on ? 256 : 0;
        // A delay estimate is forced after every 33600 samples (700 ms) that have been fed.
        int fed = 0, estAt = 48 * 700;
        while (fed + 240 <= 576000)
        {
            // This is a closed loop: the microphone hears the source plus couple times the echo of
            // what was already played, and what is played is the processed microphone. An echo
            // left in the output therefore comes back again.
            for (int i = fed; i < fed + 240; i++)
            {
                float y = 0;
                if (i >= 9744) y += spk[i - 9744];                    // the main tap
                if (i >= 9744 + 37) y -= 0.35f * spk[i - 9744 - 37];
                if (i >= 9744 + 150) y += 0.2f * spk[i - 9744 - 150];
                float want = src[i] + couple * y;
                // Clamping to ±1 keeps the loop from running away when the echo is not removed.
                spk[i] = Math.Clamp(on ? c.Process(want) : want, -1f, 1f);
                block[i - fed] = spk[i];
            }
            // Each played block is given to the remover as its reference after it has been played;
            // the same block is passed for both arguments.
            if (on) c.PushRef(block, block, 240);
            fed += 240;
            if (on && fed >= estAt) { c.EstimateNow(); estAt += 48 * 700; }
        }
        double total = 0, gaps = 0, err = 0;
        // Only the last 6 s (from sample 288000) are measured, so the remover has had time to
        // settle.
        for (int i = 288000; i < fed; i++)
        {
            double g = src[i - delay];
            total += g * g;
            double d = spk[i] - g;
            err += d * d;
            // Output energy where the source is silent is echo that is left over.
            if (src[i - delay] == 0f)
                gaps += (double)spk[i] * spk[i];
        }
        // The 1e-20 avoids taking the log of zero. For example, an error of a thousandth of the
        // source energy gives -30 dB.
        return (c.FoundMs, 10 * Math.Log10((gaps + 1e-20) / total), 10 * Math.Log10((err + 1e-20) / total));
    }

    async Task RunAsync()
    {
        var eng = Engine.Shared;
        _f.Activate();

        // ---------- the feedback guard ----------
        {
            // Half a second of a 1 kHz sine at 48 kHz; the guard passes if the frequency it caught
            // is within 30 Hz of 1000.
            var g = new FeedbackGuard(48000);
            for (int i = 0; i < 24000; i++)
                g.Process((float)(Math.Sin(2 * Math.PI * 1000 * i / 48000.0) * 0.5));
            Check("feedback guard catches a howl", Math.Abs(g.Caught - 1000) < 30, g.Caught.ToString("0"));
        }

        // ---------- the voice effects: none of them may make the sound wild ----------
        {
            bool ok = true;
            float worst = 0;
            var rng = new Random(1);
            // Six chains, fx 0 to 5, with Hearing on only for even fx; the Random seed of 1 makes
            // every run the same.
            for (int fx = 0; fx <= 5; fx++)                       // every effect off and on, every mode
            {
                var ch = new Chain(48000);
                ch.Configure(new Cfg { Fx = fx, Clean = true, Hearing = (fx % 2) == 0, Bass = 6, Treble = -4, Gain = 2f });
                for (int i = 0; i < 48000; i++)
                {
                    // A sine at 0.05 rad per sample (about 382 Hz at 48 kHz) with a peak of 0.3,
                    // plus noise of ±0.02.
                    float x = (float)(Math.Sin(i * 0.05) * 0.3) + (float)(rng.NextDouble() * 0.04 - 0.02);
                    float y = ch.Process(x);
                    if (!float.IsFinite(y)) ok = false;
                    worst = Math.Max(worst, Math.Abs(y));
                }
            }
            // Passes only if no output was NaN or infinite and the largest output stayed under 20.
            Check("voice effects stay sound", ok && worst < 20f, worst.ToString("0.00"));
        }

        // ---------- the resampler keeps time ----------
        {
            var rs = new MonoResampler();
            var inp = new float[4410];
            Array.Fill(inp, 0.1f);
            var outp = new float[9000];
            // 4410 samples at 44.1 kHz is 0.1 s, which should come out as 4800 samples at 48 kHz,
            // give or take 2.
            int made = rs.Run(inp, inp.Length, 44100.0 / 48000.0, outp, 0, 1);
            Check("resampler 44.1 to 48 kHz", Math.Abs(made - 4800) <= 2, made.ToString());
        }

        // ---------- phone addresses ----------
        Check("phone address forms", Phone.Normalize("192.168.1.24") == "192.168.1.24:8765"
            && Phone.Normalize("http://10.0.0.5:8766/x") == "10.0.0.5:8766"
            && Phone.Normalize("bad host!") == null);

        // ---------- the echo remover ----------
        {
            // The same room runs once without and once with the remover. The check needs the delay
            // found within 12 ms of 203, the rests at least 5 dB quieter, and the error no more
            // than 0.5 dB worse.
            var plain = EchoLoop(0.3f, false);
            var cut = EchoLoop(0.3f, true);
            Check("echo remover finds the speaker and cuts the echo",
                  Math.Abs(cut.foundMs - 203) <= 12 && cut.gapsDb < plain.gapsDb - 5 && cut.errorDb <= plain.errorDb + 0.5,
                  $"found {cut.foundMs} ms, gaps {plain.gapsDb:0.0} -> {cut.gapsDb:0.0} dB, error {plain.errorDb:0.0} -> {cut.errorDb:0.0} dB");
            // With a coupling of 0 there is no echo, so the remover must report no delay and stay
            // within -60 dB of the source.
            var dry = EchoLoop(0f, true);
            Check("echo remover leaves a voice without echo alone", dry.foundMs == 0 && dry.errorDb < -60,
                  $"found {dry.foundMs} ms, error {dry.errorDb:0} dB");
        }

        // ---------- the sound devices and the test phone server ----------
        {
            var json = Devices.Json();
            int nOut = (json["outputs"] as JsonArray)?.Count ?? 0;
            int nIn = (json["inputs"] as JsonArray)?.Count ?? 0;
            Note($"sound devices on this PC: {nOut} speaker(s), {nIn} mic(s); Media Foundation: {(MediaFoundationReady.Ok ? "yes" : "no")}");
            var outs = (json["outputs"] as JsonArray) ?? new JsonArray();
            var ins = (json["inputs"] as JsonArray) ?? new JsonArray();
            foreach (var d in outs.Concat(ins))
                Note($"  device: {d?["name"]} = {d?["kind"]}");
            // With no speaker device, the engine runs on a clock.
            eng.ClockOnly = nOut == 0;
            if (eng.ClockOnly) Note("no speaker here: the sound runs on a clock instead (everything else is the same)");

            // The server is given the path of tone.m4a, which is only made later, and only when
            // Media Foundation is present.
            _srv = new TestServer(Path.Combine(_dir, "tone.m4a"));
            Prefs.Update(new JsonObject { ["phoneAddr"] = "127.0.0.1:" + _srv.Port });
        }

        // ---------- the screens come to life ----------
        double waited = 0;
        // Polls every 0.25 s, for up to 20 s, until the page has drawn #big.
        while (await Js("!!document.querySelector('#big')") != "true" && waited < 20) { await Wait(0.25); waited += 0.25; }
        string look = await Js("JSON.stringify([document.documentElement.dataset.plat, document.querySelectorAll('#tabs .tab').length," +
            " document.documentElement.lang, document.querySelector('#stateSub').textContent])");
        // Expects the platform mark "win", exactly five tabs, and a status line containing
        // "Click".
        Check("screens load (Windows words)", look.Contains("\"win\"") && look.Contains(",5,") && look.Contains("Click"), look);
        await Shot("1-home-en");
        await Js("document.querySelector('[data-act=go][data-v=sound]').click()");
        await Shot("2-sound-en");
        await Js("document.querySelector('[data-act=go][data-v=music]').click()");
        await Shot("3-music-en");
        await Js("document.querySelector('[data-act=go][data-v=record]').click()");
        await Shot("4-record-en");
        await Js("document.querySelector('[data-act=go][data-v=settings]').click()");
        await Shot("5-settings-en");
        // 'otification' matches the word whether or not its first letter is capitalised.
        string noPhone = await Js("String(document.body.innerText.includes('otification'))");
        Check("no phone-only settings on Windows", noPhone == "false", noPhone);
        await Js("document.querySelector('[data-act=go][data-v=home]').click(); document.querySelector('[data-act=setupPhone]').click()");
        await Shot("6-phone-en");
        // the microphone list pulled open
        await Js("document.querySelector('[data-act=pick][data-w=in]').click()");
        await Shot("7-pickmic-en");
        string sheet = await Js("String(document.querySelectorAll('#sheet [role=option]').length)");
        Note("mic list rows: " + sheet);
        await Js("document.querySelector('[data-act=closeSheet]').click()");
        await Js("document.querySelector('[data-act=go][data-v=settings]').click(); document.querySelector('[data-act=seg][data-k=lang][data-v=ar]').click(); document.querySelector('[data-act=seg][data-k=theme][data-v=dark]').click()");
        await Shot("8-settings-ar-dark");
        string rtl = await Js("document.documentElement.dir");
        Check("Arabic turns the screens right to left", rtl == "rtl", rtl);
        await Js("document.querySelector('[data-act=go][data-v=home]').click()");
        await Shot("9-home-ar-dark");
        _f.ClientSize = new Size(440, 760);                  // narrow window
        await Shot("10-narrow-ar-dark");
        await Js("document.querySelector('[data-act=go][data-v=settings]').click(); document.querySelector('[data-act=seg][data-k=lang][data-v=en]').click(); document.querySelector('[data-act=seg][data-k=theme][data-v=light]').click(); document.querySelector('[data-act=go][data-v=home]').click()");
        await Shot("11-narrow-en-light");
        _f.ClientSize = new Size(1000, 720);
        Check("settings saved from the screens", Prefs.Str("lang") == "en" && Prefs.Str("theme") == "light", Prefs.Str("lang") + "/" + Prefs.Str("theme"));

        // ---------- put the drive through the same code a person's clicks use ----------
        Prefs.Update(new JsonObject
        {
            ["inKey"] = "", ["outKey"] = "", ["guard"] = false,
        });
        // The engine takes the saved settings, with no devices chosen and the guard off.
        eng.Settings(Prefs.Get());
        eng.TestSource = true;
        eng.Mute = true;                    // so nobody hears it

        // The feeder starts before the engine goes live, so samples are already arriving.
        StartFeeder();
        _f.StartLive();
        await Wait(0.8);
        // Passes when the engine reports it is live with an empty error; the sample rate is added
        // to the detail.
        Check("engine goes live", eng.Live && eng.LastError.Length == 0, eng.LastError + " fs " + eng.FsInt);
        var voice = await Record(2.0);
        string ext = Path.GetExtension(_f.RecList().FirstOrDefault()?["name"]?.GetValue<string>() ?? "");
        // The take must be over 1.5 s long, have an RMS above 0.08 and a pitch within 15 Hz of the
        // 300 Hz feeder tone.
        Check("voice recorded", voice.sec > 1.5 && voice.rms > 0.08 && Math.Abs(voice.hz - 300) < 15, Fmt(voice) + " " + ext);
        if (MediaFoundationReady.Ok) Check("recordings are .m4a (AAC)", ext == ".m4a", ext);
        else Note("recordings are kept as " + ext + " here (no AAC maker on this PC)");
        string mid = await Js("String(document.querySelector('#stateSub').textContent)");
        Note("while live the screen says: " + mid);

        // The engine is stopped before the feeder, and the short wait lets both wind down before
        // the next step.
        eng.Stop(); _feeding = false; await Wait(0.4);

        // ---------- a song from a file (.wav always works), mixed onto what is said ----------
        string wav = Path.Combine(_dir, "tone.wav");
        MakeTone(wav);
        // The song is opened a second before going live, then Play is called after StartLive.
        Music.Shared.Open(wav, "tone");
        await Wait(1.0);
        _f.StartLive();
        Music.Shared.Play();
        await Wait(1.0);
        var song = await Record(2.0);
        Check("song file (.wav) mixed in", song.rms > 0.08 && Math.Abs(song.hz - 440) < 15,
              Fmt(song) + (Music.Shared.Failed ? " failed" : ""));
        double mp = Music.Shared.Position;
        // The tone file is 6 s long, so after about 3 s of playing the position should lie between
        // 1.5 and 6.5.
        Check("song position moves", mp > 1.5 && mp < 6.5, mp.ToString("0.00"));
        eng.Stop(); Music.Shared.Forget(); await Wait(0.4);

        if (MediaFoundationReady.Ok)
        {
            // ---------- a song file that is not WAV (made through Media Foundation) ----------
            {
                // The WAV tone is converted to 16-bit and encoded as AAC at 128 kbps into
                // tone.m4a, which is also the file the test server serves.
                using (var r = new WaveFileReader(wav))
                    MediaFoundationEncoder.EncodeToAac(r.ToSampleProvider().ToWaveProvider16(),
                                                       Path.Combine(_dir, "tone.m4a"), 128_000);
                Music.Shared.Open(Path.Combine(_dir, "tone.m4a"), "tone m4a");
                await Wait(1.0);
                _f.StartLive(); Music.Shared.Play(); await Wait(1.0);
                var song2 = await Record(2.0);
                Check("song file (.m4a) mixed in", song2.rms > 0.08 && Math.Abs(song2.hz - 440) < 15,
                      Fmt(song2) + (Music.Shared.Failed ? " failed" : ""));
                eng.Stop(); Music.Shared.Forget(); await Wait(0.4);
            }

            // ---------- a song link pasted on the screen and played ----------
            {
                await Js("document.querySelector('[data-act=go][data-v=music]').click()");
                string link = "http://127.0.0.1:" + _srv.Port + "/tone.m4a";
                // Sets the link field and fires an input event so the page sees the new value,
                // then presses the form's submit button.
                await Js("const i=document.querySelector('#link'); i.value='" + link + "'; i.dispatchEvent(new Event('input',{bubbles:true})); document.querySelector('[data-form=link] button[type=submit]').click()");
                await Wait(2.0);
                // Passes only if the music has a song loaded and the engine wants to be live.
                Check("song link starts from the screens", Music.Shared.Has && eng.Wanted, Music.Shared.Title + (Music.Shared.Failed ? " failed" : ""));
                var song3 = await Record(2.0);
                Check("song link mixed in", song3.rms > 0.08 && Math.Abs(song3.hz - 440) < 15,
                      Fmt(song3) + (Music.Shared.Failed ? " failed" : ""));
                await Shot("12-music-playing-en");
                eng.Stop(); Music.Shared.Forget();
                await Js("document.querySelector('[data-act=go][data-v=home]').click()");
                await Wait(0.4);
            }
        }
        else Note("songs other than .wav need Media Foundation, which this PC lacks: .m4a file and web link not tried here");

        // ---------- the phone microphone, over the air ----------
        eng.TestSource = false;
        Prefs.Update(new JsonObject
        {
            ["inKey"] = "phone", ["phoneAddr"] = "127.0.0.1:" + _srv.Port,
        });
        eng.Settings(Prefs.Get());
        _f.StartLive();
        // Polls every 0.2 s, for up to 8 s, for the phone state to become "on".
        waited = 0; while (Phone.Shared.State != "on" && waited < 8) { await Wait(0.2); waited += 0.2; }
        Check("phone connected", Phone.Shared.State == "on", Phone.Shared.State);
        await Wait(0.8);                                      // let some sound come in
        var pv = await Record(2.0);
        // The phone take is expected within 20 Hz of 700 Hz, the tone the test server streams.
        Check("phone voice recorded", pv.rms > 0.08 && Math.Abs(pv.hz - 700) < 20, Fmt(pv));
        await Js("document.querySelector('[data-act=go][data-v=home]').click()");
        await Shot("13-phone-live-en");
        eng.Stop(); await Wait(0.4);
        // After stopping, the phone may be in any state except "looking".
        Check("phone stops cleanly", Phone.Shared.State != "looking", Phone.Shared.State);
        Prefs.Update(new JsonObject { ["inKey"] = "" });
        eng.Settings(Prefs.Get());

        // the recordings still listed on the Record screen
        int items = _f.RecList().Count;
        Check("recordings listed", items >= 4, items.ToString());

        // Unmuting is skipped if any earlier step threw.
        eng.Mute = false;
    }
}
