/*
 * Identifies launcher apps and desktop confirmation kinds; None is 0, so a default LauncherAppId
 * names no app.
 */
namespace RenpyLauncher
{
    public enum LauncherAppId
    {
        None,
        Bios,
        BootUp,
        Login,
        Desktop,
        DokiDoki,
        FileBrowser,
        Gallery,
        Jukebox,
        FileViewer,
        Mail,
        Settings,
        SideStories,
        VM,
        ContinueUpdate
    }
    
    public enum DesktopConfirmationType
    {
        OK,
        Confirm
    }
}
