/*
 * Tests Phone against a local TestServer, a freed port and a UDP announcement, and tests the
 * shared Engine taking its voice from a phone. The cases cover address normalization, direct
 * connect, a refused connect, discovery through an announcement on port 8765, and a recorded take
 * of the phone's audio.
 */
namespace MicFlow.Tests;

using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

// Engine.Shared is one for all: its tests take turns.
[Collection("Engine")]
public class PhoneTests
{
    [Fact]
    public async Task PhoneVoiceReachesATake()
    {
        var srv = new TestServer("none.m4a");
        var eng = Engine.Shared;
        string saved = null;
        eng.OnEvent = (t, d) => { if (t == "recSaved") saved = d; };
        eng.ClockOnly = true; eng.Mute = true; eng.TestSource = false;
        eng.Settings(new JsonObject { ["inKey"] = "phone", ["phoneAddr"] = "127.0.0.1:" + srv.Port, ["guard"] = false });
        try
        {
            eng.Start();
            // Waits up to 5 s for the link to report on, then lets audio flow for 500 ms before a
            // 2 s take. The take must hold a tone within 20 Hz of 700 with an RMS above 0.08.
            for (int i = 0; i < 50 && Phone.Shared.State != "on"; i++) await Task.Delay(100);
            Assert.Equal("on", Phone.Shared.State);
            await Task.Delay(500);
            eng.Record(true);
            await Task.Delay(2000);
            eng.Record(false);
            for (int i = 0; i < 100 && saved == null; i++) await Task.Delay(100);
            var take = SelfTest.Analyse(Path.Combine(Paths.Recordings, saved));
            Assert.True(take.rms > 0.08 && Math.Abs(take.hz - 700) < 20, $"rms {take.rms}, {take.hz} Hz");
        }
        finally { eng.Stop(); srv.Stop(); }
        // After Stop, the shared Phone must have left both on and looking.
        Assert.DoesNotContain(Phone.Shared.State, new[] { "on", "looking" });
    }

    /// <summary>
    /// The cases expect port 8765 added when none is typed, spaces trimmed, a scheme and path
    /// stripped, and null for an invalid host or empty text.
    /// </summary>
    [Theory]
    [InlineData("192.168.1.24", "192.168.1.24:8765")]
    [InlineData(" phone.local:9000 ", "phone.local:9000")]
    [InlineData("http://10.0.0.5:8766/x", "10.0.0.5:8766")]
    [InlineData("bad host!", null)]
    [InlineData("", null)]
    public void NormalizeTakesWhatUsersType(string typed, string addr) => Assert.Equal(addr, Phone.Normalize(typed));

    [Fact]
    public async Task ConnectFindsThePhoneAsTyped()
    {
        var srv = new TestServer("none.m4a");
        var p = new Phone();
        string found = null;
        p.Found = a => found = a;
        try { await p.Connect("http://127.0.0.1:" + srv.Port + "/"); }
        finally { srv.Stop(); }
        Assert.Equal("127.0.0.1:" + srv.Port, found);
        Assert.Equal("Test phone", p.Json["name"].GetValue<string>());
    }

    [Fact]
    public async Task ConnectToANonPhoneSaysLost()
    {
        // A port just freed, so nothing answers there.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var p = new Phone();
        string found = null;
        p.Found = a => found = a;
        // The refused connect must leave the state lost without ever calling Found.
        await p.Connect("127.0.0.1:" + port);
        Assert.Equal("lost", p.State);
        Assert.Null(found);
    }

    [Fact]
    public async Task FindHearsAnAnnouncement()
    {
        var p = new Phone();
        var found = new TaskCompletionSource<string>();
        p.Found = a => found.TrySetResult(a);
        p.Find();
        Assert.Equal("looking", p.State);
        using (var u = new UdpClient())
        {
            var msg = Encoding.UTF8.GetBytes("{\"name\":\"Pixel\",\"port\":8766}");
            // The announcement goes to port 8765 from loopback. The found address must pair the
            // sender's IP with the port named in the message, 8766.
            u.Send(msg, msg.Length, "127.0.0.1", 8765);
        }
        // Waits at most 5 s, and Stop runs before the asserts, so the search ends even when
        // nothing was found.
        var done = await Task.WhenAny(found.Task, Task.Delay(5000));
        p.Stop();
        Assert.Same(found.Task, done);
        Assert.Equal("127.0.0.1:8766", await found.Task);
    }
}
