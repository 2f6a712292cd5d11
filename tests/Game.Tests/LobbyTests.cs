/*
 * Drives the lobby UI through Run commands (click, type) and checks the room list, room creation,
 * joining, the ready toggle, seating and both back buttons. The other side is played in three
 * ways: raw UDP sockets, a second running program, or private server RPCs invoked through
 * reflection. Sockets bound to 7778 play a room host that answers the list's "Refresh" request,
 * and answers sent to loopback 7777 reach the list directly. OpenRoomPanel must run before any
 * path under the room panel exists. CreateRoom builds on it and makes this program the host.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>Issue 3: lobby, room list, create, join, ready, seats, back; the other side is played with sockets.</summary>
public class LobbyTests : GameTest
{
    /// <summary>
    /// Prefix of the room panel clone that every other path is built on, so it ends in a slash.
    /// </summary>
    const string Panel = "DontDestroy/Canvas/RoomPanel(Clone)/";
    /// <summary>
    /// Seats are children named by index under team, so Seat + 2 + "/name" is the name text of seat
    /// 2; the tests use indices 0 to 3.
    /// </summary>
    const string Seat = Panel + "Room/team/";
    /// <summary>
    /// Room answers sent here reach the room list without a Refresh exchange, as
    /// AnAnswerWithTheSameIdRenamesItsEntryAndAnotherIdAddsOne shows.
    /// </summary>
    static readonly IPEndPoint List = new IPEndPoint(IPAddress.Loopback, 7777);

    static NetworkManager Net => Find<NetworkManager>("DontDestroy/NetworkManager");
    /// <summary>
    /// One child per listed room, so childCount is the number of rooms in the list.
    /// </summary>
    static Transform Content => Find(Panel + "CreateRoom/RoomList/Viewport/Content").transform;
    /// <summary>
    /// Reads the name text from the first child of the i-th list entry.
    /// </summary>
    static string Entry(int i) => Content.GetChild(i).GetChild(0).GetComponent<Text>().text;
    static string Label(string path) => Find<Text>(path).text;

    /// <summary>
    /// Walks from the enter panel through the hall to the room list: one frame lets the enter panel
    /// exist, and StartRoom is clicked only once the hall panel reports open.
    /// </summary>
    void OpenRoomPanel()
    {
        Frames(1);
        Run("click DontDestroy/Canvas/EnterPanel(Clone)");
        Until(() => Facade.IsOpen(UIPanelType.HallPanel));
        Run("click DontDestroy/Canvas/HallPanel(Clone)/StartRoom");
    }

    /// <summary>
    /// Opens the room list and creates a room through the UI; the tests then expect this program to
    /// be the host.
    /// </summary>
    void CreateRoom(string name)
    {
        OpenRoomPanel();
        Run("type " + Panel + "CreateRoom/InputField (Legacy) " + name, "click " + Panel + "CreateRoom/CreateRoom");
    }

    /// <summary>A room host's discovery answer, sent to the given end point.</summary>
    static void Answer(UdpClient udp, IPEndPoint to, int id, string name, string ip = "127.0.0.1", int port = 7779)
    {
        // The answer is the room as JsonUtility JSON in ASCII, the same form
        // TheHostAnswersRefreshWithItsRoom reads back from a real host. By default it points at
        // loopback port 7779.
        var room = new PlayerRoom { roomId = id, roomName = name, ipaddress = ip, port = port };
        byte[] bytes = Encoding.ASCII.GetBytes(JsonUtility.ToJson(room));
        udp.Send(bytes, bytes.Length, to);
    }

    /// <summary>Plays a host on port 7778: waits for "Refresh" and answers its sender with a room.</summary>
    static void AnswerRefresh(UdpClient host, int id, string name)
    {
        // Checks Available first, so the blocking Receive below runs only once a datagram is
        // queued; if none comes within Until's wait, the assert fails instead of hanging.
        Assert.True(Until(() => host.Available > 0));
        IPEndPoint from = null;
        Assert.Equal("Refresh", Encoding.ASCII.GetString(host.Receive(ref from)));
        // Replies to whatever end point the Refresh came from.
        Answer(host, from, id, name);
    }

    /// <summary>
    /// Runs a private instance method by name, so RPC bodies execute directly in this program as if
    /// the server had received them. An unknown name gives a null MethodInfo, and the Invoke call
    /// then throws.
    /// </summary>
    static void Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);

    /// <summary>Another player's join, as the server receives it.</summary>
    static void Join(ulong client, string name)
    {
        // The client id is narrowed to int because PlayerInfo stores it that way; the RPC takes
        // the player as JSON.
        Call(Facade.GetComponent<RoomManager>(), "PlayerJoin_ServerRpc",
            JsonUtility.ToJson(new PlayerInfo { clientId = (int)client, playerName = name }));
    }

    [Fact]
    public void StartRoomOpensTheRoomListAndClosesTheLobby()
    {
        OpenRoomPanel();
        Assert.True(Facade.IsOpen(UIPanelType.RoomPanel));
        Assert.False(Facade.IsOpen(UIPanelType.HallPanel));
        Assert.NotNull(Find(Panel + "CreateRoom"));
        // Room appears only after a room is created or joined.
        Assert.Null(Find(Panel + "Room"));
    }

    [Fact]
    public void CreateRoomWithoutANameDoesNothing()
    {
        OpenRoomPanel();
        // The stored name is saved so the test can show that a click with an empty field leaves it
        // untouched.
        string saved = PlayerPrefs.GetString("RoomName");
        Run("click " + Panel + "CreateRoom/CreateRoom");
        Assert.False(Net.IsListening);
        Assert.Null(Find(Panel + "Room"));
        Assert.Equal(saved, PlayerPrefs.GetString("RoomName"));
        using var udp = new UdpClient();
        // An answer still reaches the list afterwards, so the refused create left the listener
        // running.
        Answer(udp, List, 1234, "alpha");
        Assert.True(Until(() => Content.childCount == 1), "the list no longer hears rooms");
    }

    [Fact]
    public void CreateRoomStartsTheHostAndSeatsItsPlayer()
    {
        // Cleared first, so the later equality proves CreateRoom wrote the name.
        PlayerPrefs.SetString("RoomName", "");
        CreateRoom("alpha");
        Assert.True(Net.IsHost);
        Assert.Equal("alpha", PlayerPrefs.GetString("RoomName"));
        Assert.Null(Find(Panel + "CreateRoom"));
        // This is the same label text that TheHostMayStartOnlyWhenFourPlayersAreReady expects
        // until every joined seat is ready.
        Assert.Equal("等待准备", Label(Panel + "Room/StartGame/Text"));
        Assert.NotNull(Facade.PlayerInfo.playerName);
        // The host takes seat 0.
        Assert.Equal(Facade.PlayerInfo.playerName, Label(Seat + "0/name"));
    }

    [Fact]
    public void TheHostAnswersRefreshWithItsRoom()
    {
        CreateRoom("alpha");
        // Binds 7777 and sends Refresh from it to the host's 7778; the host answers this sender.
        using var b = new UdpClient(7777);
        byte[] refresh = Encoding.ASCII.GetBytes("Refresh");
        b.Send(refresh, refresh.Length, new IPEndPoint(IPAddress.Loopback, 7778));
        Assert.True(Until(() => b.Available > 0));
        IPEndPoint from = null;
        PlayerRoom room = JsonUtility.FromJson<PlayerRoom>(Encoding.ASCII.GetString(b.Receive(ref from)));
        // One tuple assert checks the name, the id of the host's own room and port 7779.
        Assert.Equal(("alpha", Facade.Room.roomId, 7779), (room.roomName, room.roomId, room.port));
        // The advertised address equals the transport's connection address.
        Assert.Equal(Find<UnityTransport>("DontDestroy/NetworkManager").ConnectionData.Address, room.ipaddress);
    }

    [Fact]
    public void RefreshListsTheAnsweringRoomOnce()
    {
        // Bound before the panel opens, because opening it sends the Refresh that AnswerRefresh
        // waits for.
        using var a = new UdpClient(7778);
        OpenRoomPanel();
        AnswerRefresh(a, 1234, "alpha");
        Assert.True(Until(() => Content.childCount == 1));
        Run("click " + Panel + "CreateRoom/Refresh");
        AnswerRefresh(a, 1234, "alpha");
        // Waits for the log line the list writes for the repeated answer, then gives two frames
        // for any extra entry to appear before counting.
        Assert.True(Until(() => Log.Contains("重复")));
        Frames(2);
        Assert.Equal(1, Content.childCount);
        Assert.Equal("alpha", Entry(0));
    }

    [Fact]
    public void AnAnswerWithTheSameIdRenamesItsEntryAndAnotherIdAddsOne()
    {
        OpenRoomPanel();
        using var udp = new UdpClient();
        // Id 1234 is listed first; sending the same id again renames that entry in place, and id
        // 5678 appends after it.
        Answer(udp, List, 1234, "alpha");
        Assert.True(Until(() => Content.childCount == 1));
        Answer(udp, List, 1234, "beta");
        Assert.True(Until(() => Entry(0) == "beta"));
        Answer(udp, List, 5678, "gamma");
        Assert.True(Until(() => Content.childCount == 2));
        Assert.Equal(("beta", "gamma"), (Entry(0), Entry(1)));
    }

    [Fact]
    public void JoiningTheRoomOfAnotherProgramSeatsBothAndReadyAndBackMainReachIt()
    {
        // Another instance of the game acts as host. Each Send step runs there, and Printed and
        // Shows are checked against that program.
        using var a = new OtherProgram();
        a.Send("wait 1", "click DontDestroy/Canvas/EnterPanel(Clone)", "wait 1", "click DontDestroy/Canvas/HallPanel(Clone)/StartRoom",
            "wait 0.5", "type " + Panel + "CreateRoom/InputField (Legacy) alpha", "click " + Panel + "CreateRoom/CreateRoom", "wait 0.5");
        // Waits up to 20 for the other program to print its join, meaning it has seated itself as
        // host.
        Assert.True(Until(() => a.Printed("PlayerJoin_ServerRpc!1"), 20));
        OpenRoomPanel();
        Assert.True(Until(() => Content.childCount == 1));
        Assert.Equal("alpha", Entry(0));
        Run("click " + Panel + "CreateRoom/JoinRoom");
        // JoinRoom with no entry selected does nothing.
        Assert.Null(Find(Panel + "Room")); // no room chosen
        Run("click " + Panel + "CreateRoom/RoomList/Viewport/Content/RoomPrefab(Clone)", "click " + Panel + "CreateRoom/JoinRoom");
        Assert.True(Net.IsClient && !Net.IsHost);
        Assert.Equal("准备", Label(Panel + "Room/Ready/Text"));
        a.Send("wait 3");
        Assert.True(Until(() => Facade.Room.players.Count == 2, 5));
        string me = Facade.PlayerInfo.playerName, host = Facade.Room.players.Single(p => p.clientId == 0).playerName;
        // The joiner gets client id 1 and seat 1, the first free seat after the host's seat 0.
        Assert.Equal(1, Facade.PlayerInfo.clientId);
        Assert.Equal((host, me), (Label(Seat + "0/name"), Label(Seat + "1/name")));
        // The host's own UI shows this player's name in seat 1.
        Assert.True(a.Shows(Seat + "1/name", $"text=\"{me}\""));

        Run("click " + Panel + "Room/Ready");
        Assert.Equal("取消准备", Label(Panel + "Room/Ready/Text"));
        a.Send("wait 2");
        // Ready state 1 shows up in the server's copy of the room after the round trip.
        Assert.True(Until(() => Facade.Room.players.Single(p => p.playerName == me).state == 1));

        Run("click " + Panel + "Room/BackMain");
        Assert.False(Net.IsListening);
        // Leaving empties the joiner's seat on the host.
        Assert.True(a.Shows(Seat + "1/name", "text=\"\""));

        Run("click " + Panel + "CreateRoom/JoinRoom"); // the same room again, ready from the last time
        // The toggle starts off again, although the previous connection left this player ready.
        Assert.False(Find(Panel + "Room/Ready").GetComponent<Toggle>().isOn);
        a.Send("wait 3");
        // Room stays null until the join completes, hence the null-conditional.
        Assert.True(Until(() => Facade.Room?.players.Count == 2, 5));
        me = Facade.PlayerInfo.playerName; // a new name each connection
        Run("click " + Panel + "Room/Ready");
        Assert.Equal("取消准备", Label(Panel + "Room/Ready/Text"));
        a.Send("wait 2");
        Assert.True(Until(() => Facade.Room.players.Single(p => p.playerName == me).state == 1));
        Run("click " + Panel + "Room/Ready");
        Assert.Equal("准备", Label(Panel + "Room/Ready/Text"));
        a.Send("wait 2");
        // A second click on Ready returns the state to 0.
        Assert.True(Until(() => Facade.Room.players.Single(p => p.playerName == me).state == 0));

        Net.Shutdown(); // the game closes without BackMain: the host frees the seat all the same
        Assert.True(a.Shows(Seat + "1/name", "text=\"\""));
    }

    [Fact]
    public void TheHostMayStartOnlyWhenFourPlayersAreReady()
    {
        CreateRoom("alpha");
        var panel = Find<RoomPanelPanel>("DontDestroy/Canvas/RoomPanel(Clone)");
        // Seats 1 to 3 join and are readied one by one. The label changes only after the third,
        // and no ready call is made for the host's seat 0.
        for (int seat = 1; seat <= 3; seat++)
        {
            Assert.Equal("等待准备", Label(Panel + "Room/StartGame/Text"));
            Join((ulong)seat, "p" + seat);
            Assert.Equal("p" + seat, Label(Seat + seat + "/name"));
            Call(panel, "playerReady_ServerRpc", seat, 1);
        }
        Assert.Equal("开始游戏", Label(Panel + "Room/StartGame/Text"));
        // Un-readying seat 2 brings the waiting label back and sets that player's state to 0.
        Call(panel, "playerReady_ServerRpc", 2, 0);
        Assert.Equal("等待准备", Label(Panel + "Room/StartGame/Text"));
        Assert.Equal(0, Facade.Room.players.Find(p => p.playerId == 2).state);

        Join(4, "p4"); // the room is full
        Assert.Equal(4, Facade.Room.players.Count);
        // A fifth join is refused: the count stays 4 and the seats are still 0 to 3.
        Assert.Equal(new[] { 0, 1, 2, 3 }, Facade.Room.players.Select(p => p.playerId).OrderBy(id => id));
    }

    [Fact]
    public void ChangePosToAFreeSeatMovesTheName()
    {
        CreateRoom("alpha");
        string me = Facade.PlayerInfo.playerName;
        // Clicking an empty seat moves the host there, clears seat 0 and sets its playerId to 2.
        Run("click " + Seat + "2");
        Assert.Equal(me, Label(Seat + "2/name"));
        Assert.True(string.IsNullOrEmpty(Label(Seat + "0/name")));
        Assert.Equal(2, Facade.PlayerInfo.playerId);
    }

    [Fact]
    public void AJoiningPlayerTakesTheFirstFreeSeatAndThatSeatIsNotTaken()
    {
        CreateRoom("alpha");
        string me = Facade.PlayerInfo.playerName;
        Run("click " + Seat + "2");
        // Joining twice with the same client id adds one player. That player takes seat 0, the
        // first free seat once the host sits at 2.
        Join(1, "5555");
        Join(1, "5555");
        Assert.Equal(2, Facade.Room.players.Count);
        Assert.Equal("5555", Label(Seat + "0/name"));
        // Clicking an occupied seat logs a message naming its occupant and moves nobody.
        Run("click " + Seat + "0");
        Assert.Contains("该位置已被玩家5555占用", Log);
        Assert.Equal(2, Facade.PlayerInfo.playerId);
        Assert.Equal(("5555", me), (Label(Seat + "0/name"), Label(Seat + "2/name")));
    }

    [Fact]
    public void BackHallReturnsToTheLobbyAndASecondVisitListsRoomsAgain()
    {
        OpenRoomPanel();
        Run("click " + Panel + "CreateRoom/BackHall");
        Assert.True(Facade.IsOpen(UIPanelType.HallPanel));
        Assert.False(Facade.IsOpen(UIPanelType.RoomPanel));
        // Bound before StartRoom, whose Refresh on the second visit must reach it.
        using var a = new UdpClient(7778);
        Run("click DontDestroy/Canvas/HallPanel(Clone)/StartRoom");
        AnswerRefresh(a, 1234, "alpha");
        Assert.True(Until(() => Content.childCount == 1));
    }

    [Fact]
    public void BackMainLeavesTheRoomShutsTheHostDownAndListsRoomsAgain()
    {
        CreateRoom("alpha");
        // The room reference is kept because Facade.Room is null after leaving; its player list
        // must be emptied.
        PlayerRoom room = Facade.Room;
        Run("click " + Panel + "Room/BackMain");
        Assert.Empty(room.players);
        Assert.False(Net.IsListening);
        Assert.Null(Facade.Room);
        Assert.NotNull(Find(Panel + "CreateRoom"));
        Assert.Null(Find(Panel + "Room"));
        // A Refresh after BackMain still reaches 7778, so the list works again once the host has
        // shut down.
        using var a = new UdpClient(7778);
        Run("click " + Panel + "CreateRoom/Refresh");
        AnswerRefresh(a, 1234, "beta");
        Assert.True(Until(() => Content.childCount == 1));
    }
}
