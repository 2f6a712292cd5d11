/*
 * Loads, caches and tracks UI panels. Panel prefab paths come from a JSON resource read in OnInit.
 * GetUI instantiates a panel under the Canvas on first request, wires it to the facade, this
 * manager and the NetworkManager, and caches it in panelDict, while panelStack lists open panels
 * with the newest last. Push methods show a panel, pop methods remove it from that list and call
 * OnExit, and button sounds are raised through the OnButtonClick event.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

[System.Serializable]
public class UIPanelTypeJson
{
    public List<UIPanelInfo> infoList;
}

public class UIManager : IManager
{
    private GameFacade facade;
    private NetworkManager networkManager;
    
    private Platform platform;
    private Dictionary<UIPanelType, string> panelPathDict;
    private Dictionary<UIPanelType, BasePanel> panelDict;
    private List<BasePanel> panelStack;
    /// <summary>
    /// A value other than None is pushed on the next Update and then reset.
    /// </summary>
    UIPanelType panelTypeToPush = UIPanelType.None;

    public UIManager(GameFacade facade)
    {
        this.facade = facade;
    }
    /// <summary>
    /// Order matters: panel paths and the NetworkManager must be ready before the first panel is
    /// pushed, since GetUI uses both.
    /// </summary>
    public void OnInit()
    {
        GetPanelJson();
        networkManager = Object.FindAnyObjectByType<NetworkManager>();
        PushPanel(UIPanelType.Enter);
    }

    public void Update()
    {
        
        if (panelTypeToPush != UIPanelType.None)
        {
            PushPanel(panelTypeToPush);
            panelTypeToPush = UIPanelType.None;
        }
    }

    void GetPanelJson()
    {
        panelPathDict = new Dictionary<UIPanelType, string>();
        var json = Resources.Load<TextAsset>("Json/UIPanelType");
        var uiPanelTypeJson = JsonUtility.FromJson<UIPanelTypeJson>(json.text);
        foreach (var uiPanelInfo in uiPanelTypeJson.infoList)
        {
            // Dictionary.Add throws if the JSON lists one panel type twice.
            panelPathDict.Add(uiPanelInfo.panelType, uiPanelInfo.path);
        }  
    }
    void PushPanel(UIPanelType panelType)
    {

        if (panelStack == null)
        {
            panelStack = new List<BasePanel>();
        }

        // GetUI also appends the panel to panelStack, so pushing makes it the top unless it was
        // already listed.
        BasePanel panel = GetUI(panelType);
        panel.OnEnter();
        panel.gameObject.SetActive(true);
    }

    public  void PopPanel() {  // 关最上层
        if (panelStack == null)
        {
            panelStack = new List<BasePanel>();
        }
    
        // 如果栈中没有面板就直接返回
        if (panelStack.Count <= 0) return;
    
        // 取当前栈顶的面板
        BasePanel topPanel = panelStack[panelStack.Count - 1];
        panelStack.Remove(topPanel);
        topPanel.OnExit();
    }
    
    /// <summary>
    /// Needs panelStack to exist already; a panel not yet loaded is instantiated by GetUI and then
    /// removed again.
    /// </summary>
    public void PopPanel(UIPanelType uIPanelType) {
        BasePanel topPanel = GetUI(uIPanelType);
        panelStack.Remove(topPanel);
        topPanel.OnExit();
    }
    
    public void PopAll()
    {
        // Closes panels from the oldest to the newest.
        while (panelStack.Count > 0)
        {
             panelStack[0].OnExit();
             panelStack.RemoveAt(0);
        }
    }

    BasePanel GetUI(UIPanelType panelType)
    {
        if (panelDict == null)
        {
            panelDict = new Dictionary<UIPanelType, BasePanel>();
        }

        BasePanel panel;
        if (!panelDict.TryGetValue(panelType, out panel))
        {
            string path;
            panelPathDict.TryGetValue(panelType, out path);


            // The scene object named Canvas becomes the parent of the new panel.
            GameObject instdPanel = UnityEngine.Object.Instantiate(Resources.Load(path), GameObject.Find("Canvas").transform) as GameObject;
            panel = instdPanel.GetComponent<BasePanel>();
            panel.Facade = this.facade;
            panel.UIMgr = this;
            panel._NetworkManager = networkManager;
            panelDict.Add(panelType, panel);
            panelStack.Add(panel);
        }
        else if (!panelStack.Contains(panel))
        {
            panelStack.Add(panel);
        }
        return panel;
    }

    /// <summary>
    /// Subscribers receive a name or clip string plus the AudioSource to play it on.
    /// </summary>
    public delegate void ButtonClickEventHandler(string BtnName,AudioSource audioSource);
    public event ButtonClickEventHandler OnButtonClick;

    public virtual void TriggerButtonClick(string audioClip,AudioSource audioSource)
    {
        OnButtonClick?.Invoke(audioClip,audioSource);
    }

    public void CloseButton(Transform parent)
    {
        GameObject closeBtn = Object.Instantiate(Resources.Load<GameObject>("UIPanel/Close"), parent);
        // The AudioSource is taken from parent, which is the button's new parent.
        AudioSource audioSource = closeBtn.transform.parent.GetComponent<AudioSource>();
        closeBtn.GetComponent<Button>().onClick.AddListener(() =>
        {
            TriggerButtonClick(closeBtn.name, audioSource);
            // 关闭按钮所在的面板
            BasePanel panel = parent.GetComponent<BasePanel>();
            // Removes only this panel from panelStack and exits it, leaving other panels open.
            panelStack.Remove(panel);
            panel.OnExit();
        });
    }
    
    public void PushUI(UIPanelType panelType,Transform parent = null,string content = null,string audioClip = null,bool closeBtn = false)
    {
        if(panelStack == null)
            panelStack = new List<BasePanel>();
        BasePanel panel= GetUI(panelType);
        // Moving the panel to the last sibling draws it above the other children of its parent.
        panel.transform.SetAsLastSibling();
        if (content!=null)
        {
            panel.gameObject.transform.Find("Text").GetComponent<Text>().text = content;
        }

        if (parent!=null)
        {
            // worldPositionStays false keeps the panel's local layout under the new parent.
            panel.gameObject.transform.SetParent(parent,false);
        }

        if (audioClip != null)
        {
            TriggerButtonClick(audioClip,panel.GetComponent<AudioSource>());
        }

        if (closeBtn)
        {
            // Instantiated prefabs are named with a (Clone) suffix, so this check prevents a
            // second close button on repeated pushes.
            if(panel.transform.Find("Close(Clone)") == null)
                CloseButton(panel.gameObject.transform);
        }
        panel.OnEnter();
    }

    public bool IsOpen(UIPanelType uIPanelType)
    {
        BasePanel panel = null;
        // A panel never loaded counts as closed; otherwise the panel reports its own state.
        if (panelDict != null) panelDict.TryGetValue(uIPanelType, out panel);
        if (panel == null) return false;
        
        return panel.IsOpen();
    }
}
