/*
 * Base class for UI screens. It holds each screen's configuration fields and forwards show and
 * hide requests to a RenpyScreenManager, which SetScreenManager must supply before RequestShow or
 * RequestHide is called. Initialize runs the required OnInitializeStyle. Return,
 * UnfocusSelectables, Save, Load and the show, hide and refresh hooks do nothing by default,
 * GetDefaultSelectable returns null, and Serialisable is false unless overridden.
 */
using UnityEngine;
using UnityEngine.UI;
using System.IO;
using System.Runtime.Serialization;

public abstract class RenpyScreenBehaviour : MonoBehaviour
{
    [Header("RenpyScreen")]
    public RenpyScreenID screenID;
    public string screenName;
    public bool modal;
    public int zorder;
    public bool defaultActive;
    public int MenuFocusPriority;
    public bool IsSubScreen = false;
    protected RenpyScreenManager m_ScreenManager;

    public abstract void OnInitializeStyle();
    public virtual void OnRefreshStyle() { }
    public virtual void OnShow() { }
    public virtual void OnHide() { }
    public virtual bool Serialisable { get { return false; } }
    
    public void RequestShow()
    {
        m_ScreenManager.RequestShowScreen(this);
    }

    public void RequestHide()
    {
        m_ScreenManager.RequestHideScreen(this);
    }

    public void Initialize()
    {
        OnInitializeStyle();
    }

    public virtual void SetScreenManager(RenpyScreenManager manager)
    {
        m_ScreenManager = manager;
    }

    public virtual void Return()
    {

    }

    public virtual Selectable GetDefaultSelectable()
    {
        return null;
    }

    public virtual void UnfocusSelectables()
    {

    }

    public virtual void Save(Stream stream, IFormatter formatter)
    {

    }

    public virtual void Load(Stream stream, IFormatter formatter)
    {

    }
}
