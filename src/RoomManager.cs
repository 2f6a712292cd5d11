/*
 * Keeps the lobby room list in sync over Netcode for GameObjects. When the local client connects,
 * it registers stop and disconnect handlers, gives itself a random name and sends its PlayerInfo
 * as JSON to the server. The server assigns a free seat index as playerId, adds the player to
 * facade.Room, redraws its team panel and broadcasts the whole room as JSON to everyone. Leaving
 * follows the same path in reverse, and UpdateTeamPanel_ClientRpc rebuilds each peer's room copy
 * and slot labels from that broadcast.
 */
using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class RoomManager : NetworkBehaviour
{
    private GameFacade facade;
    private Transform teamPanel;
    private bool findIndex;
    private NetworkManager networkManager;

    /// <summary>
    /// Finds the NetworkManager lazily on first use and caches it in networkManager.
    /// </summary>
    private NetworkManager _NetworkManager
    {
        get
        {
            // 在需要使用 networkManager 属性时提供一个属性访问器
            if (networkManager == null)
            {
                networkManager = FindAnyObjectByType<NetworkManager>();
            }

            return networkManager;
        }
    }

    private void Awake()
    {
        facade = GameFacade.Instance;
    }

    void Start()
    {
    }

    public void NetworkManager_Connected()
    {
        // Removing before adding keeps a single subscription even if this method runs more than
        // once.
        _NetworkManager.OnClientStopped -= NetworkManager_OnClientStopped;
        _NetworkManager.OnClientStopped += NetworkManager_OnClientStopped;
        // 客户端停止后已无法再发离开请求，由服务器在它断开时移除
        _NetworkManager.OnClientDisconnectCallback -= NetworkManager_OnClientDisconnect;
        _NetworkManager.OnClientDisconnectCallback += NetworkManager_OnClientDisconnect;
        // Reads the field directly; the property calls above have already filled it.
        facade.PlayerInfo.clientId = (int)networkManager.LocalClientId;
        // Random.Range with int bounds excludes the upper bound, so names are four digits from
        // 1000 to 9998.
        facade.PlayerInfo.playerName = UnityEngine.Random.Range(1000, 9999).ToString();
        Debug.Log("NetworkManager_Connected" + facade.PlayerInfo.playerName);
        if (IsClient)
        {
            // Slot i of the team panel is child i of Room/team, and its name text shows the player
            // whose playerId is i.
            teamPanel = FindAnyObjectByType<RoomPanelPanel>().transform.Find("Room/team");
            var playerInfoJson = JsonUtility.ToJson(facade.PlayerInfo);
            PlayerJoin_ServerRpc(playerInfoJson);
        }
    }
    public void NetworkManager_OnClientStopped(bool wasHost)
    {
        facade.PlayerInfo.state = 0;
        PlayerLeave_ServerRpc(JsonUtility.ToJson(facade.PlayerInfo));
    }
    void NetworkManager_OnClientDisconnect(ulong clientId)
    {
        // Only a server that has a room looks up the dropped client by clientId; everywhere else
        // playerInfo stays null and nothing is sent.
        PlayerInfo playerInfo = IsServer && facade.Room != null ? facade.Room.players.Find(p => p.clientId == (int)clientId) : null;
        if (playerInfo != null)
        {
            PlayerLeave_ServerRpc(JsonUtility.ToJson(playerInfo));
        }
    }
    //任意客户端都能向Server请求Rpc来执行该方法
    [Rpc(SendTo.Server)]
    void PlayerLeave_ServerRpc(string playerInfo)
    {
        // Players are matched by playerId, which is the seat index, not by clientId or name; only
        // the first match is removed.
        var playerInfoLeave = JsonUtility.FromJson<PlayerInfo>(playerInfo);
        // 在服务器上处理来自客户端的消息
        for (int i = 0; i < facade.Room.players.Count; i++)
        {
            if (facade.Room.players[i].playerId == playerInfoLeave.playerId)
            {
                facade.Room.players.RemoveAt(i);
                break;
            }
        }

        // Clears each slot, then fills it from the player holding that seat, e.g. players with ids
        // 0 and 2 fill slots 0 and 2 and leave slot 1 empty.
        for (int i = 0; i < teamPanel.childCount; i++)
        {
            teamPanel.GetChild(i).Find("name").GetComponent<UnityEngine.UI.Text>().text = null;
            for (int j = 0; j < facade.Room.players.Count; j++)
            {
                if (facade.Room.players[j].playerId == i)
                {
                    teamPanel.GetChild(i).Find("name").GetComponent<UnityEngine.UI.Text>().text =
                        facade.Room.players[j].playerName;
                    break;
                }
                else
                {
                    teamPanel.GetChild(i).Find("name").GetComponent<UnityEngine.UI.Text>().text = null;
                }
            }
        }

        // Broadcast after the server's own update so every peer, host included, replaces its room
        // copy.
        UpdateTeamPanel_ClientRpc(JsonUtility.ToJson(facade.Room));
    }

    [Rpc(SendTo.Server)]
    void PlayerJoin_ServerRpc(string playerInfo)
    {
        var playerInfoJoin = JsonUtility.FromJson<PlayerInfo>(playerInfo);

        Debug.Log("玩家：" + playerInfoJoin.playerName + "加入，当前id" + playerInfoJoin.playerId);
        // 在服务器上处理来自客户端的消息
        for (int i = 0; i < facade.Room.players.Count; i++)
        {
            // A name already in the room marks a repeated join, which is dropped.
            if (facade.Room.players[i].playerName == playerInfoJoin.playerName)
            {
                return;
            }
        }

        // Takes the lowest seat index not in use: with ids 0 and 2 taken and roomSize 4, i=0 is
        // rejected and i=1 is chosen.
        for (int i = 0; i < facade.Room.roomSize; i++)
        {
            findIndex = true;
            for (int j = 0; j < facade.Room.players.Count; j++)
            {
                if (facade.Room.players[j].playerId == i)
                {
                    findIndex = false;
                }
            }

            if (findIndex == false)
            {
                Debug.Log("当前id" + 0 + "找不到位置");
            }
            else
            {
                playerInfoJoin.playerId = i;
                Debug.Log("玩家" + playerInfoJoin.playerName + "当前id" + playerInfoJoin.playerId);
                break;
            }
        }
        // 房间已满
        if (!findIndex)
        {
            return;
        }

        facade.Room.players.Add(playerInfoJoin);
        for (int i = 0; i < teamPanel.childCount; i++)
        {
            for (int j = 0; j < facade.Room.players.Count; j++)
            {
                if (facade.Room.players[j].playerId == i)
                {
                    teamPanel.GetChild(i).Find("name").GetComponent<UnityEngine.UI.Text>().text =
                        facade.Room.players[j].playerName;
                    break;
                }
                else
                {
                    teamPanel.GetChild(i).Find("name").GetComponent<UnityEngine.UI.Text>().text = null;
                }
            }
        }

        Debug.Log("PlayerJoin_ServerRpc!" + facade.Room.players.Count);
        var strJson = JsonUtility.ToJson(facade.Room);
        Debug.Log(strJson);
        UpdateTeamPanel_ClientRpc(strJson);
    }

    [Rpc(SendTo.Everyone)]
    void UpdateTeamPanel_ClientRpc(string playerRoom)
    {
        // The broadcast room replaces the local copy outright instead of being merged into it.
        facade.Room = JsonUtility.FromJson<PlayerRoom>(playerRoom);
        for (int i = 0; i < teamPanel.childCount; i++)
        {
            teamPanel.GetChild(i).Find("name").GetComponent<UnityEngine.UI.Text>().text = null;
            for (int j = 0; j < facade.Room.players.Count; j++)
            {
                if (facade.Room.players[j].playerId == i)
                {
                    teamPanel.GetChild(i).Find("name").GetComponent<UnityEngine.UI.Text>().text =
                        facade.Room.players[j].playerName;
                    break;
                }
                else
                {
                    teamPanel.GetChild(i).Find("name").GetComponent<UnityEngine.UI.Text>().text = null;

                    // A room entry whose playerName matches the local one, when met in this
                    // branch, supplies the seat the server gave this peer.
                    if (facade.Room.players[j].playerName == facade.PlayerInfo.playerName)
                    {
                        facade.PlayerInfo.playerId = facade.Room.players[j].playerId;
                    }
                }
            }
        }
    }
}
