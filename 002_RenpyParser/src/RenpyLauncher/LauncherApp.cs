/*
 * Base class for launcher apps, giving virtual lifecycle, update, save/load and selection hooks
 * whose defaults do nothing or return None, false-free defaults, so subclasses override only what
 * they need.
 */
using System.IO;
using System.Runtime.Serialization;
using UnityEngine;
using UnityPS;

namespace RenpyLauncher
{
    public abstract class LauncherApp : MonoBehaviour
    {
        public Sprite icon;

        public LauncherAppId appId;

        public GameObject notificationIcon;

        public virtual void OnAppStart()
        {
        }

        /// <summary>
        /// Default returns None; FileViewerApp overrides this to return another app's id when it
        /// wants to leave.
        /// </summary>
        public virtual LauncherAppId OnAppUpdate()
        {
            return LauncherAppId.None;
        }

        public virtual void RequestAppClose()
        { 
        }
 
        public virtual void OnAppClose()
        { 
        }

        public virtual void SaveLauncher(Stream stream, IFormatter formatter)
        {
        }

        public virtual void LoadLauncher(Stream stream, IFormatter formatter)
        {
        }

        public virtual void OnLauncherLoaded()
        {
        }

        /// <summary>
        /// Mobile builds never support the mini player; elsewhere it is supported unless a subclass
        /// overrides this.
        /// </summary>
        public virtual bool SupportsMiniPlayer()
        {
            if (LauncherMain.IsMobileVersion())
                return false;

            return true;
        }

        public virtual GameObject DefaultSelectedObject()
        {
            return null;
        }
    }
}
