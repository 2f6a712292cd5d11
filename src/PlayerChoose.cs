/*
 * Builds grids of movement and attack tiles around a networked character, shows them while Q or W
 * is held, and turns mouse clicks on those tiles into move or attack requests sent through
 * gameFacade. Setup runs in order: Awake loads the tile prefab and subscribes to bullet-state
 * broadcasts on every copy, OnNetworkSpawn positions RoadScope under the owner's character and
 * builds both grids, and Start subscribes Move and Attack to the facade's triggers. Move and
 * Attack play the result as DOTween sequences timed by animation clip lengths. isRun blocks
 * further input from the click until a completion callback or a failed path search clears it.
 * scopeDic maps each move tile's local position to its object and is the lookup Move uses for
 * every path point, so path coordinates must match those keys exactly.
 */
using UnityEngine;
using System.Collections.Generic;
using DG.Tweening;
using System;
using System.Linq;
using Unity.Netcode;
using JetBrains.Annotations;

public class PlayerChoose : NetworkBehaviour
{
    /// <summary>
    /// Reassigned by CreateDiamondFormation before each grid is built, so the Inspector value is
    /// replaced once the owner spawns.
    /// </summary>
    [SerializeField] private int size = 3; // Size of the diamond formation
    [SerializeField] private Vector3 basePosition = new Vector3(0, 0, 0); // Base position for the diamond

    /// <summary>
    /// Holds the local tile positions clicked this turn; ToRoadByNav acts only when it holds
    /// exactly one entry, and it is cleared when a move or attack finishes or no path is found.
    /// </summary>
    public List<Vector3> roads = new List<Vector3>();

    /// <summary>
    /// Used as the DOTween duration of each one-tile step rather than as a speed, so larger values
    /// slow movement; at 0.5, a four-step path takes 2 seconds plus the move-front and move-back
    /// clip lengths.
    /// </summary>
    [SerializeField] private float MoveSpeed = 0.5f;

    /// <summary>
    /// Keys are tile local positions including y, compared by exact Vector3 equality; UpdateDict
    /// re-keys an entry when its tile's local position changes, so lookups in Move find the tile at
    /// its current height.
    /// </summary>
    Dictionary<Vector3, GameObject> scopeDic = new Dictionary<Vector3, GameObject>();

    /// <summary>
    /// Move tiles in creation order; ShowScope, ResetScope and the y-correction in ToRoadByNav walk
    /// this list rather than scopeDic.
    /// </summary>
    [SerializeField] private List<GameObject> scopeList = new List<GameObject>();
    /// <summary>
    /// Attack tiles are tagged AttackScope and kept out of both dictionaries, so clicks on them
    /// start an attack instead of a path search.
    /// </summary>
    List<GameObject> attackList = new List<GameObject>();

    private GameFacade gameFacade;
    private GameObject scopePrefab;
    private Transform RoadScope;
    private Transform AttackScope;

    private RaycastHit hit;
    private Camera mainCamera;
    /// <summary>
    /// Set from the moment a tile is clicked until the resulting move or attack completes; Update
    /// ignores all input while it is true, and the CurrentMoveCount setter skips its refresh.
    /// </summary>
    private bool isRun;

    private AstarCompute astar;

    /// <summary>
    /// Its name is matched against the characterName passed to Move and Attack, moveRange and
    /// attackRange size the two grids, and moveCount seeds currentMoveCount in Start, so it must be
    /// set before the owner spawns.
    /// </summary>
    public PlayerProperty currentChacter;
    public PlayerProperty CurrentChacter
    {
        get
        {
            return currentChacter;
        }
        set
        {
            currentChacter = value;
        }
    }

    public Transform bullet;

    /// <summary>
    /// The integer parameter "status" is set to 1 while moving, 2 while attacking and back to 0
    /// when either ends; only the owner assigns this field.
    /// </summary>
    private Animator animator;
    /// <summary>
    /// Scene object found by name; its DOMoveX(0, clipLength) tweens serve only as timed gaps
    /// inside sequences, each lasting one clip length.
    /// </summary>
    private Transform Timer;

    /// <summary>
    /// Set after each move from the tag of the cell under the character; the R key opens the
    /// backpack only when this is Collectibles or Commit.
    /// </summary>
    private TerrainType localTerrainType;

    private int currentMoveCount;
    /// <summary>
    /// Assigning through the property refreshes the shown move grid when Q is held and no move or
    /// attack is running, so the highlighted range follows the new count; Start writes the field
    /// directly and skips this refresh.
    /// </summary>
    public int CurrentMoveCount
    {
        get { return currentMoveCount; }
        set
        {
            currentMoveCount = value;
            // 当按下 Q 键时显示移动范围
            if (Input.GetKey(KeyCode.Q) && !isRun)
            {
                ShowScope(ScopeType.Move, true);
            }
        }
    }

