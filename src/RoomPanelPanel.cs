/*
 * Runs a LAN room lobby: rooms are found over UDP, then hosted or joined through Netcode for
 * GameObjects, and ready states, seat moves and game start are synced with RPCs. A browsing peer
 * holds a UDP socket on BroadcastPort and broadcasts "Refresh" to ServerPort. Each hosting peer's
 * socket on ServerPort answers the sender with its room as JSON, and the replies are queued to the
 * main thread and merged into serverList and the scroll list. CreateRoom swaps that socket for the
 * host listener and starts a host, while JoinRoom closes it and starts a client at the chosen
 * room's address. Once connected, ready toggles and seat changes go to the server by RPC and are
 * relayed to the other peers, which each edit their own facade.Room player list.
 */
using PimDeWitte.UnityMainThreadDispatcher;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.UI;


/// <summary>
/// Child 0 of this panel is the room-list view and child 1 the in-room view; the methods switch
/// screens by toggling those two children.
/// </summary>
public class RoomPanelPanel : BasePanel
{
    /// <summary>
    /// The one UDP socket in use: a discovery client on BroadcastPort while browsing, or the host's
    /// request listener on ServerPort after CreateRoom; code that replaces it outside OnEnter
    /// closes the old one first.
    /// </summary>
    public UdpClient udpClient;
    /// <summary>
    /// Shared with ReceiveHostCallback, where EndReceive overwrites it with the sender of the
    /// latest reply.
    /// </summary>
    public IPEndPoint iPEndPoint;
    /// <summary>
    /// Browsing peers bind here, and hosts reply to the request's source endpoint, so replies
    /// arrive on this port.
    /// </summary>
    public int BroadcastPort = 7777; // 广播端口
    /// <summary>
    /// Hosts listen here; Refresh sends its broadcast to this port.
    /// </summary>
    public int ServerPort = 7778; // 匹配端口
    /// <summary>
    /// Netcode transport port that the host starts on; it is passed into the PlayerRoom the host
    /// announces, and JoinRoom connects to the announced port.
    /// </summary>
    public int HostPort = 7779; // 主机端口
    /// <summary>
    /// Set once Refresh has started the receive chain; ReceiveHostCallback re-arms itself, so a
    /// second BeginReceive would start a second chain.
    /// </summary>
    public bool isListening;
    /// <summary>
    /// Set by a room item's toggle; JoinRoom connects to the serverList entry with this roomId.
    /// </summary>
    public int ChooseRoomId;

    /// <summary>
    /// Rooms heard so far, kept in the same order as the items under ScrowContent, so entry i
    /// matches child i.
    /// </summary>
    public List<PlayerRoom> serverList;

    private InputField _inputField;
    private GameObject roomPrefab;
    private Transform ScrowContent;
    /// <summary>
    /// Seat slots of the in-room view; slot i shows the player whose playerId is i.
    /// </summary>
    private Transform teamPanel;
    private Transform StartGameToggle;
    private Transform ReadyToggle;

    /// <summary>
    /// Each enter shows the room-list view, opens a fresh discovery socket and broadcasts a
    /// request; OnExit closes the socket again.
    /// </summary>
    public override void OnEnter()
    {
        base.OnEnter();
        // The lookups run only on the first enter; later enters reuse the cached references and
        // list.
        if (_inputField == null)
        {
            serverList = new List<PlayerRoom>();
            _inputField = transform.Find("CreateRoom/InputField (Legacy)").GetComponent<InputField>();
            roomPrefab = Resources.Load<GameObject>("Prefabs/RoomPrefab");
            ScrowContent = transform.Find("CreateRoom/RoomList/Viewport/Content");
            StartGameToggle = transform.Find("Room/StartGame");
            ReadyToggle = transform.Find("Room/Ready");
            teamPanel = transform.GetChild(1).GetChild(2);
        }
        transform.GetChild(0).gameObject.SetActive(true);
        transform.GetChild(1).gameObject.SetActive(false);
        // Clears a name left from an earlier visit, since CreateRoom refuses an empty name.
        _inputField.text = null;
        // 创建UDP客户端
        udpClient = new UdpClient(BroadcastPort);
        // Reset so that Refresh starts exactly one receive chain on the new socket.
        isListening = false;
        iPEndPoint = new IPEndPoint(IPAddress.Any, BroadcastPort);
        // 接收匹配列表
        Refresh();
    }

