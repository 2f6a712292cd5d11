/*
 * Plays menu and match flows through host commands and checks three things: the return from a
 * finished match to the lobby, a second match that starts like the first, and the facade's panel
 * stack calls. Each test clicks panel paths under the kept canvas, steps frames and then asserts
 * on open panels, audio, network state and the loading slider. GameTest sets up a fresh engine
 * with Menu loaded before each test.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class EndTests : GameTest
{
    /// <summary>
    /// Panels are instantiated under this canvas, which outlives scene loads, so every clickable
    /// path starts here.
    /// </summary>
    const string C = "DontDestroy/Canvas/";

    /// <summary>
    /// One frame lets Start open the Enter panel, and the click on it leads to the lobby; the 31
    /// frames are the time the tests below allow before HallPanel's buttons are clicked.
    /// </summary>
    void OpenLobby()
    {
        Frames(1);
        Run("click " + C + "EnterPanel(Clone)");
        Frames(31);
    }

    // From the lobby: room "alpha", the host takes the seat, StartGame; the match runs.
    void PlayMatch(int seat)
    {
        Run("click " + C + "HallPanel(Clone)/StartRoom",
            "type " + C + "RoomPanel(Clone)/CreateRoom/InputField (Legacy) alpha",
            "click " + C + "RoomPanel(Clone)/CreateRoom/CreateRoom");
        // The host starts in seat 0, so a team button is clicked only for another seat; the check
        // at the end confirms that playerId follows the choice.
        if (seat != 0) Run("click " + C + "RoomPanel(Clone)/Room/team/" + seat);
        Run("click " + C + "RoomPanel(Clone)/Room/StartGame");
        Frames(10);
        Assert.True(Facade.IsOpen(UIPanelType.CompetitionPanel));
        Assert.Equal(seat, Facade.PlayerInfo.playerId);
    }

    [Fact]
    public void BackMenuLoadsTheLobbyAndResetsTheMatch()
    {
        OpenLobby();
        PlayMatch(2);
        // Calling the server RPC directly with End finishes the match without any play.
        NetworkMgr.Instance.OnGameState_ServerRPC(0, GameState.End);
        Assert.True(Facade.IsOpen(UIPanelType.End));

        Run("click " + C + "End(Clone)/BackMenu");
        Assert.True(Facade.IsOpen(UIPanelType.Load));
        Assert.Equal("正在进入：“大厅”", Find<Text>(C + "Load(Clone)/Scene").text);
        AudioSource music = Facade.GetComponent<AudioSource>();
        Assert.Equal("开场剧情bgm", music.clip.name);
        Assert.True(music.isPlaying);
        Assert.False(Facade.IsOpen(UIPanelType.CompetitionPanel));
        Assert.False(Facade.IsOpen(UIPanelType.End));
        // All of these resets are already visible on the click itself, before the lobby scene has
        // finished loading.
        Assert.Equal(1, Time.timeScale);
        Assert.Null(Facade.PlayerInfo.Character);
        Assert.Equal(0, Facade.PlayerInfo.playerId);
        Assert.Null(Facade.Room);
        Assert.False(NetworkManager.Singleton.IsListening);
        Assert.Empty(NetworkManager.Singleton.SpawnManager.SpawnedObjects);

        Slider slider = Find<Slider>(C + "Load(Clone)/Slider");
        var progress = new List<float>();
        // The loop is capped at 60 frames, so a load that never opens HallPanel fails the test
        // instead of hanging it; the slider is sampled once per frame.
        while (!Facade.IsOpen(UIPanelType.HallPanel) && progress.Count < 60)
        {
            Frames(1);
            progress.Add(slider.value);
        }
        // At least one sample strictly between 0 and 1 shows that the slider moves through the
        // load rather than jumping to the end.
        Assert.Contains(progress, p => p > 0 && p < 1);
        Assert.Null(Find("Timer")); // the Main scene is gone, pieces with it
        Assert.Empty(Object.FindObjectsByType<PlayerChoose>(FindObjectsSortMode.None));
        Assert.True(Facade.IsOpen(UIPanelType.Load)); // closes after the load
        Frames(1);
        Assert.False(Facade.IsOpen(UIPanelType.Load));
        Assert.Equal(1, slider.value);
    }

    [Fact]
    public void SecondMatchRunsAsTheFirst()
    {
        OpenLobby();
        PlayMatch(2);
        Transform hearts = Find(C + "CompetitionPanel(Clone)/MyInfos/HealthyBar").transform;
        int fullHearts = hearts.childCount;
        // Eight AddScore states end the match on their own, as the End check that follows shows.
        for (int i = 0; i < 8; i++) NetworkMgr.Instance.OnGameState_ServerRPC(0, GameState.AddScore);
        Assert.True(Facade.IsOpen(UIPanelType.End));
        Run("click " + C + "End(Clone)/BackMenu");
        Frames(10);
        Assert.True(Facade.IsOpen(UIPanelType.HallPanel));

        PlayMatch(0);
        // The heart count equals the first match's full count, so health is rebuilt for the new
        // match rather than carried over.
        Assert.Equal(fullHearts, hearts.childCount);
        Assert.Equal(0, Find<Image>(C + "CompetitionPanel(Clone)/Compete/Orange/color").fillAmount);
        Assert.True(Find(C + "CompetitionPanel(Clone)/other").transform.Find("p3").gameObject.activeSelf); // the seat of the first match
        NetworkObject piece = Assert.Single(NetworkManager.Singleton.SpawnManager.SpawnedObjects.Values);
        // With seat 0 the only spawned piece is the host's own, placed at this spawn point.
        Assert.Equal(new Vector3(1, 0.51f, -6), piece.transform.position);
        Assert.True(piece.IsOwner);
        NetworkMgr.Instance.OnGameState_ServerRPC(0, GameState.End);
        Assert.True(Facade.IsOpen(UIPanelType.End));
        Run("click " + C + "End(Clone)/BackMenu");
        Frames(10);
        Assert.True(Facade.IsOpen(UIPanelType.HallPanel));
        Assert.False(Facade.IsOpen(UIPanelType.Load));
    }

    [Fact]
    public void PushUiSetsTextAndAddsOneCloseButtonThatClosesItsPanelWithAClick()
    {
        Frames(1);
        // End is pushed twice with HallPanel between them, yet the check below finds only one
        // Close(Clone) child.
        Facade.PushUI(UIPanelType.End, null, "平局", null, true);
        Facade.PushUI(UIPanelType.HallPanel);
        Facade.PushUI(UIPanelType.End, null, "平局", null, true);
        Transform end = Find(C + "End(Clone)").transform;
        Assert.Equal("平局", end.Find("Text").GetComponent<Text>().text);
        Assert.Single(Enumerable.Range(0, end.childCount), i => end.GetChild(i).name == "Close(Clone)");

        AudioSource ui = Find<AudioSource>("DontDestroy/Canvas");
        Run("click " + C + "End(Clone)/Close(Clone)");
        Assert.False(Facade.IsOpen(UIPanelType.End));
        Assert.True(Facade.IsOpen(UIPanelType.HallPanel));
        // Closing End uncovers the panels beneath it; Enter is still open because the first
        // frame's Start pushed it.
        Assert.True(Facade.IsOpen(UIPanelType.Enter));
        Assert.Equal("click", ui.clip.name);
        Assert.Equal(0.5f, ui.volume);
        Assert.True(ui.isPlaying);
    }

    [Fact]
    public void PopUiPopUiTypePopAllAndIsOpen()
    {
        Assert.False(Facade.IsOpen(UIPanelType.Enter)); // Start has not run
        Frames(1);
        Assert.True(Facade.IsOpen(UIPanelType.Enter));
        Facade.PushUI(UIPanelType.HallPanel);
        Facade.PushUI(UIPanelType.End);
        Facade.PopUI();
        Assert.False(Facade.IsOpen(UIPanelType.End));
        Assert.True(Facade.IsOpen(UIPanelType.HallPanel));
        // PopUI with a type removes Enter from beneath HallPanel and leaves the top panel open.
        Facade.PopUI(UIPanelType.Enter);
        Assert.False(Facade.IsOpen(UIPanelType.Enter));
        Assert.True(Facade.IsOpen(UIPanelType.HallPanel));
        Facade.PushUI(UIPanelType.End);
        Facade.PopAll();
        Assert.False(Facade.IsOpen(UIPanelType.HallPanel));
        Assert.False(Facade.IsOpen(UIPanelType.End));
    }
}