    /// <summary>
    /// Update accepts clicks on attack tiles only while this is nonzero.
    /// </summary>
    private int currentAttackCount;
    public int CurrentAttackCount
    {
        get { return currentAttackCount; }
        set
        {
            currentAttackCount = value;
        }
    }
    /// <summary>
    /// Runs on every copy of the player, owned or not, so each copy hears bullet-state broadcasts;
    /// GameObject.Find must locate an object named Timer, or reading its transform throws here.
    /// </summary>
    void Awake()
    {
        scopePrefab = Resources.Load<GameObject>("Prefabs/scopeItem");
        astar = GetComponent<AstarCompute>();
        mainCamera = GetComponent<Camera>();
        Timer = GameObject.Find("Timer").transform;
        NetworkMgr.Instance.OnBulletStateTrigger += OnBulletStateTrigger;

    }
    /// <summary>
    /// 控制子弹启用或关闭
    /// </summary>
    /// <param name="clientId"></param>
    /// <param name="state"></param>
    private void OnBulletStateTrigger(int clientId,int state)
    {
        Debug.Log("clientId:" + clientId + "state:" + state +"name"+transform.name);
        // Each copy receives every broadcast and only the copy owned by clientId reacts, so a
        // broadcast changes only the attacking player's bullet; state 1 shows it and any other
        // value hides it.
        if (clientId == (int)transform.GetComponent<NetworkObject>().OwnerClientId)
        {
            bullet.gameObject.SetActive(state == 1);
        }
    }


