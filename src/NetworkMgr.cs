/*
 * Relays gameplay events from any peer through the server to every client and the host. Each
 * public ServerRPC runs on the server and calls a matching ClientsAndHost RPC, which raises a C#
 * event for local subscribers. There are four channels: player hits, bullet state, game state and
 * scene events. Both hops return silently when no NetworkManager is listening, so no event fires
 * anywhere.
 */
using Unity.Netcode;
using UnityEngine;

public class NetworkMgr : NetworkBehaviour
{
    public delegate void BehaviourEvent(int attackId, int clientId, float damage);
    public event BehaviourEvent OnHitPlayerTrigger;
    public delegate void BulletStateEvent(int clientId, int state);
    public event BulletStateEvent OnBulletStateTrigger;
    public delegate void GameStateEvent(int clientId, GameState gameState);
    public event GameStateEvent OnGameStateTrigger;
    public delegate void SceneEvent(int clientId, int state);
    public event SceneEvent OnSceneEventTrigger;

    private static NetworkMgr instance;
    public static NetworkMgr Instance
    {
        get  
        {
            // Falls back to a scene search when Instance is read before Awake has run.
            if(instance == null)
                instance = FindAnyObjectByType<NetworkMgr>();
            return instance;
        }
    }

    void Awake()
    {
        // Each Awake overwrites the cache, so if two objects exist the last one awakened wins.
        instance = this;
    }

    /// <summary>
    /// 攻击玩家
    /// </summary>
    /// <param name="attackId"></param>
    /// <param name="clientId"></param>
    /// <param name="damage"></param>
    [Rpc(SendTo.Server)]
    public void OnHitPlayer_ServerRPC(int attackId, int clientId, float damage)
    {
        if (NetworkManager == null || !NetworkManager.IsListening)
            return;
        // Runs on the server; the forwarded RPC reaches every client and the host, including
        // whichever peer sent the hit.
        OnHitPlayer_HostAndClientRPC(attackId, clientId, damage);
    }

    [Rpc(SendTo.ClientsAndHost)]
    void OnHitPlayer_HostAndClientRPC(int attackId, int clientId, float damage)
    {
        if (NetworkManager == null || !NetworkManager.IsListening)
            return;
        // Subscribers receive the three values unchanged; with no subscribers the call does
        // nothing.
        OnHitPlayerTrigger?.Invoke(attackId, clientId, damage);
    }

    /// <summary>
    /// 改变子弹状态
    /// </summary>
    /// <param name="clientId"></param>
    /// <param name="state"></param>
    [Rpc(SendTo.Server)]
    public void BulletState_ServerRPC(int clientId, int state)
    {
        if (NetworkManager == null || !NetworkManager.IsListening)
            return;
        BulletState_HostAndClientRPC(clientId, state);
    }

    [Rpc(SendTo.ClientsAndHost)]
    void BulletState_HostAndClientRPC(int clientId, int state)
    {
        if (NetworkManager == null || !NetworkManager.IsListening)
            return;
        // The state integer is passed through uninterpreted; its meaning is up to subscribers.
        OnBulletStateTrigger?.Invoke(clientId, state);
    }

    public void OnGameState(int clientId, GameState gameState)
    {
        // Raises the event only on this machine; OnGameState_ServerRPC is the route that reaches
        // every peer.
        OnGameStateTrigger?.Invoke(clientId, gameState);
    }

    /// <summary>
    /// 改变游戏状态
    /// </summary>
    /// <param name="clientId"></param>
    /// <param name="gameState"></param>
    [Rpc(SendTo.Server)]
    public void OnGameState_ServerRPC(int clientId, GameState gameState)
    {
        if (NetworkManager == null || !NetworkManager.IsListening)
            return;
        OnGameState_HostAndClientRPC(clientId, gameState);
    }

    [Rpc(SendTo.ClientsAndHost)]
    void OnGameState_HostAndClientRPC(int clientId, GameState gameState)
    {
        if (NetworkManager == null || !NetworkManager.IsListening)
            return;
        // Routing through OnGameState means local and networked game-state changes reach the same
        // subscribers.
        OnGameState(clientId, gameState);
    }

    [Rpc(SendTo.Server)]
    public void OnSceneEvent_ServerRPC(int clientId, int state)
    {
        if (NetworkManager == null || !NetworkManager.IsListening)
            return;
        OnSceneEvent_HostAndClientRPC(clientId, state);
    }

    [Rpc(SendTo.ClientsAndHost)]
    void OnSceneEvent_HostAndClientRPC(int clientId, int state)
    {
        if (NetworkManager == null || !NetworkManager.IsListening)
            return;
        OnSceneEventTrigger?.Invoke(clientId, state);
    }
}
