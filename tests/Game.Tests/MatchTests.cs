/*
 * Shared setup for match tests, plus tests of starting a game, spawning pieces, the Competition
 * panel, range tiles and A* path finding. OpenRoom creates a room as host through the UI, then
 * seats a player "B" by calling the room manager's and room panel's private server RPCs,
 * optionally moving and readying it. StartMatch opens the room alone and clicks StartGame. Piece
 * finds a spawned PlayerChoose by its NetworkObject owner, and Hearts reads heart colours in a
 * panel slot. TwoProgramsPlayAMatch instead drives a second program as client through a whole
 * match.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>Starts a match from the lobby as the host; another player's join is played as the server receives it.</summary>
public abstract class MatchTest : GameTest
{
    /// <summary>
    /// Paths of the canvas and of the room and Competition panel clones.
    /// </summary>
    protected const string Canvas = "DontDestroy/Canvas", RoomPanel = Canvas + "/RoomPanel(Clone)", Panel = Canvas + "/CompetitionPanel(Clone)";

    /// <summary>The host's room (the host at <paramref name="hostSeat"/>), with player "B" at seat <paramref name="other"/> unless -1.</summary>
    protected void OpenRoom(int other = -1, int hostSeat = 0, bool ready = true)
    {
        // Ten frames before the first click and 31 before StartRoom let each panel appear before
        // it is clicked.
        Frames(10);
        Run($"click {Canvas}/EnterPanel(Clone)");
        Frames(31);
        Run($"click {Canvas}/HallPanel(Clone)/StartRoom", $"type {RoomPanel}/CreateRoom/InputField (Legacy) alpha", $"click {RoomPanel}/CreateRoom/CreateRoom");
        // A host off seat 0 moves by clicking the target seat, as a player does.
        if (hostSeat != 0) Run($"click {RoomPanel}/Room/team/{hostSeat}");
        if (other < 0) return;
        // B always joins with client id 1 and lands in the first free seat; ChangeIndex moves it
        // when that seat is not the one asked for.
        Call<RoomManager>("PlayerJoin_ServerRpc", JsonUtility.ToJson(new PlayerInfo { clientId = 1, playerName = "B" }));
        int seat = Facade.Room.players.Single(p => p.clientId == 1).playerId;
        if (seat != other) Call<RoomPanelPanel>("ChangeIndex_ServerRpc", seat, other);
        // Readying addresses the requested seat, which B now holds; ready only matters when a
        // second player is seated.
        if (ready) Call<RoomPanelPanel>("playerReady_ServerRpc", other, 1);
    }

    /// <summary>Opens the room alone, starts the game and lets the host's piece spawn.</summary>
    protected void StartMatch(int hostSeat = 0)
    {
        // With no second player StartGame proceeds at once, and ten frames let the host's piece
        // spawn.
        OpenRoom(-1, hostSeat);
        Run($"click {RoomPanel}/Room/StartGame");
        Frames(10);
    }

    protected static void Call<T>(string rpc, params object[] args) where T : Component =>
        typeof(T).GetMethod(rpc, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Object.FindAnyObjectByType<T>(), args);

    protected static Transform Piece(ulong owner) => Object.FindObjectsByType<PlayerChoose>(FindObjectsSortMode.None)
        .Single(p => p.GetComponent<NetworkObject>().OwnerClientId == owner).transform;

    /// <summary>The heart colours in a player slot of the Competition panel ("MyInfos", "other/p3").</summary>
    protected static Color[] Hearts(string slot) =>
        Children(Find($"{Panel}/{slot}/HealthyBar").transform).Select(h => h.GetComponent<Image>().color).ToArray();

    /// <summary>
    /// Direct children of a transform in index order.
    /// </summary>
    protected static IEnumerable<Transform> Children(Transform t) => Enumerable.Range(0, t.childCount).Select(t.GetChild);
}

public class MatchTests : MatchTest
{
    [Fact]
    public void StartGameWaitsUntilEveryPlayerIsReady()
    {
        // B sits in seat 1 and is not ready: StartGame logs a message naming B, and the room panel
        // stays open.
        OpenRoom(1, ready: false);
        Run($"click {RoomPanel}/Room/StartGame");
        Assert.Contains("玩家B未准备", Log);
        Assert.True(Facade.IsOpen(UIPanelType.RoomPanel));
        Assert.False(Facade.IsOpen(UIPanelType.MutipleLoad));

        Call<RoomPanelPanel>("playerReady_ServerRpc", 1, 1);
        Run($"click {RoomPanel}/Room/StartGame");
        Assert.True(Facade.IsOpen(UIPanelType.MutipleLoad));
        Frames(10);
        // Ten frames are enough for the scene's Ground to exist.
        Assert.NotNull(Find("Ground"));
        Assert.True(Facade.IsOpen(UIPanelType.MutipleLoad)); // B has not loaded Main: nothing spawns
        Assert.Empty(Object.FindObjectsByType<PlayerChoose>(FindObjectsSortMode.None));
    }

    [Fact]
    public void StartGameOpensTheLoadingPanelAndTheBattleMusic()
    {
        OpenRoom();
        Run($"click {RoomPanel}/Room/StartGame");
        Assert.False(Facade.IsOpen(UIPanelType.RoomPanel));
        Assert.True(Facade.IsOpen(UIPanelType.MutipleLoad));
        Assert.Equal("正在进入：“战场”", Find<Text>(Canvas + "/MutipleLoad(Clone)/Scene").text);
        Slider slider = Find<Slider>(Canvas + "/MutipleLoad(Clone)/Slider");
        Frames(1);
        float before = slider.value;
        Frames(1);
        // Two single frames, with the slider starting at 0 or more and rising by at least 0.1
        // between them.
        Assert.InRange(before, 0, slider.value - 0.1f);
        // The music comes from an AudioSource on the DontDestroy object.
        AudioSource music = Find<AudioSource>("DontDestroy");
        Assert.Equal("战斗bgm(小提琴1)", music.clip.name);
        Assert.True(music.isPlaying);
    }

    [Fact]
    public void TwoProgramsPlayAMatch()
    {
        using var b = new OtherProgram();
        OpenRoom(-1, 2); // the host sits after the player who joins
        b.Send("wait 1", $"click {Canvas}/EnterPanel(Clone)", "wait 1", $"click {Canvas}/HallPanel(Clone)/StartRoom", "wait 1",
            $"click {RoomPanel}/CreateRoom/RoomList/Viewport/Content/RoomPrefab(Clone)", $"click {RoomPanel}/CreateRoom/JoinRoom", "wait 1",
            $"click {RoomPanel}/Room/Ready", "wait 1");
        // Waits up to 20 for both players to be present and ready. B took seat 0, the first free
        // one while the host sits at 2.
        Assert.True(Until(() => Facade.Room.players.Count == 2 && Facade.Room.players.All(p => p.state == 1), 20));
        Assert.Equal(0, Facade.Room.players.Single(p => p.clientId == 1).playerId);
        Facade.Room.players.Reverse(); // joins may reach the server out of connection order
        Run($"click {RoomPanel}/Room/StartGame");
        b.Send("wait 3");
        Assert.True(Until(() => Object.FindObjectsByType<PlayerChoose>(FindObjectsSortMode.None).Length == 2, 10));
        // The host's piece at seat 2 spawns at (6, -1), and B's at seat 0 spawns at (1, -6), the
        // same tile the host uses from seat 0 in PlayTests.
        Assert.Equal((new Vector3(6, 0.51f, -1), true), (Piece(0).position, Piece(0).GetComponent<NetworkObject>().IsOwner));
        Assert.Equal((new Vector3(1, 0.51f, -6), false), (Piece(1).position, Piece(1).GetComponent<NetworkObject>().IsOwner));
        // Slot p1 shows B's seat 0 with three red hearts.
        Assert.Equal(new[] { Color.red, Color.red, Color.red }, Hearts("other/p1"));
        Assert.True(b.Shows("", "小飞机(Clone) (6.00, 0.51, -1.00)"));
        Assert.True(b.Printed("RoadScope (1.00, 0.51, -6.00)")); // its own piece's tiles

        // Both walk two steps, twice: the other program's walk is seen here.
        b.Send("key Q", "mouse 3 -6", "press 0", "up Q", "wait 4.5", "key Q", "mouse 3 -4", "press 0", "up Q", "wait 2");
        // The host walks from (6, -1) to (4, -1), and B walks from (1, -6) to (3, -6).
        Run("key Q", "mouse 4 -1", "press 0", "up Q");
        Assert.True(Until(() => Piece(1).position == new Vector3(3, 0.51f, -6), 10));
        // A Q count back at 2 means the move charges have returned before the second walk.
        Assert.True(Until(() => Find<Text>(Panel + "/MyInfos/Q/Count").text == "2", 10));
        Run("key Q", "mouse 4 -3", "press 0", "up Q");
        Assert.True(Until(() => Piece(1).position == new Vector3(3, 0.51f, -4) && Piece(0).position == new Vector3(4, 0.51f, -3), 15));

        // Three hits kill; the other program sends Born after its second.
        for (int hits = 1; hits <= 3; hits++)
        {
            // Each shot waits for a W charge, then aims at B's tile (3, -4), next to the host at
            // (4, -3).
            Assert.True(Until(() => Find<Text>(Panel + "/MyInfos/W/Count").text != "0", 10));
            Frames(5);
            Run("key W", "mouse 3 -4", "press 0", "up W");
            Assert.True(Until(() => Hearts("other/p1").Count(c => c == Color.gray) == hits));
            // After the first hit, B's own health bar shows a grey heart, the colour of
            // Color.gray.
            if (hits == 1) Assert.True(b.Shows(Panel + "/MyInfos/HealthyBar", "0.500, 0.500, 0.500"));
        }
        // Dead, B's model is hidden and the piece is back on its start tile, with the Orange fill
        // at 0.25.
        Assert.False(Piece(1).GetChild(0).gameObject.activeSelf);
        Assert.Equal(new Vector3(1, 0.51f, -6), Piece(1).position);
        Assert.Equal(0.25f, Find<Image>(Panel + "/Compete/Orange/color").fillAmount);
        b.Send("wait 2");
        Assert.True(Until(() => Piece(1).GetChild(0).gameObject.activeSelf, 5));

        for (int i = 0; i < 8; i++) NetworkMgr.Instance.OnGameState_ServerRPC(1, GameState.AddScore); // the other player's commits
        // Eight scores bring up the End panel, and both programs show the same text.
        Assert.Equal("粉方胜利！", Find<Text>(Canvas + "/End(Clone)/Text").text);
        Assert.True(b.Shows(Canvas + "/End(Clone)/Text", "粉方胜利！"));
        Run($"click {Canvas}/End(Clone)/BackMenu");
        b.Send("wait 1");
        // BackMenu on the host disconnects the client.
        Assert.True(Until(() => b.Printed("Disconnected from the server"), 5));
    }

    [Fact]
    public void OwnPieceOpensTheCompetitionPanel()
    {
        StartMatch();
        Assert.True(Facade.IsOpen(UIPanelType.CompetitionPanel));
        Assert.Equal(new[] { Color.red, Color.red, Color.red }, Hearts("MyInfos"));
        Assert.Equal("2", Find<Text>(Panel + "/MyInfos/Q/Count").text);
        Assert.Equal("2", Find<Text>(Panel + "/MyInfos/W/Count").text);
        Assert.Equal("小飞机", Find<Image>(Panel + "/MyInfos/headshot/Image").sprite.name);
        Assert.Null(Find(Panel + "/other/p1")); // the host's own seat
        // Seat 2's slot exists but has no hearts because the seat is empty.
        Assert.Empty(Hearts("other/p3"));

        NetworkMgr.Instance.OnSceneEvent_ServerRPC(0, (int)SceneType.MAIN); // Main reported again
        Frames(2);
        // A repeated Main report spawns no second piece.
        Assert.Single(Object.FindObjectsByType<PlayerChoose>(FindObjectsSortMode.None));
    }

    [Fact]
    public void OwnPieceSeatsItsRangeTilesOnTheGround()
    {
        StartMatch();
        Transform[] tiles = Children(Find("RoadScope").transform).ToArray();
        Assert.Equal(25, tiles.Count(t => t.CompareTag("RoadScope"))); // move range 3
        Assert.Equal(13, tiles.Count(t => t.CompareTag("AttackScope"))); // attack range 3, its own tile included
        foreach (Transform t in tiles)
        {
            // (1, -5) is the only obstacle, and (0, -5) sits one unit higher, at 1.51 instead of
            // 0.51.
            var (x, z) = (Mathf.Round(t.position.x), Mathf.Round(t.position.z));
            Assert.Equal((x, z) == (1, -5), t.GetComponent<ScopeEffect>().IsObstacle);
            if ((x, z) != (1, -5)) Assert.Equal((x, z) == (0, -5) ? 1.51 : 0.51, t.position.y, 3);
        }
    }

    [Fact]
    public void FindPathOnTheRangeTilesGoesAroundTheHole()
    {
        StartMatch();
        // (0, 0, 1) lies one tile north of the piece's start, on the hole at (1, -5). The five
        // points skip it, and each is one unit from the last.
        List<Vector3> path = Piece(0).GetComponent<AstarCompute>().FindPath(Vector3.zero, new Vector3(0, 0, 2));
        Assert.Equal(5, path.Count);
        Assert.DoesNotContain(new Vector3(0, 0, 1), path);
        for (int i = 1; i < path.Count; i++) Assert.Equal(1, (path[i] - path[i - 1]).magnitude, 3);
    }

    [Fact]
    public void FindPathTakesTheFewestStepsAndIsNullWhenWalledOff()
    {
        // Builds a bare 5 by 3 grid keyed by position in scopeDic, keeping each ScopeEffect by (x,
        // z) so obstacles can be toggled.
        var astar = new GameObject("A*").AddComponent<AstarCompute>();
        var tiles = new Dictionary<(int, int), ScopeEffect>();
        for (int x = 0; x < 5; x++)
            for (int z = 0; z < 3; z++)
                astar.scopeDic[new Vector3(x, 0, z)] = (tiles[(x, z)] = new GameObject().AddComponent<ScopeEffect>()).gameObject;
        tiles[(2, 0)].IsObstacle = tiles[(2, 1)].IsObstacle = true;
        Assert.Equal(9, astar.FindPath(Vector3.zero, new Vector3(4, 0, 0)).Count); // 4 across, 2 up and 2 down around the wall

        // Blocking (2, 2) closes the wall's last gap, so FindPath returns null.
        tiles[(2, 2)].IsObstacle = true;
        Assert.Null(astar.FindPath(Vector3.zero, new Vector3(4, 0, 0)));
    }
}