    /// <summary>
    /// Only the owner sets gameFacade, so it stays null on other copies; RoadScope must be found
    /// and positioned before the grids are built because every tile is parented to it and runs its
    /// CollisionDetectionDown at creation.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        if (IsOwner)
        {
            gameFacade = GameFacade.Instance;
            gameFacade.PushUI(UIPanelType.CompetitionPanel);
            // 找到Animator组件
            animator = transform.GetChild(0).GetComponent<Animator>();

            RoadScope = GameObject.Find("RoadScope").transform;

            //初始化位置
            ResetRoadScopePos();

            CreateDiamondFormation("Move");
            // 生成攻击范围
            CreateDiamondFormation("Attack");

        }


    }
    /// <summary>
    /// Places RoadScope at the character's x and z, just above the top of the nearest Ground
    /// collider below it. Its y is the ground's local y plus its half height rounded to three
    /// decimals plus 0.01, so ground at 0 with extents 0.5 gives 0.51. If no Ground hit exists,
    /// RoadScope is left where it was.
    /// </summary>
    private void ResetRoadScopePos()
    {
        // RaycastAll returns hits in no fixed order, so they are sorted nearest first and the
        // nearest one on the Ground layer is used.
        RaycastHit[] hits = Physics.RaycastAll(transform.position, Vector3.down);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        for (int i = 0; i < hits.Length; i++)
        {
            if (hits[i].transform.gameObject.layer.Equals(LayerMask.NameToLayer("Ground")))
            {
                // Looks RoadScope up again while the field is still null, as on a copy where
                // OnNetworkSpawn skipped the owner branch.
                if (RoadScope == null)
                {
                    RoadScope = GameObject.Find("RoadScope").transform;
                }
                RoadScope.localPosition = new Vector3(transform.position.x, hits[i].transform.localPosition.y
                    + Mathf.Round(hits[i].collider.bounds.extents.y * 1000) / 1000.0f + 0.01f, transform.position.z);
                return;
            }
        }
    }
    /// <summary>
    /// 重置范围
    /// </summary>
    public void ResetScope()
    {
        // 尝试设置 RoadScope 的位置，确保它不为 null
        ResetRoadScopePos();

        // 处理 scopeList 中的每个项目
        for (int i = 0; i < scopeList.Count; i++)
        {
            // After RoadScope moves, each move tile reruns CollisionDetectionDown from its new
            // spot; null entries and tiles without ScopeEffect are logged and skipped, so one bad
            // entry does not stop the rest.
            GameObject scopeItem = scopeList[i];
            if (scopeItem != null)
            {
                ScopeEffect effect = scopeItem.GetComponent<ScopeEffect>();
                if (effect != null)
                {
                    effect.CollisionDetectionDown();
                }
                else
                {
                    Debug.LogError($"Object {scopeItem.name} at index {i} does not have ScopeEffect component.");
                }
            }
            else
            {
                Debug.LogError($"Null reference at index {i} of {scopeList.Count}");
            }
        }
        // Attack tiles follow RoadScope too, so they get the same rerun.
        for (int i = 0; i < attackList.Count; i++)
        {
            attackList[i].GetComponent<ScopeEffect>().CollisionDetectionDown();
        }
    }

    /// <summary>
    /// Relies on OnNetworkSpawn having already assigned gameFacade for the owner; only the owner
    /// subscribes to the move and attack triggers, so Move and Attack run only on the owning copy.
    /// </summary>
    void Start()
    {
        if (IsOwner)
        {
            gameFacade.OnMoveTrigger += Move;
            gameFacade.OnAttackTrigger += Attack;

            // Writes the field, not the property, so the Q-key refresh in the setter does not fire
            // here.
            currentMoveCount = (int)CurrentChacter.moveCount;
        }
        // Runs on every copy, so the bullet starts hidden until a state-1 broadcast arrives.
        bullet.gameObject.SetActive(false);
    }


    /// <summary>
    /// All input handling, including the Q and W previews, the R backpack key and clicks, is
    /// owner-only and is skipped entirely while isRun is set.
    /// </summary>
    void Update()
    {
        //移动和攻击工具不能在移动和攻击的时候操作
        if (!isRun)
        {
            if (!IsOwner)
            {
                return;
            }
            //测试用，移动范围显示
            if (Input.GetKeyDown(KeyCode.Q))
            {
                ShowScope(ScopeType.Move, true);
                ShowScope(ScopeType.Attack, false);
            }

            if (Input.GetKeyUp(KeyCode.Q))
            {
                ShowScope(ScopeType.Move, false);
            }

            //测试用，攻击范围显示
            if (Input.GetKeyDown(KeyCode.W))
            {
                ShowScope(ScopeType.Attack, true);
                ShowScope(ScopeType.Move, false);
            }

            if (Input.GetKeyUp(KeyCode.W))
            {
                ShowScope(ScopeType.Attack, false);
            }

            //是否触发背包 
            if (Input.GetKeyDown(KeyCode.R))
            {
                if (localTerrainType.Equals(TerrainType.Collectibles) || localTerrainType.Equals(TerrainType.Commit))
                {
                    gameFacade.OnBackPackTriggerEnter(gameFacade.PlayerInfo.playerId);
                }
            }

            //寻路
            if (Input.GetMouseButtonDown(0))
            {
                // Casts from the cursor through Camera.main, not through the mainCamera field.
                if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit))
                {
                    //摄像机发射射线时打到地面范围
                    if (hit.collider.CompareTag("RoadScope"))
                    {
                        // Obstacle tiles and tiles flagged inCD reject the click without setting
                        // isRun, so the player can pick another tile.
                        if (hit.transform.GetComponent<ScopeEffect>().IsObstacle ||
                            hit.transform.GetComponent<ScopeEffect>().inCD)
                        {
                            return;
                        }
                        // Set before the path search so later clicks are ignored; ToRoadByNav
                        // clears it again if no path exists.
                        isRun = true;

                        //新增移动点位置
                        roads.Add(hit.transform.localPosition);

                        hit.collider.GetComponent<ScopeEffect>().OnRoadChoose();

                        // Does not move the character itself: ToRoadByNav hands the path to
                        // gameFacade.OnMoveTriggerEnter, and the animation runs in Move, which
                        // Start subscribed to gameFacade.OnMoveTrigger.
                        ToRoadByNav();
                    }//点击攻击物品
                    else if (hit.collider.CompareTag("AttackScope") && this.currentAttackCount != 0)
                    {
                        isRun = true;
                        hit.collider.GetComponent<ScopeEffect>().OnRoadChoose();
                        gameFacade.OnAttackTriggerEnter(currentChacter.name, hit.transform.position);
                    }
                }
            }
        }
    }

    //触发攻击操作
    private void Attack(string characterName, Vector3 pos)
    {
        // Only owner copies subscribe, and this name check selects the copy playing this
        // character.
        if (currentChacter.name != characterName)
        {
            return;
        }
        Debug.Log(characterName + "开始执行攻击！" + pos);
        isRun = true;
        //方向指示隐藏
        ShowScope(ScopeType.Attack, false);
        //播放动画
        animator.SetInteger("status", 2);

        //用于延迟
        Sequence sequence = DOTween.Sequence();
        // The sequence has a gap of the attack-front clip length, then the projectile tween
        // inserted at that same offset, then an attack-back gap appended after everything. With a
        // 0.6 second front clip and a 2 second flight, the flight runs from 0.6 to 2.6 and the
        // back gap starts at 2.6.
        sequence.Append(Timer.DOMoveX(0, Resources.Load<AnimationClip>("Animation/" + characterName + "/attack-front").length));

        if (bullet != null)
        {
            //角色朝向攻击位置
            transform.LookAt(pos);
            // Keeps only the yaw from LookAt, so a target above or below does not tilt the
            // character.
            transform.eulerAngles = new Vector3(0, transform.eulerAngles.y, 0);

            // Broadcasts state 1 so OnBulletStateTrigger shows this player's bullet.
            NetworkMgr.Instance.BulletState_ServerRPC((int)NetworkManager.Singleton.LocalClientId, 1);
            // Resets the bullet's local offset before its world position is read as the launch
            // point.
            bullet.transform.localPosition = new Vector3(0, 0.354f, 0.25f);


            // 定义投射物的初始位置和目标位置
            Vector3 startpos = bullet.transform.position;

            Tween attackTween = null;

            // 计算攻击时间（根据距离调整速度）
            float distance = Vector3.Distance(startpos, pos);
            // Flight time grows with distance at 0.5 seconds per unit, so a target 4 units away
            // takes 2 seconds.
            float duration = distance * 0.5f;

            // The character name picks the trajectory: a straight linear flight, or a curved path
            // through a raised midpoint.
            switch (characterName)
            {
                case "ikun":
                    attackTween = bullet.DOMove(pos, duration).SetEase(Ease.Linear);
                    break;
                case "小飞机":
                    // 定义抛物线的最高点
                    // 假设抛物线的控制点是起始点和目标点的中点，并在高度上增加一个偏移量
                    float deltaX = pos.x - startpos.x;
                    float offsetHeight = 2f;
                    float controlPointX = startpos.x + deltaX / 2;
                    // Example: start (0,1,0) and target (4,0,2) give a control point of (2,3,1),
                    // since the peak sits 2 above the higher endpoint.
                    float controlPointY = Mathf.Max(startpos.y, pos.y) + offsetHeight;
                    float controlPointZ = startpos.z + (pos.z - startpos.z) / 2;

                    Vector3 controlPoint = new Vector3(controlPointX, controlPointY, controlPointZ); // 这里可以根据需要调整高度
                    Vector3[] path = { startpos, controlPoint, pos };
                    // Catmull-Rom passes through all three points, with 10 samples per segment for
                    // Full3D movement.
                    attackTween = bullet.DOPath(path, duration, PathType.CatmullRom, PathMode.Full3D, 10);
                    //子弹位置修正以配合飞机飞行轨道
                    bullet.eulerAngles = new Vector3(271f, 0, 0);
                    //添加飞机旋转的动画
                    sequence.Insert(Resources.Load<AnimationClip>("Animation/" + characterName + "/attack-front").length, bullet.DOLocalRotate(new Vector3(450, 0, 0), duration));
                    break;
                default:
                    break;
            }


            // When the projectile lands, a 1×1×1 box centred on the target collects colliders;
            // each one tagged Player is matched to a room player by owner client id, and damage is
            // requested only for an enemy.
            attackTween.OnComplete(() =>
            {
                // 触发攻击的逻辑
                // 比如可以在这里检测是否击中目标，触发碰撞事件

                Collider[] hitColliders = Physics.OverlapBox(pos, new Vector3(0.5f, 0.5f, 0.5f));
                for (int i = 0; i < hitColliders.Length; i++)
                {
                    if (hitColliders[i].gameObject.CompareTag("Player"))
                    {
                        var hitClientId = (int)hitColliders[i].gameObject.GetComponent<NetworkObject>().OwnerClientId;
                        bool isEnemy = false;
                        foreach (var player in gameFacade.Room.players)
                        {
                            if (player.clientId.Equals(hitClientId))
                            {
                                //1：玩家2和玩家1且玩家为myplayer其他玩家不为myplayer，反之亦然
                                if (gameFacade.PlayerInfo.playerId < 2)
                                {
                                    // Teams split by playerId, 0 and 1 against 2 and above. A
                                    // local playerId of 1 hitting playerId 3 is an enemy; hitting
                                    // playerId 0 is not, and no damage RPC is sent. A client id
                                    // that matches no room entry also stays non-enemy.
                                    isEnemy = player.playerId >= 2;
                                }
                                else
                                {
                                    isEnemy = player.playerId < 2;
                                }
                            }
                        }
                        if (isEnemy)
                        {
                            Debug.Log(string.Format("Hit player {0} with clientId {1}", hitColliders[i].name, hitClientId));
                            NetworkMgr.Instance.OnHitPlayer_ServerRPC((int)NetworkManager.Singleton.LocalClientId, hitClientId, currentChacter.attack);
                        }
                    }
                }
                //停止动画
                animator.SetInteger("status", 0);
                //子弹位置归零
                bullet.transform.position = startpos;
                // Broadcasting state 0 hides the bullet again after it has been returned to its
                // launch point.
                NetworkMgr.Instance.BulletState_ServerRPC((int)NetworkManager.Singleton.LocalClientId, 0);
            });
            // Starts the flight when the attack-front gap ends.
            sequence.Insert(Resources.Load<AnimationClip>("Animation/" + characterName + "/attack-front").length, attackTween);
        }

        // 攻击动作恢复
        sequence.Append(Timer.DOMoveX(0, Resources.Load<AnimationClip>("Animation/" + characterName + "/attack-back").length)).OnComplete(() =>
        {
            // Finishing the attack reopens input, clears roads, reruns each tile's
            // CollisionDetectionDown as ResetScope does but without moving RoadScope, and reshows
            // the attack grid if W is still held.
            isRun = false;
            roads.Clear();
            // 处理 scopeList 中的每个项目
            for (int i = 0; i < scopeList.Count; i++)
            {
                GameObject scopeItem = scopeList[i];
                if (scopeItem != null)
                {
                    ScopeEffect effect = scopeItem.GetComponent<ScopeEffect>();
                    if (effect != null)
                    {
                        effect.CollisionDetectionDown();
                    }
                    else
                    {
                        Debug.LogError($"Object {scopeItem.name} at index {i} does not have ScopeEffect component.");
                    }
                }
                else
                {
                    Debug.LogError($"Null reference at index {i} of {scopeList.Count}");
                }
            }
            for (int i = 0; i < attackList.Count; i++)
            {
                attackList[i].GetComponent<ScopeEffect>().CollisionDetectionDown();
            }
            // 当按下 W 键时显示攻击范围
            if (Input.GetKey(KeyCode.W))
            {
                ShowScope(ScopeType.Attack, true);
            }
        });

    }

    private void Move(string characterName, List<Vector3> path)
    {
        Debug.Log("Move:" + characterName + " " + transform.name);
        // This check keeps other characters' move events from animating this one.
        if (currentChacter.name != characterName)
        {
            return;
        }
        isRun = true;
        // 移动方向指示隐藏
        ShowScope(ScopeType.Move, false);
        // 播放移动动画
        animator.SetInteger("status", 1);


        // Clip names come from gameFacade.playerInfo.Character rather than characterName.
        Sequence sequence = DOTween.Sequence();
        // 这边DoMoveX(0)我是为了将操作延后来保证动画流畅性
        sequence.Append(Timer.DOMoveX(0, Resources.Load<AnimationClip>("Animation/" + gameFacade.playerInfo.Character + "/move-front").length));
        // 移动路径
        Vector3 basePos = transform.position;

        // Starts at 1, treating path[0] as the starting tile. Each target is basePos plus the
        // tile's local position, because tiles are offsets from where the move started rather than
        // from the previous step; from (10,0,5), tile (1,0,2) targets (11,0,7).
        for (int i = 1; i < path.Count; i++)
        {
            // path[i] must equal a scopeDic key exactly, which is why ToRoadByNav copies each
            // tile's y into the path; the target height comes from the tile.
            Vector3 pos = scopeDic[path[i]].transform.localPosition;

            //移动时改变角色朝向
            if (Mathf.Abs((path[i] - path[i - 1]).z) == 1)
            {
                // A step of +1 in z faces 0 degrees and −1 faces 180, while x steps face 90 or
                // −90; the turn is an AppendCallback, so it fires as that step begins.
                float angleY = (path[i] - path[i - 1]).z == 1 ? 0 : 180;
                sequence.AppendCallback(() => transform.eulerAngles = new Vector3(transform.eulerAngles.x, angleY, transform.eulerAngles.z));
            }
            if (Mathf.Abs((path[i] - path[i - 1]).x) == 1)
            {
                float angleY = (path[i] - path[i - 1]).x == 1 ? 90 : -90;
                sequence.AppendCallback(() => transform.eulerAngles = new Vector3(transform.eulerAngles.x, angleY, transform.eulerAngles.z));
            }

            #region 动画完整性测试=》每走三步，进行一次动作播放
            // Only the last step also returns the animator to idle; every step's completion calls
            // OnRoadExit on the tile just reached.
            if (i == path.Count - 1)
            {
                sequence.Append(transform.DOMove(basePos + pos, MoveSpeed).SetEase(Ease.Linear).
                OnComplete(() =>
                {
                    scopeDic[pos].GetComponent<ScopeEffect>().OnRoadExit();
                    animator.SetInteger("status", 0);
                }));
            }
            else
            {

                sequence.Append(transform.DOMove(basePos + pos, MoveSpeed).SetEase(Ease.Linear).
                OnComplete(() =>
                {
                    scopeDic[pos].GetComponent<ScopeEffect>().OnRoadExit();
                }));
            }
            #endregion
        }

        //在移动结束后再播放恢复动画
        sequence.Append(Timer.DOMoveX(0, Resources.Load<AnimationClip>("Animation/" + gameFacade.playerInfo.Character + "/move-back").length)).OnComplete(() =>
        {
            // 行走出口检测逻辑
            scopeDic[path[path.Count - 1]].GetComponent<ScopeEffect>().OnRoadExit();

            // The character has moved, so RoadScope is recentred under it and the tiles are
            // rechecked before input reopens.
            ResetScope();

            roads.Clear();
            isRun = false;
            RaycastHit hitCell;
            // Reads the tag of the collider directly below the new position to decide the terrain.
            Physics.Raycast(transform.position, Vector3.down, out hitCell);
            switch (hitCell.collider.tag)
            {
                // Pink cells count as collectible only for playerId 0 or 1, and orange only for 2
                // and above, so each team collects from its own colour; playerId 0 on an orange
                // cell gets Nomarl.
                case "Collectibles-pink":
                    if (gameFacade.PlayerInfo.playerId < 2)//这里对机器人不做判断，因为机器人并不会真的造成影响
                    {
                        gameFacade.OnTerrainTriggerEnter(gameFacade.PlayerInfo.Character, TerrainType.Collectibles);
                        localTerrainType = TerrainType.Collectibles;
                    }
                    else
                    {
                        gameFacade.OnTerrainTriggerEnter(gameFacade.PlayerInfo.Character, TerrainType.Nomarl);
                        localTerrainType = TerrainType.Nomarl;
                    }
                    break;
                case "Collectibles-orange":
                    if (gameFacade.PlayerInfo.playerId < 2)
                    {
                        gameFacade.OnTerrainTriggerEnter(gameFacade.PlayerInfo.Character, TerrainType.Nomarl);
                        localTerrainType = TerrainType.Nomarl;
                    }
                    else
                    {
                        gameFacade.OnTerrainTriggerEnter(gameFacade.PlayerInfo.Character, TerrainType.Collectibles);
                        localTerrainType = TerrainType.Collectibles;
                    }
                    break;
                // Commit and every other tag apply the same way to both teams.
                case "Commit":
                    gameFacade.OnTerrainTriggerEnter(gameFacade.PlayerInfo.Character, TerrainType.Commit);
                    localTerrainType = TerrainType.Commit;
                    break;
                default:
                    gameFacade.OnTerrainTriggerEnter(gameFacade.PlayerInfo.Character, TerrainType.Nomarl);
                    localTerrainType = TerrainType.Nomarl;
                    break;
            }

            // 当按下 Q 键时显示移动范围
            if (Input.GetKey(KeyCode.Q))
            {
                ShowScope(ScopeType.Move, true);
            }

        });
    }

    #region 显示攻击和移动范围方法
    // 控制攻击范围显示的方法
    //这里对攻击范围和移动范围做一样的处理
    private void ShowScope(ScopeType scopeType, bool isShow)
    {
        switch (scopeType)
        {
            case ScopeType.Move:
                // A tile is considered only inside the box |x|,|z| ≤ count+1 and |y| ≤ count.
                // Inside it, non-obstacle tiles are shown or hidden and marked OutCountCD when
                // their Manhattan distance is within currentMoveCount, InCountCD otherwise;
                // obstacle tiles are left untouched. Outside it, tiles are hidden and marked
                // InCountCD. With a move count of 2, (1,0,1) is OutCountCD, (3,0,0) is shown but
                // InCountCD, and (4,0,0) is hidden.
                for (int i = 0; i < scopeList.Count; i++)
                {
                    //卡CD中的保持绿色，
                    if (IsWithinCountRange(scopeList[i].transform.localPosition, (this.currentMoveCount + 1)))
                    {
                        if (!scopeList[i].GetComponent<ScopeEffect>().IsObstacle)
                        {
                            scopeList[i].GetComponent<SpriteRenderer>().enabled = isShow;
                            scopeList[i].GetComponent<BoxCollider>().enabled = isShow;
                            if (IsInRange(scopeList[i].transform.localPosition))
                            {
                                scopeList[i].GetComponent<ScopeEffect>().OutCountCD();
                            }
                            else
                            {
                                scopeList[i].GetComponent<ScopeEffect>().InCountCD();
                            }
                        }
                    }
                    else
                    {
                        scopeList[i].GetComponent<SpriteRenderer>().enabled = false;
                        scopeList[i].GetComponent<BoxCollider>().enabled = false;
                        scopeList[i].GetComponent<ScopeEffect>().InCountCD();
                    }
                }
                break;
            case ScopeType.Attack:
                // Attack tiles have no range filter; all of them are shown or hidden together.
                for (int i = 0; i < attackList.Count; i++)
                {
                    attackList[i].GetComponent<SpriteRenderer>().enabled = isShow;
                    attackList[i].GetComponent<BoxCollider>().enabled = isShow;
                }
                break;
            default:
                break;
        }


    }
    //判断高度
    private bool IsWithinCountRange(Vector3 pos, int count)
    {
        // With count 3 this accepts |x| and |z| up to 3 and |y| up to 2.
        return Mathf.Abs(pos.x) <= count && Mathf.Abs(pos.z) <= count && Mathf.Abs(pos.y) <= count - 1;
    }
    //判断范围
    private bool IsInRange(Vector3 pos)
    {
        // Manhattan distance on the grid; with CurrentMoveCount 2, (1,0,1) passes and (2,0,1) does
        // not.
        return Mathf.Abs(pos.x) + Mathf.Abs(pos.z) <= CurrentMoveCount;
    }
    private void UpdateScope(ScopeType scopeType)
    {
        Debug.Log("更新范围" + scopeType);
        switch (scopeType)
        {
            case ScopeType.Move:
                for (int i = 0; i < scopeList.Count; i++)
                {
                }
                break;
            case ScopeType.Attack:
                for (int i = 0; i < attackList.Count; i++)
                {
                    // Matches only corner tiles on the positive diagonal: with a move count of 2,
                    // the tile at x=2, z=2 gets OutCountCD, and the one at x=3, z=3 is shown with
                    // InCountCD.
                    if (attackList[i].transform.localPosition.x == CurrentMoveCount && attackList[i].transform.localPosition.z == currentMoveCount)
                    {
                        attackList[i].GetComponent<ScopeEffect>().OutCountCD();
                    }
                    //画出方形，更方便二维计算
                    else if (attackList[i].transform.localPosition.x == CurrentMoveCount + 1 && attackList[i].transform.localPosition.z == currentMoveCount + 1)
                    {
                        attackList[i].GetComponent<SpriteRenderer>().enabled = true;
                        attackList[i].GetComponent<BoxCollider>().enabled = true;
                        attackList[i].GetComponent<ScopeEffect>().InCountCD();
                    }
                }
                break;
            default:
                break;
        }
    }
    #endregion

    #region 移动操作：1.Nav，2.自写方法
    private void ToRoadByNav()
    {

        // Only a single clicked target starts a path search.
        if (roads.Count == 1)
        {
            var targetPoint = roads[0];

            //起点
            var firstPos = Vector3.zero;

            //终点
            var tarPos = new Vector3(targetPoint.x, 0, targetPoint.z);

            // Searches from Vector3.zero, the grid origin under the character, to the target
            // flattened to y 0.
            List<Vector3> paths = astar.FindPath(firstPos, tarPos);

            // A failed search undoes the click: the tile is released, roads is cleared and input
            // reopens.
            if (paths == null)
            {
                Debug.LogWarning("没有找到路径");
                // 取消这次选择，恢复操作
                scopeDic[targetPoint].GetComponent<ScopeEffect>().OnRoadExit();
                roads.Clear();
                isRun = false;
                return;
            }

            //路径中的点进行y轴偏移
            for (int j = 0; j < paths.Count; j++)
            {
                // Copies the y of the tile at the same x and z into each path point so the points
                // match scopeDic keys; path point (1,0,0) over a tile at (1,0.5,0) becomes
                // (1,0.5,0). If several tiles share x and z, the last one in scopeList wins.
                for (int k = 0; k < scopeList.Count; k++)
                {
                    if (scopeList[k].transform.localPosition.x == paths[j].x && scopeList[k].transform.localPosition.z == paths[j].z)
                    {
                        var temp = paths[j];
                        temp.y = scopeList[k].transform.localPosition.y;
                        paths[j] = temp;
                    }
                }
            }

            //遍历有路径点寻路
            if (paths != null && paths.Count > 0)
            {
                // Sends the path through the facade rather than calling Move directly.
                gameFacade.OnMoveTriggerEnter(currentChacter.name, paths);
            }
        }
    }
    private void ToRoadBySelf()
    {
        isRun = true;
        Sequence sequence = DOTween.Sequence();
        Vector3 startPos = transform.localPosition;
        // Walks each point in roads in turn, offset from the starting local position, but only
        // when there is more than one; each arrival calls OnRoadExit on that tile.
        if (roads.Count > 1)
        {
            for (int i = 0; i < roads.Count; i++)
            {
                Vector3 currentPos = roads[i];
                sequence.Append(transform.DOMove(startPos + currentPos, MoveSpeed).
                    OnComplete(() => scopeDic[currentPos].GetComponent<ScopeEffect>().OnRoadExit()));
            }

            sequence.OnComplete(() =>
            {
                // Afterwards RoadScope sits at the character's x and z, with y set 0.49 below the
                // character and rounded to three decimals, so y 1.0 gives 0.51.
                RoadScope.localPosition = new Vector3(transform.localPosition.x,
                  Mathf.Round((transform.position.y - 0.49f) * 1000) / 1000.0f, transform.localPosition.z);
                roads.Clear();
                isRun = false;
                //特出情况，在移动出面板的时候下来的面板还是之前的位置，这里进行一个重置，因为没有提示判断地形所以每次移动都会重置一个界面区域
                for (int i = 0; i < scopeList.Count; i++)
                {
                    scopeList[i].GetComponent<ScopeEffect>().CollisionDetectionDown();
                }
            });
        }
    }
    #endregion


    /// <summary>
    /// 用于更新范围显示中，更新字典数据解决问题，作为触碰检测的回调函数
    /// </summary>
    /// <param name="scopeItem"></param>
    /// <param name="scopeType"></param>
    public void UpdateDict(GameObject scopeItem, ScopeType scopeType)
    {
        // Callback for a tile whose local position has changed: the entry holding that object is
        // found by value, removed, and re-added under the tile's current localPosition. Attack
        // tiles have no dictionary entry, so nothing happens for them.
        switch (scopeType)
        {
            case ScopeType.Move:
                foreach (var item in scopeDic)
                {
                    if (item.Value == scopeItem)
                    {
                        GameObject value = item.Value;
                        // Add throws if another tile already sits under the new key.
                        scopeDic.Remove(item.Key);
                        scopeDic.Add(value.transform.localPosition, value);
                        // The break is required because the dictionary was modified inside the
                        // foreach, and continuing the enumeration would throw.
                        break;
                    }
                }
                break;
            case ScopeType.Attack:
                break;
            default:
                break;
        }
    }

    #region 处理范围生成的工具方法
    // 生成以基点为中心的菱形范围（攻击和移动范围）
    private void CreateDiamondFormation(string scopeType) // 添加scopeType参数
    {
        // Both grids are diamonds of tiles with |x|+|z| ≤ size−1 at y 0, with x taken from j and z
        // from i, centred on the character's tile.
        switch (scopeType) // 根据scopeType切换逻辑
        {
            case "Move":
                // size is moveRange+1, so the move grid holds every tile within Manhattan distance
                // moveRange; moveRange 2 gives 13 tiles including the centre.
                size = (int)currentChacter.moveRange + 1;

                for (int i = -size + 1; i < size; i++)
                {
                    for (int j = -size + 1; j < size; j++)
                    {
                        //放置角色位置时从检测范围移除
                        if (Mathf.Abs(j) + Mathf.Abs(i) <= size - 1)
                        {
                            Vector3 pos = new Vector3(j, 0, i);
                            InstantiateMoveScope(pos);
                        }
                    }
                }
                break;
            case "Attack":
                // size is attackRange without the +1, so attack tiles reach distance
                // attackRange−1; attackRange 3 gives 13 tiles, 1 gives only the centre, and 0
                // gives none.
                size = (int)currentChacter.attackRange;

                for (int i = -size + 1; i < size; i++)
                {
                    for (int j = -size + 1; j < size; j++)
                    {
                        if (Mathf.Abs(j) + Mathf.Abs(i) <= size - 1)
                        {
                            Vector3 pos = new Vector3(j, 0, i);
                            InstantiateAttackScope(pos);
                        }
                    }
                }
                break;
            default:
                break;
        }
    }


    // 实例化移动范围预制件到指定位置
    private void InstantiateMoveScope(Vector3 pos)
    {
        // 实例化游戏物体预制体并设置其位置和名称
        GameObject scopeItem = Instantiate(scopePrefab, pos, Quaternion.identity, RoadScope);
        // Named by the grid coordinates x and z.
        scopeItem.name = $"({pos.x},{pos.z})";
        // Instantiate treats pos as a world position, so the local position relative to RoadScope
        // is set explicitly here.
        scopeItem.transform.localPosition = pos;

        // Rotates the sprite to lie flat on the ground plane, at half scale.
        scopeItem.transform.localEulerAngles = new Vector3(-90, 0, 0);
        scopeItem.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);

        scopeItem.GetComponent<ScopeEffect>().CrossingHeight = 3;
        scopeItem.GetComponent<ScopeEffect>().playerChoose = this;

        // Registered in both dictionaries before CollisionDetectionDown runs, so if that check
        // moves the tile and calls UpdateDict, the entry already exists; a duplicate position
        // would make Add throw.
        scopeDic.Add(scopeItem.transform.localPosition, scopeItem);

        astar.scopeDic.Add(scopeItem.transform.localPosition, scopeItem);

        //用于处理各个正方体预制体范围判定
        //进行范围判定
        scopeList.Add(scopeItem);
        scopeItem.GetComponent<ScopeEffect>().CollisionDetectionDown();

        //于处理各个正方体预制体显示判定
        //进行显示判定，隐藏精灵表现和碰撞体
        scopeItem.GetComponent<SpriteRenderer>().enabled = false;
        // Kept hidden with its collider off until ShowScope enables it, so hidden tiles cannot
        // catch clicks.
        scopeItem.GetComponent<BoxCollider>().enabled = false;


    }


    private void InstantiateAttackScope(Vector3 pos)
    {
        // 实例化游戏物体预制体并设置其位置和名称
        GameObject scopeItem = Instantiate(scopePrefab, pos, Quaternion.identity, RoadScope);
        scopeItem.name = $"({pos.x},{pos.z})";
        scopeItem.transform.localPosition = pos;

        scopeItem.transform.localEulerAngles = new Vector3(-90, 0, 0);
        scopeItem.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);

        scopeItem.GetComponent<ScopeEffect>().CrossingHeight = 3;
        scopeItem.GetComponent<ScopeEffect>().playerChoose = this;
        attackList.Add(scopeItem);
        // The tag is set before CollisionDetectionDown runs and is what Update uses to treat a
        // click as an attack.
        scopeItem.tag = "AttackScope";
        scopeItem.GetComponent<ScopeEffect>().CollisionDetectionDown();

        //隐藏精灵表现和碰撞体
        scopeItem.GetComponent<SpriteRenderer>().enabled = false;
        scopeItem.GetComponent<BoxCollider>().enabled = false;
    }


    #endregion


    public override void OnDestroy()
    {
        // gameFacade is set only on the owner, so only owner copies unsubscribe from its triggers.
        if (gameFacade != null)
        {
            gameFacade.OnMoveTrigger -= Move;
            gameFacade.OnAttackTrigger -= Attack;
        }

        // Every copy subscribed in Awake, so every copy unsubscribes here.
        NetworkMgr.Instance.OnBulletStateTrigger -= OnBulletStateTrigger;
        base.OnDestroy();
    }

}
