/*
 * Central coordinator that lives across scenes and is reached through the static Instance. In
 * Start it builds the UI, audio, camera and score managers, registers them, calls their OnInit,
 * and then forwards Update to all of them every frame. It hooks Unity scene loads to report that a
 * client reached Main and to show the hall panel in Menu. On the server, it collects per-client
 * load reports and spawns one networked character per room player once all have reported. Other
 * code raises gameplay events (move, attack, backpack, terrain) through the On…TriggerEnter
 * methods and subscribes to the matching events.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
public class GameFacade : MonoBehaviour
{
    public delegate void MoveTriggerEvent(string characterName, List<Vector3> path);
    public delegate void AttackTriggerEvent(string characterName, Vector3 pos);
    public delegate void BackPackEvent(int playerId);
    public delegate void TerrainEvent(string characterName, TerrainType terrainType);
    public event MoveTriggerEvent OnMoveTrigger;
    public event AttackTriggerEvent OnAttackTrigger;
    public event BackPackEvent OnBackPackTrigger;
    public event TerrainEvent OnTerrainTrigger;
    private static GameFacade _instance;

    /// <summary>
    /// Managers are updated in registration order every frame by UpdateManagers.
    /// </summary>
    private List<IManager> managers = new List<IManager>();  //管理器管理者

    #region MVC管理器
    private UIManager uiMgr;
    private AudioManager audioMgr;
    private CameraManager cameraMgr;
    #endregion
    
    private AudioSource uiAudioSource;

    public PlayerRoom room = new PlayerRoom();
    public PlayerInfo playerInfo = new PlayerInfo();
    private ScoreManager scoreMgr;

    /// <summary>
    /// The getter falls back to searching the scene, and then to creating a bare GameObject with a
    /// new GameFacade. That new instance builds its managers only when its own Start runs.
    /// </summary>
    public static GameFacade Instance
    {
        get
        {
            //如果访问实例等于空
            if (_instance == null)
            {
                //继续查找实例
                _instance = FindAnyObjectByType<GameFacade>();
                //如果还是等于空
                if (_instance == null)
                {
                    //初始化
                    _instance = new GameObject().AddComponent<GameFacade>();
                }
            }
            return _instance;
        }
    }

    public PlayerRoom Room { get => room; set => room = value; }
    public PlayerInfo PlayerInfo { get => playerInfo; set => playerInfo = value; }

    /// <summary>
    /// 管理器注册
    /// </summary>
    /// <param name="manager"></param>
    public void RegisterManager(IManager manager)
    {
        managers.Add(manager);
    }
    public void UpdateManagers()
    {
        foreach (var manager in managers)
        {
            manager.Update();
        }
    }
    /// <summary>
    /// 管理器协调者
    /// </summary>
    public void CoordinateManagers()
    {
        // This must run after uiMgr exists, so every UI button click plays the shared click sound.
        uiMgr.OnButtonClick += PlayAudio;
    }
    void Start()
    {
        // Start runs after all Awake calls. The managers below exist only from here on, so facade
        // methods that use them will throw if called earlier; IsOpen alone checks for null.
        _instance = this;
        //初始化
        uiMgr = new UIManager(this);
        // The uiAudioSource created in Awake is passed on, but AudioManager reads the Canvas
        // source itself.
        audioMgr = new AudioManager(this, uiAudioSource);
        cameraMgr = new CameraManager(this);
        scoreMgr = new ScoreManager(this);
        //注册
        RegisterManager(uiMgr);
        RegisterManager(audioMgr);
        RegisterManager(cameraMgr);
        RegisterManager(scoreMgr);
        //初始化所有管理器
        foreach (var manager in managers)
        {
            manager.OnInit();
        }
        CoordinateManagers();
        //订阅场景加载事件
        SceneManager.sceneLoaded += OnSceneLoaded;
        //添加监听
        NetworkMgr.Instance.OnSceneEventTrigger += OnSceneEvent;
    }
    /// <summary>
    /// Only the server acts. It marks the reporting client with state 3, counts room players in
    /// state 3, and spawns once the count equals the room size. A client reporting again has no new
    /// effect.
    /// </summary>
    private void OnSceneEvent(int clientId, int state)
    {
        if(NetworkManager.Singleton.IsServer)
        {
            //玩家状态改为场景加载完成状态
            bool loaded = false;
            for (int i = 0; i < room.players.Count; i++)
            {
                if(room.players[i].clientId == clientId)
                {
                    if (room.players[i].state != 3)
                    {
                        room.players[i].state = 3;
                        loaded = true;
                    }
                }
            }
            //获取场景加载完毕人数
            int state3Count = 0;
            for (int i = 0; i < room.players.Count; i++)
            {
                if(room.players[i].state == 3)
                {
                    state3Count++;
                }
            }
            //判断人数，如果都加载完毕，就生成角色
            if (loaded && state3Count == room.players.Count)
            {
                // Only the report that completes the count gets here, so a repeated report spawns
                // nothing again.
                Debug.Log("所有场景加载完毕");
                //开始游戏
                NetworkMgr.Instance.OnGameState_ServerRPC(0, GameState.Ready);
                //生成游戏物体
                if(NetworkManager.Singleton.IsServer)
                {
                    // A copy: the first spawn opens the Competition panel, which sorts room.players.
                    List<PlayerInfo> players = new List<PlayerInfo>(room.players);
                    for (int i = 0; i < players.Count; i++)
                    {
                        //根据角色选择生成不同角色
                        string item = null;
                        // The playerId chooses the prefab name loaded from Resources/Characters.
                        switch (players[i].playerId)
                        {
                            case (int)PlayerId.ATK1: item = "小飞机"; break;
                            case (int)PlayerId.TANK1: item = "ikun"; break;
                            case (int)PlayerId.ATK2: item = "小飞机"; break;
                            case (int)PlayerId.TANK2: item = "ikun"; break;
                        }
                        GameObject characterObj =
                            Instantiate(Resources.Load<GameObject>("Characters/" + item));
                        switch (players[i].playerId)
                        {
                            // Each role has a fixed start tile at height 0.51.
                            case (int)PlayerId.ATK1: characterObj.transform.position = new Vector3(1f, 0.51f, -6f); break;
                            case (int)PlayerId.TANK1: characterObj.transform.position = new Vector3(0f, 0.51f, -6f); break;
                            case (int)PlayerId.ATK2: characterObj.transform.position = new Vector3(6f, 0.51f, -1f); break;
                            case (int)PlayerId.TANK2: characterObj.transform.position = new Vector3(6f, 0.51f, 0f); break;
                        }
                        // Ownership goes to the player's own client. The second argument ties the
                        // object's lifetime to its scene.
                        characterObj.GetComponent<NetworkObject>().SpawnWithOwnership(
                            (ulong)players[i].clientId,true);
                    }
                }
            }
        }
    }
    /// <summary>
    /// 加载场景
    /// </summary>
    /// <param name="scene"></param>
    /// <param name="mode"></param>
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // 根据不同的场景执行不同的操作
        switch (scene.name)
        {
            // The local client id is sent to the server as an int along with SceneType.MAIN.
            case "Main":
                // 在切换到游戏场景时执行操作
                NetworkMgr.Instance.OnSceneEvent_ServerRPC((int)NetworkManager.Singleton.LocalClientId, (int)SceneType.MAIN);
                break;
            case "Menu":
                // 在切换到菜单场景时执行操作
                uiMgr.PushUI(UIPanelType.HallPanel);
                break;
        }
    }
    private void Awake()
    {
        // Awake claims the instance before any Start, so other objects' Start methods can use
        // Instance.
        _instance = FindAnyObjectByType<GameFacade>();
        if (uiAudioSource == null)
        {
            uiAudioSource = gameObject.AddComponent<AudioSource>();
        }
        // Depends on an object named "DontDestroy" existing in the first scene, and keeps it alive
        // across scene loads.
        DontDestroyOnLoad(GameObject.Find("DontDestroy"));
    }
    void Update()
    {
        UpdateManagers();
    }

    public void PlayAudio()
    {
        audioMgr.PlayAudio();
    }
    public void PlayAudio(string BtnName, AudioSource audioSource)
    {
        audioMgr.PlayAudio(BtnName, audioSource);
    }

    //获取分数
    public ScoreJson GetScore()
    {
        return scoreMgr.GetScore();
    }
    //UI推入面板
    public void PushUI(UIPanelType panelType, Transform parent = null, string content = null, string audioClip = null, bool closeBtn = false)
    {
        uiMgr.PushUI(panelType,parent ,content ,audioClip , closeBtn );
    }
    //UI关闭面板
    public void PopUI()
    {
        uiMgr.PopPanel();
    }
    public void PopUI(UIPanelType panelType)
    {
        uiMgr.PopPanel(panelType);
    }
    //关闭所有
    public void PopAll()
    {
        uiMgr.PopAll();
    }
    public bool IsOpen(UIPanelType panelType)
    {
        // False before Start has created uiMgr, which avoids a null access.
        return uiMgr != null && uiMgr.IsOpen(panelType);
    }

    /// <summary>
    ///  场景加载
    /// </summary>
    /// <param name="SceneName"></param>

    public void LoadNextScene(string SceneName)
    {
        // Main loads through the MutipleLoad panel and any other scene through the Load panel.
        // Each lookup follows PushUI at once, so the panel must already be in the scene when
        // PushUI returns.
        if(SceneName == "Main")
        {
            uiMgr.PushUI(UIPanelType.MutipleLoad);
            FindAnyObjectByType<MutipleLoadPanel>().LoadNextScene(SceneName);
        }
        else
        {
            uiMgr.PushUI(UIPanelType.Load);
            FindAnyObjectByType<LoadPanel>().LoadNextScene(SceneName);
        }
        
    }

    public void OnAttackTriggerEnter(string characterName, Vector3 pos)
    {
        // The null-conditional raise makes a trigger with no subscribers a no-op.
        OnAttackTrigger?.Invoke(characterName, pos);
    }
    public void OnMoveTriggerEnter(string characterName, List<Vector3> path)
    {
        OnMoveTrigger?.Invoke(characterName, path);
    }
    public void OnBackPackTriggerEnter(int playerId)
    {
        OnBackPackTrigger?.Invoke(playerId);
    }
    public void OnTerrainTriggerEnter(string characterName, TerrainType terrainType)
    {
        OnTerrainTrigger?.Invoke(characterName, terrainType);
    }
}
