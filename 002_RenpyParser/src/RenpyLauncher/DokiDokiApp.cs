/*
 * Watches the running story game for the signal to leave it. OnAppStart clears RenpyMainBase's
 * return and credits flags. OnAppUpdate returns None until ShouldReturnToLauncher is set, then
 * Desktop if the credits finished or the BIOS screen was shown once, otherwise Bios.
 */
using Happy;
using UnityEngine.SceneManagement;

namespace RenpyLauncher {
    public class DokiDokiApp : LauncherApp {

        public override void OnAppStart()
        {
            RenpyMainBase.ShouldReturnToLauncher = false;
            RenpyMainBase.PlusCreditsFinished = false;
        }

        public override LauncherAppId OnAppUpdate()
        {
            if (RenpyMainBase.ShouldReturnToLauncher)
            {
                if (RenpyMainBase.PlusCreditsFinished)
                {
                    return LauncherAppId.Desktop;
                }
                else if (BiosApp.shownAtLeastOnce)
                {
                    return LauncherAppId.Desktop;
                }
                else
                {
                    return LauncherAppId.Bios;
                }
            }

            return LauncherAppId.None;
        }

        public override bool SupportsMiniPlayer()
        {
            return false;
        }
    }
}
