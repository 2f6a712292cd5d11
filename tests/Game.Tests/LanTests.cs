/*
 * Exercises LAN play over real loopback sockets: the quick-start search that listens for UDP
 * broadcasts on port 7777 and falls back to hosting, a second process that joins, the
 * ServerResponder's replies, the subnet scanner and the persisted score table. Tests test whether
 * port 7777 is free by trying to bind it, and read the captured console log for what the game
 * printed. Socket work has to wait for frames, so the tests alternate between stepping the engine
 * and sleeping.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Xunit;

/// <summary>Skips the test unless a scan of the machine's /24 stays on loopback.</summary>
public sealed class LoopbackScanFactAttribute : FactAttribute
{
    /// <summary>
    /// xUnit skips any test whose Fact carries a Skip string, so this check runs each time the
    /// attribute is built.
    /// </summary>
    public LoopbackScanFactAttribute()
    {
        if (!LanTests.ScanStaysOnLoopback()) Skip = "the machine's /24 is not loopback: a scan would reach the LAN";
    }
}

public class LanTests : GameTest
{
    const string Test = "DontDestroy/Canvas/Test(Clone)";

    /// <summary>
    /// Takes the first IPv4 address of the machine's host name; First throws when there is none.
    /// </summary>
    static IPAddress MyAddress() =>
        Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork);

    public static bool ScanStaysOnLoopback() =>
        IPAddress.IsLoopback(MyAddress())
        || NetworkInterface.GetAllNetworkInterfaces().All(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);

    /// <summary>
    /// The bind succeeds only when nothing else holds 7777, and the using statement closes the
    /// probe socket at once so it does not block the game.
    /// </summary>
    static bool PortFree()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try { socket.Bind(new IPEndPoint(IPAddress.Any, 7777)); return true; }
        catch (SocketException) { return false; }
    }

    static string Receive(UdpClient client)
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        // Blocks until one datagram arrives or the client's ReceiveTimeout expires.
        return Encoding.ASCII.GetString(client.Receive(ref from));
    }

    [Fact]
    public void QuickStartSearchesThenHostsAndBroadcastsAndASecondProgramJoins()
    {
        Frames(1);
        Facade.PushUI(UIPanelType.Test);
        Run("click " + Test + "/StartGame");
        NetworkManager network = NetworkManager.Singleton;
        Frames(60);
        Assert.False(network.IsClient); // a searcher sends nothing to take for a host
        // The port is still held during the search, which shows the searcher is listening for
        // broadcasts.
        Assert.False(PortFree());
        Assert.True(Until(() => network.IsHost, 10)); // none heard for longer than a broadcast interval
        Assert.Equal("0.0.0.0", network.GetComponent<UnityTransport>().ConnectionData.Address);
        // Once the game is hosting, the search socket is closed and the port is free again.
        Assert.True(PortFree());
        Assert.True(Find<Test1>(Test).IsInvoking("SendBroadcast")); // the host announces itself

        using var other = new OtherProgram();
        other.Send("wait 0.5", "panel Test", "click " + Test + "/StartGame", "wait 8");
        // Id 0 is this host and id 1 is the other program once it has joined.
        Assert.True(Until(() => network.ConnectedClientsIds.SequenceEqual(new ulong[] { 0, 1 }), 25));
    }

    [Fact]
    public void QuickStartConnectsOnTheFrameLoopToTheHostItHearsAndHostsWhenRefused()
    {
        Frames(1);
        Facade.PushUI(UIPanelType.Test);
        Run("click " + Test + "/StartGame");
        NetworkManager network = NetworkManager.Singleton;
        using (var host = new UdpClient())
            foreach (string message in new[] { "hello", "UnityGameBroadcast" })
                host.Send(Encoding.ASCII.GetBytes(message), message.Length, "127.0.0.1", 7777);
        Assert.True(SpinWait.SpinUntil(() => Log.Contains("Received broadcast from 127.0.0.1"), 3000));
        Assert.Contains("Ignored unexpected message from 127.0.0.1", Log);
        Thread.Sleep(200);
        // The socket thread only records the host it heard; the connect happens on the next frame.
        Assert.False(network.IsClient || PortFree()); // nothing done on the socket thread
        Frames(1);
        Assert.True(PortFree());
        Assert.True(Until(() => Log.Contains("Cannot connect to 127.0.0.1:7777")));
        Assert.True(Until(() => network.IsHost, 10)); // nobody listens there: refused, it hosts
    }

    [Fact]
    public void ServerResponderAnswersAnyDatagramAndClosesWhenDestroyed()
    {
        var responder = new GameObject("Responder");
        responder.AddComponent<ServerResponder>();
        Frames(1);
        using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            client.Client.ReceiveTimeout = 3000;
            // The empty datagram shows that any payload, even zero bytes, gets a reply.
            foreach (string request in new[] { "hello", "" })
            {
                client.Send(Encoding.ASCII.GetBytes(request), request.Length, "127.0.0.1", 7777);
                Assert.Equal("ServerInfoMessage", Receive(client));
            }
        }
        // The log length marks where output written after the destroy begins.
        int before = Log.Length;
        Object.Destroy(responder);
        Frames(1);
        Assert.True(PortFree());
        Thread.Sleep(200);
        Assert.DoesNotContain("ObjectDisposedException", Log.Substring(before)); // its pending receive ends quietly
    }

    [LoopbackScanFact]
    public void ScannerFindsTheListenersOfTheLocalSubnet()
    {
        IPAddress mine = MyAddress();
        Assert.True(ScanStaysOnLoopback()); // guard: never scan a LAN
        var listener = new TcpListener(mine, 5000);
        listener.Start();
        // A host that does not answer: its one-place backlog is taken.
        byte[] next = mine.GetAddressBytes();
        // For an address a.b.c.d this gives a.b.c.(d+1); a byte at 255 wraps to 0 because
        // arithmetic is unchecked by default.
        next[3]++;
        var busy = new TcpListener(new IPAddress(next), 5000);
        busy.Start(0);
        using var queued = new TcpClient();
        queued.Connect(new IPAddress(next), 5000);
        try
        {
            Frames(1);
            new GameObject("Scanner").AddComponent<LocalNetworkScanner>().StartScan();
            long longest = 0;
            // Each of the 300 frames is timed, so a frame stalled by a connect to the busy
            // listener would show up in the longest time.
            for (int i = 0; i < 300; i++)
            {
                var frame = Stopwatch.StartNew();
                Frames(1);
                longest = System.Math.Max(longest, frame.ElapsedMilliseconds);
            }
            Assert.InRange(longest, 0, 500); // no frame waits on the host that does not answer
            Assert.True(Until(() => Log.Contains("Scan completed."), 30));
        }
        finally { listener.Stop(); busy.Stop(); }
        Assert.Contains("Local IP Address: " + mine, Log);
        // Only one "Host found" line appears, so the busy listener is not counted as a host.
        Assert.Single(Log.Split('\n'), l => l.StartsWith("Host found at "));
        Assert.Contains("Host found at " + mine, Log);
        Assert.Contains("Scan completed. Found 1 hosts.", Log);
    }

    [Fact]
    public void GetScoreReturnsTheTableWrittenToPersistentData()
    {
        string file = Path.Combine(Application.persistentDataPath, "TotalScore.json");
        // The file is deleted first so that GetScore has to write it again from the start.
        File.Delete(file);
        Frames(1);
        ScoreJson score = Facade.GetScore();
        Assert.Equal(new[] { "评估", "止血" }, score.FirstScene.Select(s => s.name));
        Assert.All(score.FirstScene, s => Assert.Equal(10, s.maxScore));
        ScoreJson written = JsonUtility.FromJson<ScoreJson>(File.ReadAllText(file));
        Assert.Equal(new[] { "评估", "止血" }, written.FirstScene.Select(s => s.name));
        Assert.Empty(written.ZhiXue); // [] as Unity writes it, not null
    }
}