    /// <summary>
    /// Runs on a pool thread for each discovery reply. It reads from the client carried in
    /// AsyncState, not the field, so the chain stays on the socket it was started on even if the
    /// field is replaced.
    /// </summary>
    void ReceiveHostCallback(IAsyncResult ar)
    {
        UdpClient udpClient = ar.AsyncState as UdpClient;
        // A socket whose Client is gone ends the chain here instead of calling EndReceive.
        if (udpClient.Client == null)
        {
            return;
        }
        // 处理接收到的匹配响应
        byte[] receivedBytes = udpClient.EndReceive(ar, ref iPEndPoint);
        string receivedData = Encoding.ASCII.GetString(receivedBytes);
        // Unity objects may only be touched on the main thread, so the list update is queued to
        // the dispatcher.
        UnityMainThreadDispatcher.Instance().Enqueue(() =>
        {
            UpdateServerList(receivedData);
        });

        // 继续接收数据
        udpClient.BeginReceive(new AsyncCallback(ReceiveHostCallback), udpClient);
    }

    /// <summary>
    /// Each host answers every Refresh, so rooms are matched by roomId: a known room replaces its
    /// entry and renames its item if the name changed, and only an unseen roomId adds an entry and
    /// an item.
    /// </summary>
    void UpdateServerList(string receivedData)
    {
        // An empty reply is dropped before JSON parsing.
        if (receivedData.Equals(""))
        {
            return;
        }
        Debug.Log("Updating server list..." + receivedData);

        // 将接收到的房间数据转换为房间对象
        PlayerRoom room = JsonUtility.FromJson<PlayerRoom>(receivedData);
        bool isKnown = false;
        for (int i = 0; i < serverList.Count; i++)
        {
            if (serverList[i].roomId == room.roomId)
            {
                Debug.Log("重复");
                if (serverList[i].roomName != room.roomName)
                {
                    // Valid because item i under ScrowContent was created for serverList[i].
                    ScrowContent.GetChild(i).GetChild(0).GetComponent<Text>().text = room.roomName;
                }
                serverList[i] = room;
                isKnown = true;
            }
        }
        if (!isKnown)
        {
            serverList.Add(room);
            // 更新界面侧的 GridView UI
            GameObject item = Instantiate(roomPrefab, ScrowContent);
            item.transform.GetChild(0).GetComponent<Text>().text = room.roomName;
            // Joining the panel's ToggleGroup keeps at most one room item selected.
            item.GetComponent<Toggle>().group = GetComponent<ToggleGroup>();
            // The lambda captures this reply's room, so selecting the item sets ChooseRoomId to
            // that roomId even after serverList[i] is replaced.
            item.GetComponent<Toggle>().onValueChanged.AddListener((bool value) =>
            {
                if (value)
                {
                    ChooseRoomId = room.roomId;
                }
            });
        }
    }

