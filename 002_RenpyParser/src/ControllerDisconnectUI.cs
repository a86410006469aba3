// The in-game "Controller disconnected." message: a dialog screen of its own id (ControllerDisconnectedScreen).
public class ControllerDisconnectUI : RenpyDialogScreenUI
{
}
