// Identity of every RenpyScreenBehaviour; int-backed and saved, so new values go at the end.
public enum RenpyScreenID
{
    Unknown,
    MainMenu,
    NavigationScreen,
    PreferencesMenu,
    HistoryScreen,
    SaveScreen,
    LoadScreen,
    SayWindow,
    ChooseScreen,
    ConfirmScreen,
    DialogScreen,
    NameInputScreen,
    ControllerDisconnectedScreen,
    PoemScreen,
    PoemGameScreen,
    TearScreen,
    InvertScreen,
    QuickMenu,
}
