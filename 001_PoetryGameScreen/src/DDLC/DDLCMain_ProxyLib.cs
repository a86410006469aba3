using RenpyParser.ProxyLib;
using UnityEngine;

/// <summary>
/// The script library of the scene "DDLCMain": RenpyMainBase looks it up as the component named
/// after the scene plus "_ProxyLib" and hands it to the execution context beside the standard
/// library. It holds the screen hooks the standard library does not serve.
/// </summary>
public class DDLCMain_ProxyLib : MonoBehaviour, IRenpyProxyLib
{
	private IContextControl m_ContextControl;

	public void SetupProxyLib(IContextControl contextControl, ILoadSave loadSave)
	{
		m_ContextControl = contextControl;
	}

	/// <summary>
	/// "call screen main_menu": shows the main menu, which shows the navigation.
	/// </summary>
	public void _screen_main_menu()
	{
		m_ContextControl.GetScreenManager().RequestShowScreen(RenpyScreenID.MainMenu);
	}

	/// <summary>
	/// "call screen poem_game": starts a round of the word game and shows it; the script waits
	/// until the game hides it after the twentieth pick.
	/// </summary>
	public void _screen_poem_game()
	{
		var sm = m_ContextControl.GetScreenManager();
		var poem = sm.GetScreen<DDLC.Screens.PoetryGameScreen.PoetryGameScreen>(RenpyScreenID.PoemGameScreen);
		poem.BeginPoetryGame();
		sm.RequestShowScreen(poem);
	}

	/// <summary>
	/// "call screen poem(poem, paper)": shows a poem on its paper; the script waits until input continues.
	/// </summary>
	public void _screen_poem(object poem, string paper)
	{
		var ui = m_ContextControl.GetScreenManager().GetScreen<RenpyPoemUI>(RenpyScreenID.PoemScreen);
		ui.SetData(poem, paper);
		ui.RequestShow();
		StartCoroutine(HideOnInput(ui));
	}

	private System.Collections.IEnumerator HideOnInput(RenpyPoemUI ui)
	{
		yield return null; // the input that led here is not the one that continues
		yield return new WaitUntil(ui.OnInput);
		ui.RequestHide();
	}

	/// <summary>
	/// "$ poem_m = Poem(author, title, text)": a poem for the poem screen.
	/// </summary>
	public RenPyParser.Screens.PoemScreen.Poem Poem(string author, string title, string text)
	{
		return new RenPyParser.Screens.PoemScreen.Poem(author, title, text);
	}

	/// <summary>
	/// "$ autosave()": the next say line writes the autosave slot.
	/// </summary>
	public void autosave()
	{
		m_ContextControl.SaveOnNextLine();
	}

	/// <summary>
	/// "$ restore_characters()": the character files this playthrough keeps.
	/// </summary>
	public void restore_characters()
	{
		Renpy.Characters.RestoreRelevantCharacters();
	}

	/// <summary>
	/// "show screen tear(number, offtime, ontime, offsetmin, offsetmax)": the torn-screen effect.
	/// </summary>
	public void _screen_tear(int number, float offtimeMult, float ontimeMult, int offsetMin, int offsetMax)
	{
		var sm = m_ContextControl.GetScreenManager();
		sm.GetScreen<RenPyParser.Screens.Tear.RenpyTearScreenUI>(RenpyScreenID.TearScreen).Setup(number, offtimeMult, ontimeMult, offsetMin, offsetMax);
		sm.RequestShowScreen(RenpyScreenID.TearScreen);
	}

	/// <summary>
	/// "show screen invert(length, delay)": the inverted-colour effect, which hides itself.
	/// </summary>
	public void _screen_invert(float length, float delay)
	{
		var sm = m_ContextControl.GetScreenManager();
		sm.GetScreen<RenPyParser.Screens.Invert.RenpyInvertScreenUI>(RenpyScreenID.InvertScreen).Setup(length, delay);
		sm.RequestShowScreen(RenpyScreenID.InvertScreen);
	}

	/// <summary>
	/// "$ hide_screen(name)": hides a screen shown by "show screen".
	/// </summary>
	public void hide_screen(string name)
	{
		var sm = m_ContextControl.GetScreenManager();
		sm.RequestHideScreen(sm.GetScreenIDFromString(name));
	}
}