    /// <summary>
    /// Clearing serverList together with the items keeps their indices paired for the next visit.
    /// </summary>
    public override void OnExit()
    {
        if (udpClient != null)
        {
            udpClient.Close();
            udpClient = null;
        }
        serverList.Clear();
        // 销毁物体时要遍历 Transform
        for (int i = ScrowContent.childCount - 1; i >= 0; i--)
        {
            Destroy(ScrowContent.GetChild(i).gameObject);
        }
        base.OnExit();
    }
    // 创建房间
    public void CreateRoom()
    {
        string roomName = _inputField.text;
        // An empty name stops here, before any socket or network state changes.
        if (string.IsNullOrEmpty(roomName))
        {
            return;
        }

        // The field is reused for the host listener below, so the discovery socket is closed
        // first; isListening is reset so a later Refresh on a new discovery socket starts a
        // receive chain.
        if (udpClient != null)
        {
            udpClient.Close();
            udpClient = null;
        }
        isListening = false;

        PlayerPrefs.SetString("RoomName", roomName);
        PlayerPrefs.Save();

        // 获取本机ip地址字符串
        string localIp = GetLocalIpAddress();
        // 创建房间对象
        facade.Room = new PlayerRoom(roomName, localIp, HostPort);

        // 设置Client的连接地址和端口
        _NetworkManager.GetComponent<UnityTransport>().ConnectionData.Address = localIp;
        // Transport address and port point at this machine, matching what the announced room tells
        // clients.
        _NetworkManager.GetComponent<UnityTransport>().ConnectionData.Port = (ushort)HostPort;

        // 开启主机
        _NetworkManager.StartHost();

        // 创建 UDP服务端
        udpClient = new UdpClient(ServerPort);

        // 开启接收客户端请求
        udpClient.BeginReceive(new AsyncCallback(ReceivedClientRequest), udpClient);

        transform.GetChild(0).gameObject.SetActive(false);
        transform.GetChild(1).gameObject.SetActive(true);
        // Ready
        StartGameToggle.SetAsLastSibling();
        // The host gets the start control in its waiting state, and its own state is set to 1 so
        // it counts as ready.
        StartGameToggle.GetComponent<Image>().color = Color.blue;
        StartGameToggle.GetChild(0).GetComponent<Text>().text = "等待准备";
        facade.PlayerInfo.state = 1;
        // The host tells RoomManager it is connected right away; clients do this later in
        // NetworkManager_OnClientConnectedCallback.
        facade.GetComponent<RoomManager>().NetworkManager_Connected();
    }

    /// <summary>
    /// Answers every datagram, whatever its text, with the current facade.Room as JSON, then
    /// re-arms.
    /// </summary>
    void ReceivedClientRequest(IAsyncResult ar)
    {
        UdpClient udpClient = ar.AsyncState as UdpClient;
        // Filled by EndReceive with the requester's address and port, so each reply goes back to
        // whoever asked.
        IPEndPoint iPEndPoint = new IPEndPoint(IPAddress.Any, BroadcastPort);
        if (udpClient.Client == null)
        {
            return;
        }
        // 处理接收到的匹配请求
        byte[] receivedBytes = udpClient.EndReceive(ar, ref iPEndPoint);
        string receivedData = Encoding.ASCII.GetString(receivedBytes);
        Debug.Log($"Received data: {receivedData} from {iPEndPoint.Address}");
        // 响应客户端请求 将当前房间对象转换为JSON格式
        string JSON = JsonUtility.ToJson(facade.Room);
        byte[] responseBytes = Encoding.ASCII.GetBytes(JSON);
        udpClient.Send(responseBytes, responseBytes.Length, iPEndPoint);
        // 继续接收数据
        udpClient.BeginReceive(new AsyncCallback(ReceivedClientRequest), udpClient);
    }




