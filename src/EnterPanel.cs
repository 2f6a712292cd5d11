/*
 * Pulses the text's alpha until Click is called, then shows it white, waits half a second and
 * switches to the hall panel.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class EnterPanel : BasePanel
{
    private Text blinkText;
    private bool isClick;
    private float startTime;

    public override void OnEnter()
    {
        base.OnEnter();
        blinkText = this.transform.GetChild(0).GetComponent<Text>();

        startTime = Time.time;
        StartCoroutine(Blink());
    }

    public void Click()
    {
        isClick = true;
    }

    public IEnumerator Blink()
    {
        while (!isClick)
        {
            // Alpha rises from 0 to 1 in the first second of each cycle and falls back in the
            // second; at 1.5 s, PingPong gives 0.5.
            float elapsedTime = (Time.time - startTime) % 2.0f; // 闪烁周期为2秒
            float alpha = Mathf.Lerp(0f, 1f, Mathf.PingPong(elapsedTime, 1.0f));
            blinkText.color = new Color(blinkText.color.r, blinkText.color.g, blinkText.color.b, alpha);
            yield return null;
        }
        blinkText.color = Color.white;
        yield return new WaitForSeconds(0.5f);
        uiMgr.PopPanel(UIPanelType.Enter);
        uiMgr.PushUI(UIPanelType.HallPanel);
    }

    public override void OnExit()
    {
        base.OnExit();
        // Stops Blink if the panel leaves before a click.
        StopAllCoroutines();
    }
}
