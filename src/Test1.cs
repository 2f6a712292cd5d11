using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using PimDeWitte.UnityMainThreadDispatcher;
public class Test1 : BasePanel
{
    UdpClient _udpClient;
    UdpClient _udpBroadcastClient;

    UnityTransport _unityTransport;
    /// <summary>
    /// Discovery packets go to the broadcast address (PlayerPrefs "BroadcastAddress", by default the
    /// limited broadcast address) on the same port the listener binds and the transport uses.
    /// </summary>
    IPEndPoint _broadcastPoint = new IPEndPoint(IPAddress.Parse(PlayerPrefs.GetString("BroadcastAddress", "255.255.255.255")), 7777);
    /// <summary>
    /// A received datagram counts as a host announcement only when its bytes match this payload
    /// exactly.
    /// </summary>
    byte[] _broadcastData = Encoding.ASCII.GetBytes("UnityGameBroadcast");
    bool isConnecting;
    float searchStartTime;
    List<string> _foundServers = new List<string>();
    public override void OnEnter()
    {
        base.OnEnter();
        _unityTransport = networkManager.GetComponent<UnityTransport>();
    }
    /// <summary>
    /// isConnecting hands control to Update, which starts a host if no client or server is running
    /// once the search has lasted longer than one broadcast interval. Only a host broadcasts, so a
    /// searcher never takes another searcher for a host.
    /// </summary>
    public void StartGame()  //点击开始游戏时调用
    {
        isConnecting = true;
        searchStartTime = Time.time;
        // Initialize UDP clients
        if (_udpClient == null || !_udpClient.Client.IsBound)
        {
            InitializeClients();
        }

        // Begin listening for responses
        BeginListening();
    }
    /// <summary>
    /// ExclusiveAddressUse is cleared before binding so port 7777 can be shared with other sockets
    /// on this machine.
    /// </summary>
    private void InitializeClients()
    {
        if (_udpClient == null || !_udpClient.Client.IsBound)// 确保它没有被关闭或销毁
        {
            // Initialize the UDP client
            if (_udpClient == null)
            {
                _udpClient = new UdpClient();//如果 _udpClient 未初始化，直接创建一个新的 UdpClient 实例，但不立即绑定到任何端口。你可以在稍后的代码中手动绑定到一个特定端口。

            }
            else
            {
                 _udpClient.Close();
                _udpClient.Dispose();
                _udpClient = new UdpClient(7777);
            }
            // Set socket options
            _udpClient.ExclusiveAddressUse = false;

            // Set the socket to bind to a specific port
            try
            {
                _udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, 7777));
                Debug.Log($"Bound to Any IP with port 7777. Current state: {_udpClient.Client.IsBound}");
            }
            catch (SocketException ex)
            {
                Debug.LogError("Failed to bind to any address: " + ex.Message);
            }