    /// <summary>
    /// Returns the first IPv4 address in the DNS entry for this host name; with none it throws, and
    /// CreateRoom does not catch it.
    /// </summary>
    string GetLocalIpAddress()
    {
        var host = Dns.GetHostEntry(Dns.GetHostName());
        foreach (var ip in host.AddressList)
        {

            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                Debug.Log("Local IP Address: " + ip.ToString());
                return ip.ToString();
            }
        }
        throw new Exception("No network interfaces with an IPv4 address were found!");
    }

    public void Refresh()
    {
        IPEndPoint iPEndPoint = new IPEndPoint(IPAddress.Parse(PlayerPrefs.GetString("BroadcastAddress", "255.255.255.255")), ServerPort);
        byte[] sendBytes = Encoding.ASCII.GetBytes("Refresh");
        udpClient.Send(sendBytes, sendBytes.Length, iPEndPoint);

        if (!isListening)
        {
            udpClient.BeginReceive(new AsyncCallback(ReceiveHostCallback), udpClient);
        }
        isListening = true;
    }
    /// <summary>
    /// Pushes HallPanel and pops this panel before closing the socket; the null check keeps an
    /// already closed socket from being closed twice.
    /// </summary>
    public void BackHall()
    {
        uiMgr.PushUI(UIPanelType.HallPanel, null, null, null, false);
        uiMgr.PopPanel(UIPanelType.RoomPanel);
        if (udpClient != null)
        {
            udpClient.Close();
            udpClient = null;
        }
    }

    /// <summary>
    /// RoomManager is notified first, then the in-room view is hidden and the host or client is
    /// shut down; a fresh discovery socket is opened before facade.Room is cleared and a new
    /// Refresh is sent.
    /// </summary>
    public void BackMain()
    {
        facade.GetComponent<RoomManager>().NetworkManager_OnClientStopped(true);
        if (udpClient != null)
        {
            udpClient.Close();
            udpClient = null;
        }
        transform.GetChild(0).gameObject.SetActive(true);
        transform.GetChild(1).gameObject.SetActive(false);
        // 关闭主机
        _NetworkManager.Shutdown();
        // 继续接收房间信息
        udpClient = new UdpClient(BroadcastPort);
        udpClient.BeginReceive(new AsyncCallback(ReceiveHostCallback), udpClient);
        facade.Room = null;
        Refresh();
    }



    /// <summary>
    /// Connects as a Netcode client to the ipaddress and port of the entry whose roomId equals
    /// ChooseRoomId; with no match nothing happens.
    /// </summary>
    public void JoinRoom()
    {
        Debug.Log("JoinRoom" + serverList.Count.ToString());
        for (int i = 0; i < serverList.Count; i++)
        {
            Debug.Log("serverList[i].roomId = " + serverList[i].roomId.ToString() + " ChooseRoomId = " + ChooseRoomId.ToString());
            if (serverList[i].roomId == ChooseRoomId)
            {
                // Browsing ends here, so the discovery socket is closed.
                if (udpClient != null)
                {
                    udpClient.Close();
                    udpClient = null;
                }
                // 设置连接地址
                _NetworkManager.GetComponent<UnityTransport>().ConnectionData.Address = serverList[i].ipaddress;
                // 设置连接端口
                _NetworkManager.GetComponent<UnityTransport>().ConnectionData.Port = (ushort)serverList[i].port;

                _NetworkManager.StartClient();
                Debug.Log("JoinRoom");
                transform.GetChild(0).gameObject.SetActive(false);
                transform.GetChild(1).gameObject.SetActive(true);
                // 取消准备
                ReadyToggle.SetAsLastSibling();
                // SetIsOnWithoutNotify resets the toggle without calling Ready, so no RPC is sent
                // before the connection exists.
                ReadyToggle.GetComponent<Toggle>().SetIsOnWithoutNotify(false);
                ReadyToggle.GetComponent<Image>().color = Color.yellow;
                ReadyToggle.GetChild(0).GetComponent<Text>().text = "准备";
                // 监听链接的回调
                _NetworkManager.OnClientConnectedCallback += NetworkManager_OnClientConnectedCallback;
                return;
            }
        }
    }
    /// <summary>
    /// The IsClient check gates the work, and the handler unsubscribes itself so later connections
    /// do not run it again.
    /// </summary>
    void NetworkManager_OnClientConnectedCallback(ulong clientId)
    {
        if (IsClient)
        {
            Debug.Log("Client Connected");
            facade.GetComponent<RoomManager>().NetworkManager_Connected();
            _NetworkManager.OnClientConnectedCallback -= NetworkManager_OnClientConnectedCallback;
        }
    }

    /// <summary>
    /// Closes the socket if the panel is destroyed while it is still open.
    /// </summary>
    void OnDestroy()
    {
        if (udpClient != null)
        {
            udpClient.Close();
            udpClient = null;
        }
    }

    /// <summary>
    /// Bound to the ready toggle: updates the button look and sends 1 for ready or 0 for not ready
    /// with this player's playerId.
    /// </summary>
    public void Ready(bool state)
    {
        if (state)
        {
            ReadyToggle.GetComponent<Image>().color = Color.blue;
            ReadyToggle.GetChild(0).GetComponent<Text>().text = "取消准备";
            // 准备 send rpc
            playerReady_ServerRpc(facade.PlayerInfo.playerId, 1);
        }
        else
        {
            ReadyToggle.GetComponent<Image>().color = Color.yellow;
            ReadyToggle.GetChild(0).GetComponent<Text>().text = "准备";
            // 取消准备 send rpc
            playerReady_ServerRpc(facade.PlayerInfo.playerId, 0);
        }
    }

    /// <summary>
    /// Runs on the server for any caller, since ownership isn't required. It records the state,
    /// relays it to the other peers, and only a full room (players.Count equal to roomSize) with no
    /// player at 0 shows the start text; e.g. 4 of 4 with one at 0 stays waiting.
    /// </summary>
    [Rpc(SendTo.Server, RequireOwnership = false)]
    void playerReady_ServerRpc(int playerId, int state)
    {
        // Nothing is applied while the network is not running.
        if (NetworkManager == null || !NetworkManager.IsListening)
        {
            return;
        }
        for (int i = 0; i < facade.Room.players.Count; i++)
        {
            if (facade.Room.players[i].playerId == playerId)
            {
                facade.Room.players[i].state = state;
            }
        }
        // 状态返回客户端
        playerReady_ClientRpc(playerId, state);
        // 如果是4人
        if (facade.Room.players.Count == facade.Room.roomSize)
        {
            foreach (var player in facade.Room.players)
            {
                if (player.state == 0)
                {
                    StartGameToggle.GetComponent<Image>().color = Color.blue;
                    StartGameToggle.GetChild(0).GetComponent<Text>().text = "等待准备";
                    return;
                }
            }
            StartGameToggle.GetComponent<Image>().color = Color.yellow;
            StartGameToggle.GetChild(0).GetComponent<Text>().text = "开始游戏";
        }
        else
        {
            StartGameToggle.GetComponent<Image>().color = Color.blue;
            StartGameToggle.GetChild(0).GetComponent<Text>().text = "等待准备";
        }
    }

    /// <summary>
    /// Mirrors the server's change into each non-server peer's copy of facade.Room.
    /// </summary>
    [Rpc(SendTo.NotServer, RequireOwnership = false)]
    void playerReady_ClientRpc(int playerId, int state)
    {
        if (NetworkManager == null || !NetworkManager.IsListening)
        {
            return;
        }
        foreach (var player in facade.Room.players)
        {
            if (player.playerId == playerId)
            {
                player.state = state;
            }
        }
    }

    // 如果是玩家并且都已准备 开始游戏
    // 如果是4个玩家 并且都已准备 开始游戏
    public void StartGame(bool state)
    {
        // Stops at the first player whose state is 0, so only the players present are checked, not
        // roomSize. Otherwise it loads Main, gives each seat its character, copies the local
        // character into PlayerInfo, tells the other peers to do the same and pops the panel.
        foreach (var player in facade.Room.players)
        {
            if (player.state == 0)
            {
                Debug.Log("玩家" + player.playerName + "未准备");
                return;
            }
        }
        facade.LoadNextScene("Main");
        // 更新房间数据
        for (int i = 0; i < facade.Room.players.Count; i++)
        {
            // ATK1 and ATK2 get one character, TANK1 and TANK2 the other; any other playerId keeps
            // its Character.
            switch (facade.Room.players[i].playerId)
            {
                case (int)PlayerId.ATK1: facade.Room.players[i].Character = "小飞机"; break;
                case (int)PlayerId.TANK1: facade.Room.players[i].Character = "ikun"; break;
                case (int)PlayerId.ATK2: facade.Room.players[i].Character = "小飞机"; break;
                case (int)PlayerId.TANK2: facade.Room.players[i].Character = "ikun"; break;
            }
            if (facade.Room.players[i].playerId == facade.playerInfo.playerId)
            {
                facade.PlayerInfo.Character = facade.Room.players[i].Character;
            }
        }
        StartGame_ClientRpc();
        uiMgr.PopPanel(UIPanelType.RoomPanel);
    }
    // 客户端开始游戏
    [Rpc(SendTo.NotServer, RequireOwnership = false)]
    private void StartGame_ClientRpc()
    {
        // Each non-server peer repeats the host's scene load and character assignment on its own
        // room copy, so the same seats give the same characters everywhere.
        if (NetworkManager == null || !NetworkManager.IsListening)
        {
            return;
        }
        facade.LoadNextScene("Main");
        // 更新角色数据
        for (int i = 0; i < facade.Room.players.Count; i++)
        {
            switch (facade.Room.players[i].playerId)
            {
                case (int)PlayerId.ATK1: facade.Room.players[i].Character = "小飞机"; break;
                case (int)PlayerId.TANK1: facade.Room.players[i].Character = "ikun"; break;
                case (int)PlayerId.ATK2: facade.Room.players[i].Character = "小飞机"; break;
                case (int)PlayerId.TANK2: facade.Room.players[i].Character = "ikun"; break;
            }
            if (facade.Room.players[i].playerId == facade.playerInfo.playerId)
            {
                facade.PlayerInfo.Character = facade.Room.players[i].Character;
            }
        }
        uiMgr.PopPanel(UIPanelType.RoomPanel);
    }

    // rpc 根据当前玩家的位置移动
    public void ChangePos(int index)
    {
        // index is a seat number, the same value as playerId. The request is dropped locally when
        // any player already holds that seat; otherwise the server is asked to move this player.
        Debug.Log("交换位置" + index.ToString());
        // 没人
        for (int i = 0; i < facade.Room.players.Count; i++)
        {
            if (facade.Room.players[i].playerId == index)
            {
                Debug.Log("该位置已被玩家" + facade.Room.players[i].playerName + "占用" + index.ToString());
                return;
            }
        }
        ChangeIndex_ServerRpc(facade.PlayerInfo.playerId, index);
    }
    /// <summary>
    /// The server adds no checks of its own and relays the move to every peer, itself included.
    /// </summary>
    [Rpc(SendTo.Server, RequireOwnership = false)]
    void ChangeIndex_ServerRpc(int playerId, int index)
    {
        if (NetworkManager == null || !NetworkManager.IsListening)
        {
            return;
        }
        ChangeIndex_ClientRpc(playerId, index);
    }

    /// <summary>
    /// Each peer gives the player with the old playerId the new index; the local PlayerInfo follows
    /// when the player names match.
    /// </summary>
    [Rpc(SendTo.ClientsAndHost)]
    void ChangeIndex_ClientRpc(int playerId, int index)
    {
        if (NetworkManager == null || !NetworkManager.IsListening)
        {
            return;
        }
        Debug.Log(playerId.ToString() + "客户端交换位置" + index.ToString());
        for (int i = 0; i < facade.Room.players.Count; i++)
        {
            if (facade.Room.players[i].playerId == playerId)
            {
                facade.Room.players[i].playerId = index;
                if (facade.Room.players[i].playerName == facade.PlayerInfo.playerName)
                {
                    facade.PlayerInfo.playerId = index;
                }
                Debug.Log("位置变动" + facade.Room.players[i].playerId);
            }
        }
        // 清空所有名字
        for (int i = 0; i < teamPanel.childCount; i++)
        {
            // For slot i the name is cleared after each non-matching player and set on a match,
            // where the loop breaks. E.g. players at seats 2 and 0: slot 0 is cleared by the
            // first, then named by the second; slot 1 ends empty. With no players the labels stay
            // unchanged.
            for (int j = 0; j < facade.Room.players.Count; j++)
            {
                // 根据玩家id 设置名字
                if (facade.Room.players[j].playerId == i)
                {
                    Debug.Log("名称变动" + i);
                    teamPanel.GetChild(i).Find("name").GetComponent<Text>().text = facade.Room.players[j].playerName;
                    break;
                }
                teamPanel.GetChild(i).Find("name").GetComponent<Text>().text = null;
            }

        }

    }
}
