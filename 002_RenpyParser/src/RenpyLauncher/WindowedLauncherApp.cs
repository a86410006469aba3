using System.Collections;
using UnityEngine;
using UnityPS;
using UnityEngine.UI;
using TMPro;

namespace RenpyLauncher
{
    public abstract class WindowedLauncherApp : LauncherApp
    {
        protected DesktopApp desktopApp;

        public GameObject Window;
        public RectTransform WindowRectTransform;
        public Image FadeInImage;

        protected GoTweenFlow m_AppStartFlow, m_AppRevealFlow, m_AppCloseFlow;

        protected bool m_Starting, m_Started, m_Close, m_Closing, m_Closed;
        protected bool m_AppStartFlowFinished, m_SkipCloseAnimation, m_WaitedForActive;

        protected LauncherAppId m_NextApp;

        public override void OnAppStart()
        {
            m_Starting = true;

            m_Started = false;
            m_WaitedForActive = false;

            m_Close = false;
            m_Closing = false;
            m_Closed = false;
            m_AppStartFlowFinished = false;

            m_NextApp = LauncherAppId.Desktop;

            RenpyInputManager.Instance.enabled = false;

            // Grab desktop app to perform the window animations.
            // We cannot rely on this being set during construction, so do it here.
            if (!desktopApp)
                desktopApp = Renpy.LauncherMain.apps.Find(da => da is DesktopApp) as DesktopApp;

            m_AppStartFlow = LauncherMain.BuildAppStartFlow(Window, WindowRectTransform, FadeInImage, () =>
            {
                m_AppStartFlowFinished = true;
                var id = CoroutineManager.AllocateCoroutine(CoroutineFlags.JobWorker);
                CoroutineManager.StartCoroutine(id, PerformAppStart(id));
            });

            m_AppRevealFlow = LauncherMain.BuildAppRevealFlow(Window, FadeInImage);

            m_AppCloseFlow = LauncherMain.BuildAppCloseFlow(Window, WindowRectTransform, FadeInImage, desktopApp, () =>
            {
                m_Closed = true;
            });

            m_AppStartFlow.restart();

            base.OnAppStart();
        }

        public virtual IEnumerator PerformAppStart(CoroutineID id)
        {
            CoroutineManager.UnregisterCoroutine(id);

            m_Starting = false;
            
            yield return null;
        }

        public override LauncherAppId OnAppUpdate()
        {
            // Completely closed.
            if (m_Closed)
                return m_NextApp;

            // Wait on animations/loading.
            if (m_Starting || m_Closing)
                return LauncherAppId.None;

            if (!m_Started)
            {
                // Wait until init has finished.
                if (!m_AppStartFlowFinished)
                    return LauncherAppId.None;

                // Give it another frame for Unity to
                // process 3D objects if they are hidden, since 
                // directly sending input before 3D objects are ready
                // will crash Unity.
                if (!m_WaitedForActive)
                {
                    m_WaitedForActive = true;
                    return LauncherAppId.None;
                }

                m_Started = true;

                RenpyInputManager.Instance.enabled = true;

                m_AppRevealFlow.restart();
            }

            // Make sure we don't start a close animation
            // before the app has opened.
            if (m_Close && !m_Closing)
            {
                LauncherMain.PlayCloseApp();

                RenpyInputManager.Instance.enabled = false;
                 
                m_AppCloseFlow.restart();

                m_Closing = true;
                m_Close = false;
                return LauncherAppId.None;
            }

            return LauncherAppId.ContinueUpdate;
        }
    }
}