            Debug.Log($"Current bound endpoint: {_udpClient.Client.LocalEndPoint}");
            try
            {
                _udpClient.JoinMulticastGroup(IPAddress.Parse("224.0.0.1"));
                Debug.Log("Successfully joined multicast group.");
            }
            catch (SocketException ex)
            {
                Debug.LogError("Failed to join multicast group: " + ex.Message);
            }
        }

        // The broadcast client is left unbound, so sending does not compete with the listener for
        // port 7777.
        if (_udpBroadcastClient == null)
        {
            // Initialize the broadcast client
            _udpBroadcastClient = new UdpClient();
        }
    }

    private void SendBroadcast()
    {
        // Send the broadcast message

        _udpBroadcastClient.Send(_broadcastData, _broadcastData.Length, _broadcastPoint);
        // The guard keeps repeat calls from stacking timers; after the immediate send, the
        // broadcast repeats every 5 seconds until CloseListening cancels it.
        if (!IsInvoking("SendBroadcast"))
        {
            InvokeRepeating("SendBroadcast", 5f, 5f);
        }
    }

    private void BeginListening()
    {
        // After CloseListening the field is null, so the restart in the receive callback stops
        // here instead of looping.
        if (_udpClient == null)
        {
            return;
        }
        if (_udpClient != null && !_udpClient.Client.IsBound)
        {
            _udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, 7777));
        }

        _udpClient.BeginReceive(OnBroadcastReceived, null);
    }

    /// <summary>
    /// This runs as an asynchronous socket callback and not through the Unity frame loop.
    /// </summary>
    private void OnBroadcastReceived(IAsyncResult result)
    {
        try
        {
            // 监听已被关闭（开主机或连接时），这次接收作废
            if (_udpClient == null)
            {
                return;
            }
            IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
            byte[] receivedData = _udpClient.EndReceive(result, ref remoteEndPoint);
            // Anything other than the exact announcement bytes is dropped, and listening resumes
            // from the finally block.
            if (receivedData == null || !receivedData.AsSpan().SequenceEqual(_broadcastData))
            {
                Debug.LogWarning($"Ignored unexpected message from {remoteEndPoint.Address}");
                return;
            }
            IPAddress address = remoteEndPoint.Address;
            Debug.Log($"Received broadcast from {address}");

            // 回到主线程再连接
            UnityMainThreadDispatcher.Instance().Enqueue(() => ConnectToServer(address.ToString()));
        }
        catch (SocketException e)
        {
            Debug.LogError("Socket error: " + e.Message);
        }
        catch (Exception e)
        {
            Debug.LogError("Error receiving broadcast: " + e.Message);
        }
        finally
        {
            // Restart listening for new broadcasts
            BeginListening();
        }
    }
    /// <summary>
    /// In the editor the action runs at once; in a player it is deferred to the end of the current
    /// frame through a coroutine.
    /// </summary>
    void InvokeOnMainThread(Action action)
    {
        if (Application.isEditor || Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.OSXEditor)
        {
            // Execute the action directly if in the editor
            action();
        }
        else
        {
            // Run the action at the end of the frame in a coroutine
            StartCoroutine(InvokeActionOnMainThread(action));
        }

    }

    IEnumerator InvokeActionOnMainThread(Action action)
    {
        yield return new WaitForEndOfFrame();
        action();
    }
    private void ConnectToServer(string serverIp)
    {
        _unityTransport.SetConnectionData(serverIp, 7777);
        networkManager.StartClient();
        CloseListening();
    }

    /// <summary>
    /// The listener is closed first so the transport can bind port 7777; the host then broadcasts
    /// every 5 seconds so players who search later find it.
    /// </summary>
    void CreateHost()
    {
        isConnecting = false;
        CloseListening();
        _unityTransport.SetConnectionData("0.0.0.0", 7777);
        networkManager.StartHost();
        _udpBroadcastClient = new UdpClient();
        SendBroadcast();
    }
    /// <summary>
    /// Every field is nulled after disposal, so this can run again from Update, OnDestroy or a
    /// connect path without touching disposed sockets.
    /// </summary>
    private void CloseListening()
    {
        CancelInvoke("SendBroadcast");
        if (_udpClient != null)
        {
            _udpClient.Close();
            _udpClient.Dispose();
            _udpClient = null;
        }
        if (_udpBroadcastClient != null)
        {
            _udpBroadcastClient.Close();
            _udpBroadcastClient.Dispose();
            _udpBroadcastClient = null;
        }
    }


    private void OnDestroy()
    {
        CloseListening();
    }
    private void Update()
    {
        // This runs every frame while a search is active, so CloseListening may be repeated; it
        // tolerates already-null clients.
        if (isConnecting)
        {
            if (networkManager.IsServer)
            {
                CloseListening();
            }
            else if (!networkManager.IsClient && !networkManager.IsServer && Time.time - searchStartTime > 6f)
            {
                // A host broadcasts every 5 seconds, so a search that heard none by now hosts.
                // CreateHost clears isConnecting, so hosting is started only once per StartGame.
                CreateHost();
            }

        }
    }
}
