/*
 * Opens the room panel and then pops the hall when the start button handler runs.
 */
using UnityEngine;
using UnityEngine.UI;

public class HallPanelPanel : BasePanel
{
    public override void OnEnter()
    {
        base.OnEnter();
    }

    public override void OnExit()
    {
        base.OnExit();
    }

    public void BtnStartRoom()
    {
        uiMgr.PushUI(UIPanelType.RoomPanel);
        uiMgr.PopPanel(UIPanelType.HallPanel);
    }
}
