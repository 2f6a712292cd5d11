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
    public LoopbackScanFactAttribute()
    {
        if (!LanTests.ScanStaysOnLoopback()) Skip = "the machine's /24 is not loopback: a scan would reach the LAN";
    }
}

public class LanTests : GameTest
{
    const string Test = "DontDestroy/Canvas/Test(Clone)";

    static IPAddress MyAddress() =>
        Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork);

    public static bool ScanStaysOnLoopback() =>
        IPAddress.IsLoopback(MyAddress())
        || NetworkInterface.GetAllNetworkInterfaces().All(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);

    static bool PortFree()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try { socket.Bind(new IPEndPoint(IPAddress.Any, 7777)); return true; }
        catch (SocketException) { return false; }
    }

    static string Receive(UdpClient client)
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        return Encoding.ASCII.GetString(client.Receive(ref from));
    }

    [Fact]
    public void QuickStartConnectsToTheBroadcastItHearsHostsWhenRefusedAndASecondProgramJoins()
    {
        Frames(1);
        Facade.PushUI(UIPanelType.Test);
        Run("click " + Test + "/StartGame");
        NetworkManager network = NetworkManager.Singleton;
        // No frame has run: only a broadcast heard (its own, on 127.0.0.1:7777) can make it a client.
        Assert.True(SpinWait.SpinUntil(() => network.IsClient, 3000));
        UnityTransport transport = network.GetComponent<UnityTransport>();
        Assert.Equal(("127.0.0.1", 7777), (transport.ConnectionData.Address, (int)transport.ConnectionData.Port));
        Assert.True(Until(() => network.IsHost)); // nobody listens there: refused, it hosts
        Assert.True(PortFree());
        Assert.False(Find<Test1>(Test).IsInvoking("SendBroadcast"));

        using var other = new OtherProgram();
        other.Send("wait 0.5", "panel Test", "click " + Test + "/StartGame", "wait 3");
        Assert.True(Until(() => network.ConnectedClientsIds.SequenceEqual(new ulong[] { 0, 1 }), 20));
    }

    [Fact]
    public void QuickStartHostsWhenNoBroadcastIsHeardByTheNextFrame()
    {
        // A socket bound to the broadcast address itself takes the datagram before the panel's 0.0.0.0:7777.
        using var thief = new UdpClient { ExclusiveAddressUse = false };
        thief.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        thief.Client.Bind(new IPEndPoint(IPAddress.Loopback, 7777));
        thief.Client.ReceiveTimeout = 3000;
        Frames(1);
        Facade.PushUI(UIPanelType.Test);
        Run("click " + Test + "/StartGame");
        Test1 panel = Find<Test1>(Test);
        Assert.Equal("UnityGameBroadcast", Receive(thief));
        Assert.True(panel.IsInvoking("SendBroadcast"));
        thief.Close();
        Assert.False(PortFree()); // the panel listens on 7777

        Frames(1);
        NetworkManager network = NetworkManager.Singleton;
        Assert.True(network.IsHost);
        Assert.Equal("0.0.0.0", network.GetComponent<UnityTransport>().ConnectionData.Address);
        Assert.True(PortFree());
        Assert.False(panel.IsInvoking("SendBroadcast"));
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
            foreach (string request in new[] { "hello", "" })
            {
                client.Send(Encoding.ASCII.GetBytes(request), request.Length, "127.0.0.1", 7777);
                Assert.Equal("ServerInfoMessage", Receive(client));
            }
        }
        Object.Destroy(responder);
        Frames(1);
        Assert.True(PortFree());
        // Its pending receive ends with an exception on a pool thread: logged, the process goes on.
        Assert.True(Until(() => Log.Contains("ObjectDisposedException")));
    }

    [LoopbackScanFact]
    public void ScannerFindsTheListenersOfTheLocalSubnet()
    {
        IPAddress mine = MyAddress();
        Assert.True(ScanStaysOnLoopback()); // guard: never scan a LAN
        var listener = new TcpListener(mine, 5000);
        listener.Start();
        try
        {
            Frames(1);
            new GameObject("Scanner").AddComponent<LocalNetworkScanner>().StartScan();
            Assert.True(Until(() => Log.Contains("Scan completed."), 30));
        }
        finally { listener.Stop(); }
        Assert.Contains("Local IP Address: " + mine, Log);
        Assert.Single(Log.Split('\n'), l => l.StartsWith("Host found at "));
        Assert.Contains("Host found at " + mine, Log);
        Assert.Contains("Scan completed. Found 1 hosts.", Log);
    }

    [Fact]
    public void GetScoreReturnsTheTableWrittenToPersistentData()
    {
        string file = Path.Combine(Application.persistentDataPath, "TotalScore.json");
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
