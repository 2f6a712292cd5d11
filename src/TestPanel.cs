/*
 * A panel that adds nothing to BasePanel's enter and exit behaviour.
 */
using UnityEngine;

public class TestPanel : BasePanel
{
    public override void OnEnter()
    {
        base.OnEnter();
    }
    public override void OnExit()
    {
        base.OnExit();
    }
}
