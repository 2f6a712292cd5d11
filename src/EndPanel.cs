/*
 * Shows the match result with the game paused. BackMenu loads the Menu scene, pops the competition
 * and end panels, clears player and room data and shuts networking down.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class EndPanel : BasePanel
{
    public override void OnEnter()
    {
        base.OnEnter();
        // Scaled time stops while the result shows; OnExit restores it.
        Time.timeScale = 0;
    }

    public void BackMenu()
    {
        //加载回开始场景
        Facade.LoadNextScene("Menu");
        uiMgr.PopPanel(UIPanelType.CompetitionPanel);
        facade.PlayerInfo.Character = null;
        facade.PlayerInfo.playerId = 0;
        facade.Room = null;
        //关闭NetWork可能异常，先把对象都回收掉
        if (_NetworkManager.IsHost)
        {
            // Iterates a copy because removing from SpawnedObjects while enumerating it would
            // throw.
            foreach (KeyValuePair<ulong, NetworkObject> item in new Dictionary<ulong, NetworkObject>(_NetworkManager.SpawnManager.SpawnedObjects))
            {
                item.Value.Despawn(false);
                _NetworkManager.SpawnManager.SpawnedObjects.Remove(item.Key);
            }
        }
        _NetworkManager.Shutdown(false);
        uiMgr.PopPanel(UIPanelType.End);
    }

    public override void OnExit()
    {
        base.OnExit();
        Time.timeScale = 1;
    }
}
