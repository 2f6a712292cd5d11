/*
 * Base class for UI panels, built as a networked behaviour, whose visibility is the GameObject's
 * active flag. OnEnter and OnResume activate it, OnExit deactivates it, OnPause does nothing
 * unless overridden, and IsOpen reports the result.
 */
using Unity.Netcode;
using UnityEngine;

public class BasePanel : NetworkBehaviour
{
    protected UIManager uiMgr;
    /// <summary>
    /// The UI manager reference is write-only from outside; subclasses read the protected field.
    /// </summary>
    public UIManager UIMgr
    {
        set
        {
            uiMgr = value;
        }
    }
    protected GameFacade facade;
    public GameFacade Facade
    {
        get { return facade; }
        set { facade = value; }
    }
    protected NetworkManager networkManager;
    public NetworkManager _NetworkManager
    {
        get
        {
            // Looks the NetworkManager up on first read and caches it; a value set beforehand
            // skips the search.
            if(networkManager == null)
                networkManager = FindAnyObjectByType<NetworkManager>();
            return networkManager;
        }
        set
        {
            networkManager = value;
        }
    }


    //页面显示出来
    //想要玩家主动进入到界面上来
    public virtual void OnEnter()
    {
        gameObject.SetActive(true);
    }

    //界面退出
    public virtual void OnExit()
    {
        gameObject.SetActive(false);
    }

    //界面暂停
    public virtual void OnPause()
    {

    }

    //界面继续
    public virtual void OnResume()
    {
        gameObject.SetActive(true);
    }

    public virtual bool IsOpen()
    {
        // Returns false when any parent is inactive, even right after OnEnter.
        return gameObject.activeInHierarchy;
    }
}
