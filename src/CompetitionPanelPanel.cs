/*
 * Runs the in-match HUD for the local player. On entry it loads character stats from a JSON
 * resource, finds the locally owned PlayerChoose, builds heart rows for the room players and wires
 * event handlers once. Facade move, attack, backpack and terrain events update skill counts,
 * cooldown fills and the carry label. NetworkMgr hit and game-state events grey hearts, hide and
 * respawn player objects, and fill the two team score bars. Update advances the move, attack and
 * death timers, and OnExit puts slots, hearts, bars and timers back so the panel can be entered
 * again.
 */
using DG.Tweening;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class CompetitionPanelPanel : BasePanel
{
    /// <summary>
    /// Locally owned player script, found again on each OnEnter; its move and attack counts are the
    /// values the cooldown timers refill.
    /// </summary>
    private PlayerChoose playerChoose;
    //定义玩家属性词典
    private Dictionary<string, PlayerProperty> playerPropertyDic = new Dictionary<string, PlayerProperty>();

    private NetworkMgr networkMgr;
    /// <summary>
    /// Parsed JSON resource; only its list is read, to fill playerPropertyDic.
    /// </summary>
    private PlayerPropertyList playerPropertyList;
    /// <summary>
    /// Stats of the local character, looked up by name on entry; its moveCount and attackCount are
    /// the caps the timers refill up to.
    /// </summary>
    public PlayerProperty currentCharacter;
    //当前角色名
    private string currentChacterName = "小熊";

    //my
    private Transform MyHealthyBar;

    //other
    private Transform p1, p2, p3, p4;

    //技能
    private Transform MySkillCount;

    //已用次数
    private Text moveCountText, attackCountText;

    //heart
    private GameObject heart;

    /* CDTimes */
    //移动冷却时间
    private float moveCD;
    /// <summary>
    /// True while move points are regenerating; Update calls MoveTimer only then.
    /// </summary>
    private bool InMoveCD;
    private Image moveTimer;

    //攻击冷却时间
    private float attackCD;
    private bool InAttackCD;
    private Image attackTimer;

    //背包冷却时间
    private Image bagTimer;
    /// <summary>
    /// Last terrain reported for the local character; OnBackPackTrigger chooses between collecting
    /// and committing from it.
    /// </summary>
    private TerrainType localTerrainType;
    /// <summary>
    /// Team score bars; each AddScore adds 0.125, so the eighth score fills one and requests End.
    /// </summary>
    private Image PointsBar_Pink, PointsBar_Orange;

    //死亡处理
    private bool InDieCD;
    /// <summary>
    /// Seconds the local player stays dead before DieTimer requests Born.
    /// </summary>
    private float DieCD = 1f;
    /// <summary>
    /// Accumulated dead time, reset to 0 when it reaches DieCD and on exit.
    /// </summary>
    private float DieTime;

    public override void OnEnter()
    {
        base.OnEnter();
        // The character name decides which Facade events count as the local player's; events
        // carrying other names are ignored.
        currentChacterName = facade.playerInfo.Character;
        //拿到本地玩家的脚本
        PlayerChoose[] players = FindObjectsByType<PlayerChoose>(FindObjectsSortMode.None);
        // The object whose NetworkObject reports IsOwner is taken as the local player.
        foreach (PlayerChoose player in players)
        {
            if (player.GetComponent<NetworkObject>().IsOwner)
                this.playerChoose = player;
        }

        // An empty dictionary marks the first entry. LoadCharacterProperty fills it, so later
        // entries skip this block; subscribing again would make every handler fire twice per
        // event.
        if (playerPropertyDic.Count == 0)
        {
            networkMgr = NetworkMgr.Instance;
            //Heart
            heart = Resources.Load<GameObject>("Prefabs/Heart");

            //资源获取
            //my
            MyHealthyBar = this.transform.Find("MyInfos/HealthyBar");

            //技能
            moveCountText = this.transform.Find("MyInfos/Q/Count").GetComponent<Text>();
            attackCountText = this.transform.Find("MyInfos/W/Count").GetComponent<Text>();

            //cd
            moveTimer = this.transform.Find("MyInfos/Q/Timer").GetComponent<Image>();
            attackTimer = this.transform.Find("MyInfos/W/Timer").GetComponent<Image>();
            bagTimer = this.transform.Find("MyInfos/R/Timer").GetComponent<Image>();

            PointsBar_Pink = this.transform.Find("Compete/Pink/color").GetComponent<Image>();
            PointsBar_Orange = this.transform.Find("Compete/Orange/color").GetComponent<Image>();

            //other
            p1 = this.transform.Find("other/p1");
            p2 = this.transform.Find("other/p2");
            p3 = this.transform.Find("other/p3");
            p4 = this.transform.Find("other/p4");

            //注册监听事件
            Facade.OnMoveTrigger += OnMoveTrigger;
            Facade.OnAttackTrigger += OnAttackTrigger;
            Facade.OnBackPackTrigger += OnBackPackTrigger;
            Facade.OnTerrainTrigger += OnTerrainTrigger;
            networkMgr.OnHitPlayerTrigger += OnHitPlayerTrigger;
            networkMgr.OnGameStateTrigger += OnGameStateTrigger;
        }

        //比赛开始时初始化角色属性
        LoadCharacterProperty();
        // Throws KeyNotFoundException if the chosen character is not in the JSON list.
        currentCharacter = playerPropertyDic[currentChacterName];
        // Every room player starts at their character's full hp. This must run before
        // InitPlayeInfoPanel, which creates one heart per hp point.
        foreach (var player in facade.Room.players)
        {
            player.hp = playerPropertyDic[player.Character].hp;
        }
        // Orders room players by ascending playerId.
        facade.Room.players.Sort((x, y) => x.playerId.CompareTo(y.playerId));
        playerChoose.CurrentChacter = currentCharacter;
        InitPlayeInfoPanel();

        moveCountText.text = currentCharacter.moveCount.ToString();
        attackCountText.text = currentCharacter.attackCount.ToString();

        playerChoose.CurrentAttackCount = currentCharacter.attackCount;

        //设置CD时间
        moveCD = currentCharacter.moveCD;
        // Cooldown seconds per regenerated point, used as divisors in MoveTimer and AttackTimer.
        attackCD = currentCharacter.attackCD;

        // Yellow marks the backpack as loaded; OnBackPackTrigger reads this colour.
        bagTimer.transform.parent.Find("Btn").GetComponent<Text>().color = Color.yellow;
    }

    /// <summary>
    /// Handles a game-state event for one client, matching that client by clientId to its spawned
    /// player object and to its room entry.
    /// </summary>
    private void OnGameStateTrigger(int clientId, GameState gameState)
    {
        switch (gameState)
        {
            case GameState.Die:
                {
                    // Die: the dead client's object that carries PlayerChoose moves to its role's
                    // fixed point, hides its first child and loses input and collision.
                    NetworkObject[] networkObjects = FindObjectsByType<NetworkObject>(FindObjectsSortMode.None);
                    foreach (var networkObject in networkObjects)
                    {
                        if ((int)networkObject.OwnerClientId == clientId && networkObject.GetComponent<PlayerChoose>() != null)
                        {
                            for (int i = 0; i < facade.Room.players.Count; i++)
                            {
                                if (facade.Room.players[i].clientId == clientId)
                                {
                                    switch (facade.Room.players[i].playerId)
                                    {
                                        case (int)PlayerId.ATK1:
                                            networkObject.transform.position = new Vector3(1, 0.51f, -6);
                                            break;
                                        case (int)PlayerId.TANK1:
                                            networkObject.transform.position = new Vector3(0, 0.51f, -6);
                                            break;
                                        case (int)PlayerId.ATK2:
                                            networkObject.transform.position = new Vector3(6, 0.51f, -1);
                                            break;
                                        case (int)PlayerId.TANK2:
                                            networkObject.transform.position = new Vector3(6, 0.51f, 0);
                                            break;
                                    }
                                    //死亡处理
                                    networkObject.transform.GetChild(0).gameObject.SetActive(false);
                                    networkObject.GetComponent<PlayerChoose>().enabled = false;
                                    networkObject.GetComponent<BoxCollider>().enabled = false;
                                    // Only the local client starts the death timer, so each client
                                    // requests its own respawn.
                                    if (clientId == (int)this.networkManager.LocalClientId)
                                    {
                                        InDieCD = true;
                                    }
                                }
                            }
                        }
                    }
                    break;
                }
            case GameState.End:
                {
                    // End: the winner is the side of the client passed in, which AddScore supplies
                    // as the scorer; playerId below 2 is pink, otherwise orange.
                    for (int i = 0; i < facade.Room.players.Count; i++)
                    {
                        if (facade.Room.players[i].clientId == clientId)
                        {
                            if (facade.Room.players[i].playerId < 2)
                            {
                                uiMgr.PushUI(UIPanelType.End, null, "粉方胜利！");
                            }
                            else
                            {
                                uiMgr.PushUI(UIPanelType.End, null, "橙方胜利！");
                            }
                        }
                    }
                    break;
                }
            case GameState.Born:
                {
                    // Born: undoes the Die changes, and for the local player also calls
                    // ResetScope.
                    NetworkObject[] networkObjects = FindObjectsByType<NetworkObject>(FindObjectsSortMode.None);
                    foreach (var networkObject in networkObjects)
                    {
                        if ((int)networkObject.OwnerClientId == clientId && networkObject.GetComponent<PlayerChoose>() != null)
                        {
                            //复活处理
                            networkObject.transform.GetChild(0).gameObject.SetActive(true);
                            networkObject.GetComponent<PlayerChoose>().enabled = true;
                            networkObject.GetComponent<BoxCollider>().enabled = true;
                            if (clientId == (int)this.networkManager.LocalClientId)
                            {
                                networkObject.GetComponent<PlayerChoose>().ResetScope();
                            }
                            for (int i = 0; i < facade.Room.players.Count; i++)
                            {
                                if (facade.Room.players[i].clientId == clientId)
                                {
                                    // Picks the heart row for the role; the local player's row is
                                    // the panel's first child rather than a p slot.
                                    Transform tf = null;
                                    switch (facade.Room.players[i].playerId)
                                    {
                                        case (int)PlayerId.ATK1:
                                            tf = p1;
                                            break;
                                        case (int)PlayerId.TANK1:
                                            tf = p2;
                                            break;
                                        case (int)PlayerId.ATK2:
                                            tf = p3;
                                            break;
                                        case (int)PlayerId.TANK2:
                                            tf = p4;
                                            break;
                                    }
                                    if (facade.Room.players[i].playerId == facade.playerInfo.playerId)
                                    {
                                        tf = this.transform.GetChild(0);
                                    }
                                    // Restores full hp and tweens that many hearts back to red;
                                    // for example, hp 5 recolours children 0 to 4.
                                    facade.Room.players[i].hp = playerPropertyDic[facade.Room.players[i].Character].hp;
                                    for (int j = 0; j < facade.Room.players[i].hp; j++)
                                    {
                                        tf.Find("HealthyBar").GetChild(j).GetComponent<Image>().DOColor(Color.red, 0.5f);
                                    }
                                }
                            }
                        }
                    }
                    break;
                }
            case GameState.AddScore:
                {
                    // AddScore adds 0.125 to the scoring side's bar; when it reaches 1, the server
                    // is asked for End with the same clientId.
                    for (int i = 0; i < facade.Room.players.Count; i++)
                    {
                        if (facade.Room.players[i].clientId == clientId)
                        {
                            if (facade.Room.players[i].playerId < 2)
                            {
                                PointsBar_Pink.fillAmount += 0.125f;
                                if (PointsBar_Pink.fillAmount >= 1)
                                {
                                    networkMgr.OnGameState_ServerRPC(clientId, GameState.End);
                                }
                                Debug.Log("Pink");
                            }
                            else
                            {
                                PointsBar_Orange.fillAmount += 0.125f;
                                if (PointsBar_Orange.fillAmount >= 1)
                                {
                                    networkMgr.OnGameState_ServerRPC(clientId, GameState.End);
                                }
                                Debug.Log("orange");
                            }
                        }
                    }
                    break;
                }
        }
    }

    /// <summary>
    /// The label colour acts as a carry flag. A Collectibles tile turns it yellow. On a Commit tile
    /// a yellow label turns black and requests one AddScore, so a second commit without collecting
    /// scores nothing.
    /// </summary>
    private void OnBackPackTrigger(int playerId)
    {
        // Ignores events for other players.
        if (!playerId.Equals(Facade.PlayerInfo.playerId)) return;
        Text text = bagTimer.transform.parent.Find("Btn").GetComponent<Text>();
        if (localTerrainType.Equals(TerrainType.Collectibles))
        {
            text.color = Color.yellow;
        }
        else if (localTerrainType.Equals(TerrainType.Commit))
        {
            if (text.color.Equals(Color.yellow))
            {
                text.color = Color.black;
                //增加积分
                networkMgr.OnGameState_ServerRPC((int)_NetworkManager.LocalClientId, GameState.AddScore);
            }
        }
    }

    private void OnTerrainTrigger(string characterName, TerrainType terrainType)
    {
        if (!characterName.Equals(currentChacterName)) { return; }
        this.localTerrainType = terrainType;

        // The bag timer is full only on Collectibles or Commit tiles, showing that the backpack
        // action applies there.
        if (terrainType.Equals(TerrainType.Collectibles) || terrainType.Equals(TerrainType.Commit))
        {
            bagTimer.fillAmount = 1;
        }
        else
        {
            bagTimer.fillAmount = 0;
        }
    }

    /// <summary>
    /// Greys the hit player's hearts from the last red one backward and lowers the stored hp.
    /// Hearts are HealthyBar children indexed 0 to hp-1.
    /// </summary>
    private void OnHitPlayerTrigger(int attackId, int clientId, float damage)
    {
        for (int i = 0; i < facade.Room.players.Count; i++)
        {
            if (facade.Room.players[i].clientId == clientId)
            {
                Transform tf = null;
                switch (facade.Room.players[i].playerId)
                {
                    case (int)PlayerId.ATK1:
                        tf = p1;
                        break;
                    case (int)PlayerId.TANK1:
                        tf = p2;
                        break;
                    case (int)PlayerId.ATK2:
                        tf = p3;
                        break;
                    case (int)PlayerId.TANK2:
                        tf = p4;
                        break;
                }
                if (facade.Room.players[i].playerId == facade.playerInfo.playerId)
                {
                    tf = this.transform.GetChild(0);
                }

                // Damage that takes the remaining hp kills.
                if (damage >= facade.Room.players[i].hp)
                {
                    // Kill: greys every remaining heart (hp 3 greys children 2, 1, 0), raises Die
                    // for the victim, then raises AddScore twice for the attacker, which is a
                    // quarter of a score bar.
                    for (int j = 0; j < facade.Room.players[i].hp; j++)
                    {
                        tf.Find("HealthyBar").GetChild((int)facade.Room.players[i].hp - 1 - j).GetComponent<Image>().DOColor(Color.gray, 0.5f);
                        tf.Find("HealthyBar").GetChild((int)facade.Room.players[i].hp - 1 - j).DOShakePosition(0.6f, new Vector3(6, 6, 6), 6, 66, true, true, ShakeRandomnessMode.Harmonic);
                    }
                    networkMgr.OnGameState(clientId, GameState.Die);
                    facade.Room.players[i].hp = 0;
                    Debug.Log("玩家" + facade.Room.players[i].playerId + "死亡" + transform.name);
                    networkMgr.OnGameState(attackId, GameState.AddScore);
                    networkMgr.OnGameState(attackId, GameState.AddScore);
                }
                else
                {
                    // Non-lethal: with hp 5 and damage 2, children 4 and 3 turn grey and shake.
                    for (int j = 0; j < damage; j++)
                    {
                        tf.Find("HealthyBar").GetChild((int)facade.Room.players[i].hp - 1 - j).GetComponent<Image>().DOColor(Color.gray, 0.5f);
                        tf.Find("HealthyBar").GetChild((int)facade.Room.players[i].hp - 1 - j).DOShakePosition(0.6f, new Vector3(6, 6, 6), 6, 66, true, true, ShakeRandomnessMode.Harmonic);
                    }
                }
                // Lowers stored hp by the damage, so the next hit starts from the new last red
                // heart; 5 - 2 leaves 3.
                facade.Room.players[i].hp -= damage;
                // Stops at the first matching client.
                return;
            }
        }
    }

    /// <summary>
    /// Builds heart rows and headshots for the room players. The headshot tint uses the first
    /// colour for playerId below 2 and the second otherwise.
    /// </summary>
    private void InitPlayeInfoPanel()
    {
        //获取头像
        this.transform.GetChild(0).Find("headshot").GetComponent<Image>().color = facade.playerInfo.playerId < 2 ? new Color(236f / 255, 191f / 255, 248f / 255) : new Color(250f / 255, 218f / 255, 169f / 255);
        for (int i = 0; i < facade.Room.players.Count; i++)
        {
            Transform tf = null;
            switch (facade.Room.players[i].playerId)
            {
                case (int)PlayerId.ATK1:
                    tf = p1;
                    break;
                case (int)PlayerId.TANK1:
                    tf = p2;
                    break;
                case (int)PlayerId.ATK2:
                    tf = p3;
                    break;
                case (int)PlayerId.TANK2:
                    tf = p4;
                    break;
            }
            // The local player's own slot is hidden and its hearts go to the panel's first child.
            // If that slot was p1 or p4, the neighbouring teammate slot takes its position so no
            // gap is left.
            if (facade.Room.players[i].playerId == facade.playerInfo.playerId)
            {
                if (tf == p1)
                {
                    p2.GetComponent<RectTransform>().position = p1.GetComponent<RectTransform>().position;
                }
                else if (tf == p4)
                {
                    p3.GetComponent<RectTransform>().position = p4.GetComponent<RectTransform>().position;
                }
                tf.gameObject.SetActive(false);
                tf = this.transform.GetChild(0);
            }

            // One red heart instance per hp point, so hp must already be set.
            for (int j = 0; j < facade.Room.players[i].hp; j++)
            {
                GameObject obj = Instantiate(heart, tf.Find("HealthyBar"));
                obj.GetComponent<Image>().color = Color.red;
            }

            //设置头像
            tf.Find("headshot").GetChild(0).GetComponent<Image>().sprite = Resources.Load<Sprite>("Image/HeadShot/" + facade.Room.players[i].Character);
        }
    }

    /// <summary>
    /// Spends one attack point and starts the refill cooldown unless it is already running; a
    /// running cooldown keeps its current fill.
    /// </summary>
    private void OnAttackTrigger(string characterName, Vector3 pos)
    {
        if (characterName == currentChacterName)
        {
            playerChoose.CurrentAttackCount--;
            attackCountText.text = playerChoose.CurrentAttackCount.ToString();
            if (InAttackCD) { return; }
            InAttackCD = true;
            attackTimer.fillAmount = 0;
        }
    }

    /// <summary>
    /// A path of N points spends N - 1 move points; a 4-point path costs 3.
    /// </summary>
    private void OnMoveTrigger(string characterName, List<Vector3> path)
    {
        if (characterName == currentChacterName)
        {
            playerChoose.CurrentMoveCount = playerChoose.CurrentMoveCount - (path.Count - 1);
            moveCountText.text = playerChoose.CurrentMoveCount.ToString();
            if (InMoveCD) { return; }
            InMoveCD = true;
            moveTimer.fillAmount = 0;
        }
    }

    /// <summary>
    /// Each timer runs only while its flag is set.
    /// </summary>
    private void Update()
    {
        if (InMoveCD) { MoveTimer(); }
        if (InAttackCD) { AttackTimer(); }
        if (InDieCD) { DieTimer(); }
    }

    /// <summary>
    /// Counts scaled time. With DieCD 1 it fires after about one second, clears the flag and asks
    /// the server to respawn this client.
    /// </summary>
    private void DieTimer()
    {
        DieTime += Time.deltaTime;
        if (DieTime >= DieCD)
        {
            DieTime = 0;
            InDieCD = false;
            networkMgr.OnGameState_ServerRPC((int)this.networkManager.LocalClientId, GameState.Born);
        }
    }

    /// <summary>
    /// Fill grows by deltaTime / attackCD each frame, so one point returns every attackCD seconds;
    /// attackCD 2 at 60 frames per second adds about 0.0083 a frame. Refilling stops once the count
    /// reaches attackCount, leaving the fill at 1.
    /// </summary>
    private void AttackTimer()
    {
        attackTimer.fillAmount += Time.deltaTime / attackCD;
        if (attackTimer.fillAmount >= 1)
        {
            attackTimer.fillAmount = 0;
            playerChoose.CurrentAttackCount++;
            attackCountText.text = playerChoose.CurrentAttackCount.ToString();
            if (playerChoose.CurrentAttackCount >= currentCharacter.attackCount)
            {
                InAttackCD = false;
                attackTimer.fillAmount = 1;
            }
        }
    }

    /// <summary>
    /// Same refill rule for move points, using moveCD and moveCount.
    /// </summary>
    private void MoveTimer()
    {
        moveTimer.fillAmount += Time.deltaTime / moveCD;
        if (moveTimer.fillAmount >= 1)
        {
            moveTimer.fillAmount = 0;
            playerChoose.CurrentMoveCount++;
            moveCountText.text = playerChoose.CurrentMoveCount.ToString();
            if (playerChoose.CurrentMoveCount >= currentCharacter.moveCount)
            {
                InMoveCD = false;
                moveTimer.fillAmount = 1;
            }
        }
    }

    /// <summary>
    /// Rebuilds the name-keyed stats table on each entry. Clear keeps Add from throwing on names
    /// kept from a previous entry, but a name repeated inside the file still throws.
    /// </summary>
    private void LoadCharacterProperty()
    {
        //1.从json配置文件中解析出人物属性所有信息
        TextAsset textAsset = Resources.Load<TextAsset>("Json/playerPropertyList");
        //将json解析成实体类对象
        playerPropertyList = JsonUtility.FromJson<PlayerPropertyList>(textAsset.text);
        //将属性列表中的数组转换为字典
        playerPropertyDic.Clear();
        for (int i = 0; i < playerPropertyList.playerPropertyList.Count; i++)
        {
            playerPropertyDic.Add(playerPropertyList.playerPropertyList[i].name, playerPropertyList.playerPropertyList[i]);
        }
    }

    /// <summary>
    /// Undoes what entry built: all four slots visible at fixed local positions, hearts under the
    /// slot rows and MyHealthyBar destroyed, bars emptied and timers idle.
    /// </summary>
    public override void OnExit()
    {
        p1.gameObject.SetActive(true);
        p2.gameObject.SetActive(true);
        p3.gameObject.SetActive(true);
        p4.gameObject.SetActive(true);
        p1.GetComponent<RectTransform>().localPosition = new Vector3(-850, 103, 0);
        p2.GetComponent<RectTransform>().localPosition = new Vector3(-650, 103, 0);
        p3.GetComponent<RectTransform>().localPosition = new Vector3(650, 103, 0);
        p4.GetComponent<RectTransform>().localPosition = new Vector3(850, 103, 0);

        for (int i = p1.Find("HealthyBar").childCount - 1; i >= 0; i--)
        {
            Destroy(p1.Find("HealthyBar").GetChild(i).gameObject);
        }
        for (int i = p2.Find("HealthyBar").childCount - 1; i >= 0; i--)
        {
            Destroy(p2.Find("HealthyBar").GetChild(i).gameObject);
        }
        for (int i = p3.Find("HealthyBar").childCount - 1; i >= 0; i--)
        {
            Destroy(p3.Find("HealthyBar").GetChild(i).gameObject);
        }
        for (int i = p4.Find("HealthyBar").childCount - 1; i >= 0; i--)
        {
            Destroy(p4.Find("HealthyBar").GetChild(i).gameObject);
        }

        for (int i = MyHealthyBar.childCount - 1; i >= 0; i--)
        {
            Destroy(MyHealthyBar.GetChild(i).gameObject);
        }
        PointsBar_Pink.fillAmount = 0;
        PointsBar_Orange.fillAmount = 0;

        bagTimer.transform.parent.Find("Btn").GetComponent<Text>().color = Color.yellow;

        // Clearing the flags stops Update from running any timer after exit.
        InAttackCD = false;
        InDieCD = false;
        InMoveCD = false;

        attackTimer.fillAmount = 1;
        moveTimer.fillAmount = 1;
        DieTime = 0;

        base.OnExit();
    }
}
