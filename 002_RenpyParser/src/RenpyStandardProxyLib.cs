/*
 * Provides the built-in functions, values and display objects that the interpreted scripts call,
 * on top of Renpy.ContextControl, the virtual file system, the screen manager and Unity.
 * SetupProxyLib stores the context control and then publishes script names in the current context;
 * each name maps to a variable or to a FunctionRedirect naming a method of this instance. Nested
 * classes supply displayables (masks, particle effects, solids, text), a parser that turns screen
 * statements into Line objects, screen actions, and transitions that blend offscreen textures on a
 * shared wipe material. Transitions share From/To textures and stash flags, which
 * MultipleTransition sets while it runs its arguments in groups split at pauses. SetupProxyLib
 * must run before any script call, since the audio, show, hide and auto-forward methods go through
 * the stored control.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using RenPyParser;
using RenPyParser.Characters;
using RenpyParser;
using RenPyParser.AssetManagement;
using RenpyParser.ProxyLib;
using RenPyParser.Transforms;
using RenPyParser.Transitions;
using RenPyParser.VGPrompter.DataHolders;
using SimpleExpressionEngine;
using UnityEngine;
using UnityEngine.UI;
using UnityPS;

using Parser = SimpleExpressionEngine.Parser;
using Random = UnityEngine.Random;
using Characters = RenPyParser.Characters.Characters;

/// <summary>
/// Script-facing library object; its public lower-case methods are the targets of the
/// FunctionRedirect bindings set up below.
/// </summary>
public class RenpyStandardProxyLib : IRenpyProxyLib
{
	/// <summary>
	/// Set once by SetupProxyLib; methods that use it fail if that call has not run yet.
	/// </summary>
	private IContextControl m_ContextControl;

	/// <summary>
	/// Stores the control first and then registers the script variables, so every redirect is bound
	/// to an instance whose control is already set.
	/// </summary>
	public void SetupProxyLib(IContextControl contextControl, ILoadSave loadSave)
	{
		this.m_ContextControl = contextControl;
		this.SetupSystemVariables();
	}

	/// <summary>
	/// Each FunctionRedirect refers to a method of this instance by name, so renaming one of those
	/// methods without changing the string here breaks that script name. Each AddScope call comes
	/// before the dotted names that live under that scope.
	/// </summary>
	private void SetupSystemVariables()
	{
		IContextAccess currentContext = Renpy.CurrentContext;
		// The script name and the method name differ here: the script sees slow_nodismiss and the
		// call goes to slow_no_dismiss.
		currentContext.SetVariableObject("slow_nodismiss", new FunctionRedirect(this, "slow_no_dismiss"));
		currentContext.SetVariableObject("default_character_callback", new FunctionRedirect(this, "default_character_callback"));
		currentContext.SetVariableObject("_window_hide", new FunctionRedirect(this, "renpy_window_hide"));
		currentContext.AddScope("m");
		// Starts as empty dictionaries keyed by string, ready for scripts to fill with argument
		// values.
		currentContext.SetVariableObject("m.display_args", new Dictionary<string, DataValue>());
		currentContext.SetVariableObject("m.what_args", new Dictionary<string, DataValue>());
		currentContext.AddScope("config");
		// Scripts that build paths from config.basedir get the platform's persistent data folder.
		currentContext.SetVariableString("config.basedir", Renpy.FileSystem.PersistentDataPath);
		// Statement names that trigger automatic window showing and hiding; the second array lists
		// the statements that hide it.
		currentContext.SetVariableObject("config.window_auto_show", new [] { "say", "menu-with-caption" });
		currentContext.SetVariableObject("config.window_auto_hide", new [] { "scene", "call screen", "menu" });
		// Screen size comes from the fixed virtual resolution in ApplyTransformData, not from the
		// current window size.
		currentContext.SetVariableFloat("config.screen_width", (float)ApplyTransformData.k_Screen.x);
		currentContext.SetVariableFloat("config.screen_height", (float)ApplyTransformData.k_Screen.y);
		// Stored as an object boolean, while most other config flags here are floats.
		currentContext.SetVariableObject("config.skipping", false);
		currentContext.SetVariableFloat("config.window_show_transition", 0f);
		currentContext.SetVariableFloat("config.window_hide_transition", 0f);
		currentContext.SetVariableObject("config.keymap", new Dictionary<string, DataValue>());
		currentContext.AddScope("renpy.random");
		currentContext.SetVariableObject("renpy.random.randint", new FunctionRedirect(this, "renpy_random_randint"));
		currentContext.SetVariableObject("renpy.random.random", new FunctionRedirect(this, "renpy_random_random"));
		currentContext.SetVariableObject("renpy.random.choice", new FunctionRedirect(this, "renpy_random_choice"));
		currentContext.AddScope("renpy.music");
		currentContext.SetVariableObject("renpy.music.play", new FunctionRedirect(this, "renpy_music_play"));
		currentContext.SetVariableObject("renpy.music.stop", new FunctionRedirect(this, "renpy_music_stop"));
		currentContext.SetVariableObject("renpy.music.get_playing", new FunctionRedirect(this, "renpy_get_playing"));
		currentContext.AddScope("renpy.display.behavior");
		currentContext.SetVariableObject("renpy.display.behavior.clear_keymap_cache", new FunctionRedirect(this, "renpy_display_behavior_clear_keymap_cache"));
		currentContext.AddScope("renpy.game.preferences");
		currentContext.SetVariableObject("renpy.game.preferences.afm_enable", new FunctionRedirect(this, "renpy_game_prefs_afm_enable"));
		currentContext.SetVariableObject("renpy.game.preferences.fullscreen", new FunctionRedirect(this, "renpy_game_prefs_fullscreen"));
		currentContext.AddScope("renpy.virtualfiles");
		currentContext.SetVariableObject("renpy.virtualfiles.enable_act4_character_files", new FunctionRedirect(this, "renpy_virtualfiles_enable_act4_character_files"));
		currentContext.SetVariableObject("renpy.virtualfiles.prevent_sayori_deletion", new FunctionRedirect(this, "renpy_virtualfiles_prevent_sayori_deletion"));
		currentContext.SetVariableObject("renpy.virtualfiles.enable_monika_deletion", new FunctionRedirect(this, "renpy_virtualfiles_enable_monika_deletion"));
		currentContext.SetVariableObject("renpy.virtualfiles.prevent_monika_deletion", new FunctionRedirect(this, "renpy_virtualfiles_prevent_monika_deletion"));
		currentContext.AddScope("renpy.cursor");
		currentContext.SetVariableObject("renpy.cursor.enablecustom", new FunctionRedirect(this, "renpy_cursor_enablecustom"));
		currentContext.SetVariableObject("renpy.cursor.disablecustom", new FunctionRedirect(this, "renpy_cursor_disablecustom"));
		currentContext.AddScope("renpy");
		// A float 1 so that scripts testing renpy.windows see a true value.
		currentContext.SetVariableFloat("renpy.windows", 1f);
		currentContext.SetVariableObject("renpy.save_persistent", new FunctionRedirect(this, "renpy_save_persistent"));
		currentContext.SetVariableObject("renpy.hide", new FunctionRedirect(this, "renpy_hide"));
		currentContext.SetVariableObject("renpy.show", new FunctionRedirect(this, "renpy_show"));
		currentContext.SetVariableObject("renpy.display_menu", new FunctionRedirect(this, "renpy_display_menu"));
		currentContext.SetVariableObject("renpy.hide_menu", new FunctionRedirect(this, "renpy_hide_menu"));
		currentContext.SetVariableObject("renpy.utter_restart", new FunctionRedirect(this, "renpy_utter_restart"));
		currentContext.SetVariableObject("renpy.full_restart", new FunctionRedirect(this, "renpy_full_restart"));
		currentContext.SetVariableObject("renpy.quit", new FunctionRedirect(this, "renpy_quit"));
		currentContext.SetVariableObject("renpy.call_screen", new FunctionRedirect(this, "renpy_call_screen"));
		currentContext.SetVariableObject("renpy.get_return_stack", new FunctionRedirect(this, "renpy_get_return_stack"));
		currentContext.SetVariableObject("renpy.pop_call", new FunctionRedirect(this, "renpy_pop_call"));
		currentContext.SetVariableObject("renpy.show_skip", new FunctionRedirect(this, "renpy_show_skip"));
		currentContext.SetVariableObject("renpy.hide_skip", new FunctionRedirect(this, "renpy_hide_skip"));
		currentContext.SetVariableObject("renpy.autoload", new FunctionRedirect(this, "renpy_autoload"));
		currentContext.SetVariableObject("renpy.blackbarimages", new FunctionRedirect(this, "renpy_blackbar_images"));
		currentContext.SetVariableObject("renpy.blackbarcolor", new FunctionRedirect(this, "renpy_blackbar_color"));
		// datetime.datetime.now returns a RenpyDateTime, which scripts can subtract from another
		// one to get a RenpyTimeSpan.
		currentContext.AddScope("datetime.datetime");
		currentContext.SetVariableObject("datetime.datetime.now", new FunctionRedirect(this, "datetime_datetime_now"));
		currentContext.AddScope("gui");
		currentContext.SetVariableObject("gui.button_properties", new FunctionRedirect(this, "gui_button_properties"));
		currentContext.SetVariableObject("gui.button_text_properties", new FunctionRedirect(this, "gui_button_text_properties"));
		currentContext.AddScope("im");
		// Image helpers: Crop returns a new texture, while FactorScale resizes the texture it is
		// given.
		currentContext.SetVariableObject("im.Crop", new FunctionRedirect(this, "im_crop"));
		currentContext.SetVariableObject("im.FactorScale", new FunctionRedirect(this, "im_factorscale"));
		currentContext.AddScope("_history_list");
		currentContext.SetVariableObject("_history_list.pop", new FunctionRedirect(this, "history_pop"));
		currentContext.SetVariableObject("_history_list.set_last", new FunctionRedirect(this, "history_set_last"));
	}

	/// <summary>
	/// Existing audio data is returned unchanged and a string is treated as an audio path; any
	/// other value, including null, throws ArgumentException.
	/// </summary>
	public RenpyAudioData ConvertToAudioData(object source)
	{
		if (source is RenpyAudioData)
			return (RenpyAudioData) source;

		if (source is string)
			return RenpyAudioData.CreateAudioData((string) source);

		throw new ArgumentException($"Can't convert object {source} to RenpyAudioData");
	}

	/// <summary>
	/// Makes three character files visible in the virtual file system and protects each from
	/// deletion.
	/// </summary>
	public void renpy_virtualfiles_enable_act4_character_files()
	{
		MakeFileVisbleAndNotDeletable(Characters.GetCharacterFile("sayori"));
		MakeFileVisbleAndNotDeletable(Characters.GetCharacterFile("natsuki"));
		MakeFileVisbleAndNotDeletable(Characters.GetCharacterFile("yuri"));
	}

	/// <summary>
	/// Visibility is set before deletion is blocked; both calls use the same path.
	/// </summary>
	private void MakeFileVisbleAndNotDeletable(string path)
	{
		VirtualFileSystem.Instance.MakeFileVisible(path);
		VirtualFileSystem.Instance.PreventFileDeletion(path);
	}

	/// <summary>
	/// The three methods below each change the deletion right of one character file and leave its
	/// visibility as it is.
	/// </summary>
	public void renpy_virtualfiles_prevent_sayori_deletion()
	{
		VirtualFileSystem.Instance.PreventFileDeletion(Characters.GetCharacterFile("sayori"));
	}

	public void renpy_virtualfiles_enable_monika_deletion()
	{
		VirtualFileSystem.Instance.EnableFileDeletion(Characters.GetCharacterFile("monika"));
	}

	public void renpy_virtualfiles_prevent_monika_deletion()
	{
		VirtualFileSystem.Instance.PreventFileDeletion(Characters.GetCharacterFile("monika"));
	}

	/// <summary>
	/// Callback for slow-text events, with three outcomes. If a persistent flag is unset and a
	/// certain character is missing, skipping is disabled and control jumps to a fixed label. If
	/// skipping is active, skipping stops, the script rewinds and jumps to a different label.
	/// Otherwise dismissal is turned off on "begin" and back on on "slow_done". It returns true
	/// only on the two jump paths.
	/// </summary>
	public bool slow_no_dismiss(string evt)
	{
		// Reads a persistent flag that, together with the character check on the next line,
		// chooses the first branch.
		bool nodismiss = Renpy.CurrentContext.GetVariableBool("persistent.monika_kill");
		bool isMonikaHere = Renpy.Characters.Exists("monika");
		if (nodismiss == false && isMonikaHere == false)
		{
			// Both jump paths record the attempted skip persistently and set config.allow_skipping
			// to 0 before they jump.
			Renpy.CurrentContext.SetVariableFloat("persistent.tried_skip", 1f);
			Renpy.CurrentContext.SetVariableFloat("config.allow_skipping", 0f);
			Renpy.ContextControl.SoftJump("ch30_end");
			return true;
		}
		else if (Renpy.ContextControl.IsSkipping)
		{
			Renpy.ContextControl.StopSkipping();
			// Rewind happens after skipping stops and before the jump.
			Renpy.ContextControl.Rewind();
			Renpy.CurrentContext.SetVariableFloat("persistent.tried_skip", 1f);
			Renpy.CurrentContext.SetVariableFloat("config.allow_skipping", 0f);
			Renpy.ContextControl.SoftJump("ch30_noskip");
			// Turns dismissal back on, because a "begin" event earlier in the same text may have
			// turned it off.
			Renpy.ContextControl.SetDismissEnabled(true);
			return true;
		}
		else
		{
			// Any event other than these two leaves the dismiss setting unchanged.
			if (evt == "begin")
			{
				Renpy.ContextControl.SetDismissEnabled(false);
			}
			else if (evt == "slow_done")
			{
				Renpy.ContextControl.SetDismissEnabled(true);
			}

			return false;
		}
	}

	/// <summary>
	/// Ignores the event and always returns false.
	/// </summary>
	public bool default_character_callback(string evt)
	{
		return false;
	}

	public void renpy_save_persistent()
	{
		Renpy.Saves.SavePersistent();
	}

	/// <summary>
	/// Unity's integer Random.Range excludes its upper bound, so b+1 makes b itself possible:
	/// randint(1, 3) calls Range(1, 4) and yields 1, 2 or 3.
	/// </summary>
	public int renpy_random_randint(int a, int b)
	{
		return UnityEngine.Random.Range(a, b+1);
	}

	/// <summary>
	/// Unity's float Random.Range includes both ends, so 1.0 can be returned.
	/// </summary>
	public float renpy_random_random()
	{
		return UnityEngine.Random.Range(0f, 1f);
	}

	/// <summary>
	/// For an empty array, Range(0, 0) returns 0 and the indexing throws IndexOutOfRangeException;
	/// a null array throws NullReferenceException.
	/// </summary>
	public object renpy_random_choice(object[] objects)
	{
		int randomIndex = UnityEngine.Random.Range(0, objects.Length);
		return objects[randomIndex];
	}

	/// <summary>
	/// Only "music_poem" selects the poem channel; "music" and any unknown channel name play on the
	/// music channel.
	/// </summary>
	public void renpy_music_play(RenpyAudioData audio, string channel = "music", float fadein = 0f, bool tight = false)
	{
		Channel audChannel = Channel.Music;
		switch (channel)
		{
			case "music":
				audChannel = Channel.Music;
				break;
			case "music_poem":
				audChannel = Channel.MusicPoem;
				break;
		}
		
		// Needs m_ContextControl, so SetupProxyLib must have run.
		m_ContextControl.PlayAudio(audio, audChannel, fadein);
	}

	/// <summary>
	/// Uses the same channel mapping as renpy_music_play, so an unknown name stops the music
	/// channel.
	/// </summary>
	public void renpy_music_stop(string channel = "music", float fadeout = 0f)
	{
		Channel audChannel = Channel.Music;
		switch (channel)
		{
			case "music":
				audChannel = Channel.Music;
				break;
			case "music_poem":
				audChannel = Channel.MusicPoem;
				break;
		}

		m_ContextControl.StopAudio(audChannel, fadeout);
	}

	/// <summary>
	/// Hides the say window immediately through ContextControl.
	/// </summary>
	public void renpy_window_hide(object transition = null)
	{
		Renpy.ContextControl.ImmediateWindowHide();
	}

	public void renpy_game_prefs_afm_enable(bool enabled)
	{
		m_ContextControl.SetAutoForwardEnabled(enabled);
	}

	/// <summary>
	/// Returns Unity's current fullscreen state; the script gets a value and changes nothing.
	/// </summary>
	public bool renpy_game_prefs_fullscreen()
	{
		return UnityEngine.Screen.fullScreen;
	}

	/// <summary>
	/// Unlike play and stop, an unknown channel name here throws InvalidOperationException instead
	/// of falling back to music.
	/// </summary>
	public RenpyAudioData renpy_get_playing(string channel = "music")
	{
		switch (channel)
		{
			case "music": return m_ContextControl.GetAudioPlaying(Channel.Music);
			case "music_poem": return m_ContextControl.GetAudioPlaying(Channel.MusicPoem);
		}

		throw new System.InvalidOperationException("renpy_get_playing requested invalid channel " + channel);
	}

	/// <summary>
	/// Accepted so that scripts calling it run; it does nothing.
	/// </summary>
	public void renpy_display_behavior_clear_keymap_cache()
	{
	}

	/// <summary>
	/// Returns the playback position reported by ContextControl for the mapped channel; an unknown
	/// channel throws.
	/// </summary>
	public float get_pos(string channel = "music")
	{
		switch (channel)
		{
			case "music": return m_ContextControl.GetAudioPos(Channel.Music);
			case "music_poem": return m_ContextControl.GetAudioPos(Channel.MusicPoem);
		}

		throw new System.InvalidOperationException("renpy_get_playing requested invalid channel " + channel);
	}
	
	/// <summary>
	/// One Show instance is reused by every renpy_show call, and each call overwrites all the
	/// fields it uses before passing it on.
	/// </summary>
	private Show m_ReusableShow = new Show("");

	/// <summary>
	/// Sets the name on the shared Hide instance and hands that instance to ContextControl.
	/// </summary>
	public void renpy_hide(string name)
	{
		m_ReusableHide.Name = name;
		m_ContextControl.Hide(m_ReusableHide);
	}

	/// <summary>
	/// Shared Hide instance, reused by renpy_hide in the same way as m_ReusableShow.
	/// </summary>
	private Hide m_ReusableHide = new Hide("", false, false);

	/// <summary>
	/// Jumps to the "autoload" label only when persistent.autoload exists, holds a string and that
	/// string is non-empty; any other case returns without doing anything. The jump is issued
	/// before OnAutoload is notified.
	/// </summary>
	public void renpy_autoload()
	{
		DataValue persistentAutoload;
		if (!Renpy.CurrentContext.ResolveVariable("persistent.autoload", out persistentAutoload))
		{
			return;
		}

		if (persistentAutoload.GetDataType() != DataType.String)
		{
			return;
		}

		string persistentAutoloadString = persistentAutoload.GetString();
		if (string.IsNullOrEmpty(persistentAutoloadString))
		{
			return;
		}

		Renpy.ContextControl.SoftJump("autoload");
		Renpy.ContextControl.OnAutoload();
	}

	public void renpy_blackbar_images(string top, string left, string bottom, string right)
	{
		Renpy.ContextControl.SetBlackBars(top, left, bottom, right);
	}

	/// <summary>
	/// A string Unity cannot parse as an HTML colour, such as a misspelt name, is ignored and the
	/// current bar colour stays.
	/// </summary>
	public void renpy_blackbar_color(string hexColorString)
	{
		Color blackBarColor;
		if (ColorUtility.TryParseHtmlString(hexColorString, out blackBarColor))
		{
			Renpy.ContextControl.SetBlackBarColor(blackBarColor);
		}
	}

	/// <summary>
	/// Wraps the array in a RenpySet so scripts can call intersection on the result.
	/// </summary>
	public object set(string[] a)
	{
		return new RenpySet<string>(a);
	}

	/// <summary>
	/// Returns whether the array has any elements, so an empty array gives false; a null array
	/// throws.
	/// </summary>
	public bool list(string[] list)
	{
		return list.Length > 0;
	}

	public void history_pop()
	{
		Renpy.HistoryManager.Pop();
	}

	public void history_set_last(string history)
	{
		Renpy.HistoryManager.SetLast(history);
	}

	public void renpy_cursor_enablecustom()
	{
		Renpy.ContextControl.SetCustomCursorEnabled(true);
	}

	public void renpy_cursor_disablecustom()
	{
		Renpy.ContextControl.SetCustomCursorEnabled(false);
	}

	/// <summary>
	/// The name is split on spaces: "club day" gives image "club" and variant "day", and any third
	/// word is dropped. Only the first entry of at_list becomes the transform, the layer is always
	/// "master", and a null at_list throws.
	/// </summary>
	public void renpy_show(string name, string[] @at_list)
	{
		// Cleared first because the Show instance is shared; otherwise a transform from an earlier
		// call would stay when at_list is empty.
		m_ReusableShow.TransformName = "";
		string[] separatedName = name.Split(' ');
		m_ReusableShow.ImageName = separatedName[0];
		m_ReusableShow.Variant = separatedName.Length > 1 ? separatedName[1] : string.Empty;
		m_ReusableShow.TransformCallParameters = RenpyCallParameter.Empty;
		m_ReusableShow.Layer = "master";

		if (@at_list.Length > 0)
		{
			m_ReusableShow.TransformName = @at_list[0];
		}

		m_ContextControl.Show(m_ReusableShow);
	}

	/// <summary>
	/// Coroutine that shows a choice menu and, when interact is set, waits for it to close and
	/// stores the selection in "madechoice". A null items array throws at the foreach.
	/// </summary>
	public IEnumerator renpy_display_menu(object[][] items = null, bool interact = true, string screen = "")
	{
		List<RenpyChoiceEntryUI> entries = new List<RenpyChoiceEntryUI>();
		foreach (object[] entry in items)
		{
			// Only two-element entries with a string label are used; any other shape is skipped.
			// The label is localised, and a second element that is not a string becomes null user
			// data.
			if (entry.Length == 2 && entry[0] is string)
			{
				entries.Add(new RenpyChoiceEntryUI(Renpy.Text.GetLocalisedString((string)entry[0], LocalisedStringPostProcessing.None, "persistent"), entry[1] as string));
			}
			
		}

		RenpyScreenManager screenManager = Renpy.ContextControl.GetScreenManager();
		// The screen name "rigged_choice" sets the last flag; every other name clears it.
		screenManager.GetScreen<RenpyChoiceMenuUI>(RenpyScreenID.ChooseScreen).ShowChoiceMenu(entries, entries.Count, interact, screen == "rigged_choice");

		if (interact)
		{
			// Polls each frame until the choice screen is no longer showing.
			yield return new WaitUntil(() => screenManager.IsScreenShowing(RenpyScreenID.ChooseScreen) == false);
			object entrySelected = Renpy.ContextControl.GetMenuInputSelected().UserData;
			// A string selection is stored as a string variable; any other value, including null,
			// is stored as an object.
			if (entrySelected is string)
			{
				Renpy.CurrentContext.SetVariableString("madechoice", entrySelected as string);
			}
			else
			{
				Renpy.CurrentContext.SetVariableObject("madechoice", Renpy.ContextControl.GetMenuInputSelected().UserData);
			}
		}
	}

	public void renpy_hide_menu()
	{
		RenpyScreenManager screenManager = Renpy.ContextControl.GetScreenManager();
		// Only asks the choice screen to hide and does not wait for it.
		screenManager.GetScreen<RenpyChoiceMenuUI>(RenpyScreenID.ChooseScreen).RequestHide();
	}

	/// <summary>
	/// renpy_utter_restart and renpy_full_restart both call QuitToMain(true).
	/// </summary>
	public void renpy_utter_restart()
	{
		Renpy.ContextControl.QuitToMain(true);
	}

	public void renpy_full_restart(object transition = null, string label = "splashscreen")
	{
		Renpy.ContextControl.QuitToMain(true);
	}

	/// <summary>
	/// Returns to the launcher instead of quitting the application.
	/// </summary>
	public void renpy_quit()
	{
		Renpy.ContextControl.ReturnToLauncher();
	}

	/// <summary>
	/// Passes the call to the static CallScreen so code without an instance can use the same
	/// behaviour.
	/// </summary>
	public IEnumerator renpy_call_screen(string screen, string message, object ok_action)
	{
		return CallScreen(screen, message, ok_action);
	}
	
	/// <summary>
	/// Only the "dialog" screen is handled; any other name gives an enumerator that ends at once
	/// and shows nothing. A null message throws at the Replace.
	/// </summary>
	public static IEnumerator CallScreen(string screen, string message, object ok_action)
	{
		switch (screen)
		{
			case "dialog":
				RenpyScreenManager screenManager = Renpy.ContextControl.GetScreenManager();
				Debug.Log("DLog CallSCreen:" + message);
				// Real line breaks become the two-character escape before the localisation lookup,
				// and ReplaceLineBreaks processing is requested on what the lookup returns.
				message = message.Replace("\n", "\\n");
				// The localised text is then interpolated, so variable substitutions happen after
				// translation.
				message = Renpy.ContextControl.InterpolateText(Renpy.Text.GetLocalisedString(message, LocalisedStringPostProcessing.ReplaceLineBreaks, "persistent"));
				RenpyDialogScreenUI.ShowDialogScreen(message, ok_action, true, 0.5f, 0.5f, true);
				// Holds the caller until the dialog screen has closed.
				yield return new WaitUntil(() => screenManager.IsScreenShowing(RenpyScreenID.DialogScreen) == false);
				break;
		}
	}

	/// <summary>
	/// Always reports false, whatever the call stack holds.
	/// </summary>
	public bool renpy_get_return_stack()
	{
		return false;
	}

	public void renpy_pop_call()
	{
	}

	public void renpy_show_skip()
	{
		Renpy.ContextControl.ShowSkipAnim();
	}

	public void renpy_hide_skip()
	{
		Renpy.ContextControl.HideSkipAnim();
	}

	/// <summary>
	/// Pool of characters that PerformGlitchText samples uniformly.
	/// </summary>
	public readonly static string GlitchText_nonunicode = " ¡¢£¤¥¦§¨©ª«¬®¯°±²³´µ¶·¸¹º»¼½¾¿ÀÁÂÃÄÅÆÇÈÉÊËÌÍÎÏÐÑÒÓÔÕÖ×ØÙÚÛÜÝÞßàáâãäåæçèéêëìíîïðñòóôõö÷øùúûüýþÿĀāĂăĄąĆćĈĉĊċČčĎďĐđĒēĔĕĖėĘęĚěĜĝĞğĠġĢģĤĥĦħĨĩĪīĬĭĮįİıĲĳĴĵĶķĸĹĺĻļĽľĿŀŁłŃńŅņŇňŉŊŋŌōŎŏŐőŒœŔŕŖŗŘřŚśŜŝŞşŠšŢţŤťŦŧŨũŪūŬŭŮůŰűŲųŴŵŶŷŸŹźŻżŽž";

	/// <summary>
	/// Lengths of 30 or more also switch on the global glitching state; a shorter length leaves
	/// that state as it is and never turns it off.
	/// </summary>
	public string glitchtext(int stringLength)
	{
		if (stringLength >= 30)
		{
			Renpy.SetGlitching(true);
		}

		return ChangeSomeSpacesToNewlines(PerformGlitchText(stringLength));
	}

	/// <summary>
	/// One builder shared by every call; it is cleared at the start of each call, so each call
	/// allocates only its result string.
	/// </summary>
	private static System.Text.StringBuilder k_GlitchTextBuilder = new System.Text.StringBuilder(200);
	public static string PerformGlitchText(int stringLength)
	{
		k_GlitchTextBuilder.Clear();
		// Grows the capacity to fit long requests; a length of zero or less skips the loop and
		// returns an empty string.
		if (stringLength > k_GlitchTextBuilder.Capacity)
		{
			k_GlitchTextBuilder.Capacity = stringLength;
		}

		for (int i = 0; i < stringLength; i++)
		{
			// The integer Range excludes its upper bound, so every index is valid.
			k_GlitchTextBuilder.Append(GlitchText_nonunicode[Random.Range(0, GlitchText_nonunicode.Length)]);
		}

		return k_GlitchTextBuilder.ToString();
	}

	/// <summary>
	/// Walks the text once; each space independently has a one-in-two chance of becoming a newline,
	/// and no other character changes.
	/// </summary>
	private static string ChangeSomeSpacesToNewlines(string text)
	{
		char[] convert = text.ToCharArray();
		for (int i = 0; i < convert.Length; i++)
		{
			// If it's a space, 50% chance to turn it into a newline
			if (convert[i] == ' ' && Random.Range(0, 2) < 1)
			{
				convert[i] = '\n';
			}
		}

		return new string(convert);
	}

	public RenpyDateTime datetime_datetime_now()
	{
		return new RenpyDateTime();
	}

	/// <summary>
	/// Records the local time at construction; nothing later updates it.
	/// </summary>
	[Serializable]
	public class RenpyDateTime
	{
		public System.DateTime time;

		public RenpyDateTime()
		{
			time = System.DateTime.Now;
		}

		public static RenpyTimeSpan operator+(RenpyDateTime a, RenpyDateTime b)
		{
			return new RenpyTimeSpan(a.time - b.time);
		}

		/// <summary>
		/// Subtracting an earlier value from a later one taken 2.5 seconds after it gives a span
		/// whose total_seconds is 2.5.
		/// </summary>
		public static RenpyTimeSpan operator-(RenpyDateTime a, RenpyDateTime b)
		{
			return new RenpyTimeSpan(a.time - b.time);
		}
	}

	public class RenpyTimeSpan
	{
		public System.TimeSpan timeSpan;

		public RenpyTimeSpan(System.TimeSpan timeSpan)
		{
			this.timeSpan = timeSpan;
		}

		public float microseconds
		{
			get
			{
				return timeSpan.Milliseconds * 1000f;
			}
		}

		/// <summary>
		/// Converts the double TotalSeconds to float, so very long spans lose precision.
		/// </summary>
		public float total_seconds()
		{
			return (float)timeSpan.TotalSeconds;
		}
	}

	/// <summary>
	/// Set of unique values built from the input sequence; duplicates in the input collapse to one
	/// entry.
	/// </summary>
	public class RenpySet<T>
	{
		public RenpySet(IEnumerable<T> t)
		{
			m_Set = new HashSet<T>(t);
		}

		/// <summary>
		/// Works on a copy, so the set itself never changes. {a,b,c} intersected with [b,c,d]
		/// returns b and c, in the hash set's enumeration order and not the argument's order.
		/// </summary>
		public T[] intersection(T[] t)
		{
			HashSet<T> result = new HashSet<T>(m_Set);
			result.IntersectWith(t);
			T[] r = new T[result.Count];
			int c = 0;
			foreach (T v in result)
			{
				r[c++] = v;
			}
			return r;
		}

		private HashSet<T> m_Set;
	}

	/// <summary>
	/// args are x, y, width and height measured from the top-left corner. Unity's GetPixels counts
	/// rows from the bottom, so y is flipped: in a 720-high image, y 100 and height 200 read from
	/// row 420. Fewer than four args throw, and the source texture must be readable.
	/// </summary>
	public UnityEngine.Texture2D im_crop(string asset, float[] args)
	{
		GameObject prefab = Renpy.Resources.Load<GameObject>(PathHelpers.SanitizePathToAddressableName(asset), true);
		Texture2D original = prefab.GetComponentInChildren<SpriteRenderer>().sprite.texture;
		int width = (int)args[2];
		int height = (int)args[3];

		Texture2D croppedImage = new Texture2D(width, height);
		Color[] pixels = original.GetPixels((int)args[0], (int)(original.height - args[1] - height), width, height);
		croppedImage.SetPixels(pixels);
		croppedImage.Apply();
		return croppedImage;
	}

	/// <summary>
	/// Resizes and returns the same texture it was given, not a copy: a 1280x720 texture at scale
	/// 0.5 becomes 640x360, with the size fractions truncated.
	/// </summary>
	public Texture2D im_factorscale(Texture2D texture, float scale)
	{
		int width = (int)(texture.width * scale);
		int height = (int)(texture.height * scale);
		// Pixels are read before Resize because resizing leaves the texture's contents undefined.
		Color32[] pixels = PointSampleResize(texture.GetPixels32(), texture.width, texture.height, width, height);
		texture.Resize(width, height);
		texture.SetPixels32(pixels);
		texture.Apply();
		return texture;
	}

	// Point sampling = non-bilinear, i.e. fastest method
	private static Color32[] PointSampleResize(IList<Color32> pixels, int oldWidth, int oldHeight, int newWidth, int newHeight)
	{
		Color32[] newPixels = new Color32[newWidth*newHeight];
		float ratioWidth = ((float)oldWidth) / newWidth;
		float ratioHeight = ((float)oldHeight) / newHeight;
		int j = 0;
		for (int y = 0; y < newHeight; ++y)
		{
			for (int x = 0; x < newWidth; ++x)
			{
				int sourceOffset = (int)(y*ratioHeight)*oldWidth + (int)(x*ratioWidth);
				newPixels[j] = pixels[sourceOffset];
				++j;
			}
		}

		return newPixels;
	}

	/// <summary>
	/// For key "choice", reads gui entries that start with "choice_", such as "choice_xsize", and
	/// keys them by the text after the prefix.
	/// </summary>
	public Dictionary<StylePropertyId, DataValue> gui_button_properties(string key)
	{
		return gui_properties(key + "_");
	}

	/// <summary>
	/// Same as the button form, with the prefix "&lt;key&gt;_text_".
	/// </summary>
	public Dictionary<StylePropertyId, DataValue> gui_button_text_properties(string key)
	{
		return gui_properties(key + "_text_");
	}

	/// <summary>
	/// Builds a property map from the "gui" dictionary: every key that starts with the prefix
	/// becomes a StylePropertyId by parsing the remainder of the key.
	/// </summary>
	private Dictionary<StylePropertyId, DataValue> gui_properties(string name)
	{
		Dictionary<StylePropertyId, DataValue> result = new Dictionary<StylePropertyId, DataValue>();
		Dictionary<string, DataValue> guiValues = Renpy.CurrentContext.GetVariableObjectAs<Dictionary<string, DataValue>>("gui");
		
		foreach (string key in guiValues.Keys)
		{
			// Keys that continue with "text_" after the prefix are left out, so the button call
			// does not pick up "choice_text_size" as a property.
			if (key.StartsWith(name) && key.StartsWith(name + "text_") == false)
			{
				string propertyIdStr = key.Substring(name.Length);
				try
				{
					// Enum.Parse matches names case-sensitively; a remainder that names no enum
					// member is logged and skipped, so one bad key does not stop the rest.
					StylePropertyId propertyId = (StylePropertyId)Enum.Parse(typeof(StylePropertyId), propertyIdStr);
					result[propertyId] = guiValues[key];
				}
				catch (Exception e)
				{
					Debug.LogError($"Couldn't create valid StylePropertyId from {propertyIdStr} {e}");
				}
			}
		}

		return result;
	}

	/// <summary>
	/// Parses and evaluates the string in the current context and returns its float, string or
	/// object value; any other result type throws.
	/// </summary>
	public object eval(string str)
	{
		DataValue result = Parser.Parse(str).Eval((RenpyExecutionContext)Renpy.CurrentContext);
		switch (result.GetDataType())
		{
			case DataType.Float: return result.GetFloat();
			case DataType.String: return result.GetString();
			case DataType.ObjectRef: return result.GetObject();
		}

		throw new Exception("Error resolving eval with expression '" + str + "'");
	}

	/// <summary>
	/// Null and empty strings are returned unchanged; ToLower follows the current culture.
	/// </summary>
	public string string_lower(string original)
	{
		if (string.IsNullOrEmpty(original) == false)
		{
			return original.ToLower();
		}

		return original;
	}

	/// <summary>
	/// Upper-cases the first character and lower-cases the rest, so "hELLO" gives "Hello".
	/// </summary>
	public string string_capitalize(string original)
	{
		if (string.IsNullOrEmpty(original) == false)
		{
			return char.ToUpper(original[0]) + original.Substring(1).ToLower();
		}

		return original;
	}

	/// <summary>
	/// An empty or null original is returned as is; an empty pattern makes String.Replace throw
	/// ArgumentException.
	/// </summary>
	public string string_replace(string original, string pattern, string replace)
	{
		if (string.IsNullOrEmpty(original) == false)
		{
			return original.Replace(pattern, replace);
		}

		return original;
	}

	public int len(string str)
	{
		return str.Length;
	}

	/// <summary>
	/// Concatenation uses float.ToString with the current culture, so 1.5 gives "1.5" under an
	/// English culture.
	/// </summary>
	public string str(float number)
	{
		return "" + number;
	}

	public float max(float a, float b)
	{
		return Mathf.Max(a, b);
	}

	/// <summary>
	/// Returns its argument unchanged, so text wrapped in _() passes straight through.
	/// </summary>
	public string _(string s)
	{
		return s;
	}
	
	#region ParticleDefinitions

	/// <summary>
	/// Animated mask displayable: Immediate builds a child sprite with its own material and mask
	/// textures, and Update then drives the shader's T value and UV scroll every frame until Stop
	/// is called.
	/// </summary>
	[Serializable]
	public class AnimatedMask : RenpyParser.Line, RenPyParser.Transforms.IDisplayable
	{
		public AnimatedMask(string maskA, string maskB, string maskC, float oc, float ob, bool invert = false, bool moving = true, float speed = 1, float frequency = 1, float amount = 0.5f)
		{
			m_MaskA = maskA;
			m_MaskB = maskB;
			m_MaskC = maskC;
			m_Oc = oc;
			m_Ob = ob;
			m_Invert = invert;
			m_Moving = moving;
			m_Speed = speed;
			m_Frequency = frequency;
			m_Amount = amount;
		}

		public bool Complete
		{
			get; private set;
		}

		public string MaskA
		{
			get { return m_MaskA; }
		}

		public string MaskB
		{
			get { return m_MaskB; }
		}

		public string MaskC
		{
			get { return m_MaskC; }
		}

		public void Apply(IContext context)
		{
		}

		/// <summary>
		/// Update sees the flag on its next step and sets Complete there.
		/// </summary>
		public void Stop()
		{
			m_Stop = true;
			Cleanup();
		}

		private void Cleanup()
		{
			if (m_CleanedUp)
			{
				GameObject.Destroy(m_MaskATexture);
				GameObject.Destroy(m_MaskCTexture);
				m_CleanedUp = true;
			}
		}

		/// <summary>
		/// Resets the effect clock and replaces the object's children with a new mask instance.
		/// Reading renderer.material gives that renderer its own material copy, so the shader
		/// changes below do not reach other masks. Returns true, so the caller goes on to run
		/// Update.
		/// </summary>
		public bool Immediate(GameObject gameObject, CurrentTransform currentTransform)
		{
			m_TotalEffectTime = 0;
			GameObjectHelpers.DestroyChildren(gameObject);
			m_AnimatedMask = GameObject.Instantiate(Renpy.Materials.AnimatedMask, gameObject.transform, false);
			SpriteRenderer spriteRenderer = m_AnimatedMask.GetComponent<SpriteRenderer>();
			m_AnimatedMaskMaterial = spriteRenderer.material;

			m_ScratchUVTransform.x = 0;
			m_ScratchUVTransform.y = 0;
			m_ScratchUVTransform.z = 0;
			m_ScratchUVTransform.w = 0;

			// Opaque black is the mask colour unless MaskA is a colour string that parses.
			m_Color.r = 0;
			m_Color.g = 0;
			m_Color.b = 0;
			m_Color.a = 1;

			GameObject asset = null;

			// A leading '#' means MaskA is a colour and MaskB holds the sprite; otherwise MaskA is
			// itself the sprite asset.
			if (m_MaskA.StartsWith("#"))
			{
				Color tempColor;
				if (UnityEngine.ColorUtility.TryParseHtmlString(m_MaskA, out tempColor))
				{
					m_Color = tempColor;
				}

				asset = Renpy.Resources.Load<GameObject>(PathHelpers.SanitizePathToAddressableName(m_MaskB), true);
			}
			else
			{
				asset = Renpy.Resources.Load<GameObject>(PathHelpers.SanitizePathToAddressableName(m_MaskA), true);
			}

			Sprite maskATexture = asset.GetComponentInChildren<SpriteRenderer>().sprite;
			spriteRenderer.sprite = maskATexture;
			m_MaskATexture = maskATexture.texture;

			// MaskC supplies the shader's alpha texture and decides the scale.
			asset = Renpy.Resources.Load<GameObject>(PathHelpers.SanitizePathToAddressableName(m_MaskC), true);
			Sprite maskCTexture = asset.GetComponentInChildren<SpriteRenderer>().sprite;
			m_MaskCTexture = maskCTexture.texture;

			Vector3 scale = m_AnimatedMask.transform.localScale;
			// Stretches the mask to the virtual screen: a 640x360 MaskC on a 1280x720 screen gives
			// a scale of 2 on each axis.
			scale.x = ApplyTransformData.k_Screen.x / maskCTexture.rect.width;
			scale.y = ApplyTransformData.k_Screen.y / maskCTexture.rect.height;
			m_AnimatedMask.transform.localScale = scale;

			m_AnimatedMaskMaterial.SetFloat(ShaderProps.T, 0);
			m_AnimatedMaskMaterial.SetColor(ShaderProps.AnimatedMaskColor, m_Color);
			m_AnimatedMaskMaterial.SetFloat(ShaderProps.AnimatedMaskInvert, m_Invert ? 1f : 0f);
			m_AnimatedMaskMaterial.SetTexture(ShaderProps.AlphaTex, m_MaskCTexture);

			return true;
		}

		/// <summary>
		/// t = m_Oc + sin(time*speed/8)^(64*frequency) * m_Amount. With frequency 1 the 64th power
		/// keeps the pulse near zero except close to the sine's peaks, which come every 8π/speed
		/// seconds, about 25 s at speed 1; with oc 0 and amount 0.5 each peak reaches 0.5.
		/// </summary>
		public IEnumerator Update(GameObject gameObject, CurrentTransform currentTransform)
		{
			while (true)
			{
				if (m_Stop)
				{
					Complete = true;
					break;
				}

				m_TotalEffectTime += Time.deltaTime;
				float t = m_Oc + Mathf.Pow(Mathf.Sin(m_TotalEffectTime * m_Speed / 8f), (64f*m_Frequency)) * m_Amount;

				// Puts this object's material back on the renderer every frame before setting its
				// values.
				m_AnimatedMask.GetComponent<SpriteRenderer>().material = m_AnimatedMaskMaterial;
				m_AnimatedMaskMaterial.SetFloat(ShaderProps.T, t);
				if (m_Moving)
				{
					// Scrolls the UV x offset from 0 to 1 over 50 seconds and then wraps: at 75 s
					// it is 0.5.
					m_ScratchUVTransform.x = m_TotalEffectTime % 50f / 50f;
				}
				m_AnimatedMaskMaterial.SetVector(ShaderProps.UvTransform, m_ScratchUVTransform);

				yield return null;
			}

			Cleanup();
		}

		private GameObject m_AnimatedMask;
		private float m_TotalEffectTime = 0.0f;

		private Material m_AnimatedMaskMaterial;

		private bool m_Stop;
		private bool m_CleanedUp = false;

		private Texture2D m_MaskATexture;
		private Texture2D m_MaskCTexture;

		private Color m_Color;

		private Vector4 m_ScratchUVTransform;

		/// <summary>
		/// Base value added to the shader's T every frame.
		/// </summary>
		private float m_Oc;
		private float m_Ob;

		private bool m_Moving;
		private bool m_Invert;
		private float m_Speed;
		private float m_Frequency;
		private float m_Amount;

		private string m_MaskA;
		private string m_MaskB;
		private string m_MaskC;
	}

	/// <summary>
	/// Blood particle effect: Immediate seeds squirt directions and an initial burst of drops, the
	/// Update coroutine moves and retires drops and spawns new ones, and PostRender draws each live
	/// drop with Graphics.DrawTexture around the transform's screen position.
	/// </summary>
	[Serializable]
	public class Blood : RenpyParser.Line, RenPyParser.Transforms.IDisplayable, RenPyParser.Transforms.IPostRenderable
	{
		private float m_TotalEffectTime = 0.0f;

		/// <summary>
		/// Added to each drop's y speed every second; y grows downward because PostRender subtracts
		/// it from the screen y.
		/// </summary>
		private const float k_Gravity = 800f;

		/// <summary>
		/// A jet direction: while squirts exist, every emission step spawns one drop that follows
		/// each of them.
		/// </summary>
		private struct SquirtParticle
		{
			public bool alive;
			public float xspeed;
			public float yspeed;
		}

		private List<SquirtParticle> m_Squirts;

		/// <summary>
		/// A drop's offset from the effect origin, its velocity, its lifetime measured from
		/// startTime, and a zoom that shrinks from zoomstart to zoomend over zoomtime seconds.
		/// </summary>
		private struct DropParticle
		{
			public bool alive;
			public float xspeed;
			public float yspeed;
			public float time;
			public float startTime;
			public float x;
			public float y;
			public float zoomstart;
			public float zoomend;
			public float zoomtime;
			public float zoom;
		}

		private List<DropParticle> m_Drops;
		private Texture2D m_Texture2D;
		private Rect m_ScratchRect;
		private Rect m_SourceRect = new Rect(0, 0, 1, 1);
		/// <summary>
		/// Graphics.DrawTexture treats grey 0.5 as the neutral tint, so colours draw unchanged and
		/// alpha 0.375 is three quarters of the neutral alpha.
		/// </summary>
		private Color m_ScratchColor = new Color(0.5f, 0.5f, 0.5f, 0.375f);
		/// <summary>
		/// Drop size in pixels before zoom; at zoom 0.75 a drop is 12x12.
		/// </summary>
		private const float m_RectWidth = 16;
		private const float m_RectHeight = 16;

		private ITransformable m_Transformable;

		private readonly float m_DripChance;
		private readonly int m_NumSquirts;
		private readonly int m_BurstSize;
		private readonly float m_Density;
		private readonly float m_ParticleTime;
		private readonly float m_DripSpeedX;
		private readonly float m_DripSpeedY;
		private readonly float m_DripTime;
		private readonly float m_BurstSpeedX;
		private readonly float m_BurstSpeedY;
		private readonly int m_SquirtPower;
		private readonly float m_SquirtTime;
		private readonly string m_Asset;

		/// <summary>
		/// Random angle over a full turn (pi is taken as 3.1415) at the squirt power: power 400 and
		/// angle 0 give x speed 400 and y speed 0.
		/// </summary>
		private void AddSquirt()
		{
			SquirtParticle p;
			float angle = UnityEngine.Random.Range(0f, 1f) * 2f * 3.1415f;

			p.alive = true;
			p.xspeed = m_SquirtPower * Mathf.Cos(angle);
			p.yspeed = m_SquirtPower * Mathf.Sin(angle);
			m_Squirts.Add(p);
		}

		/// <summary>
		/// With the default burst speed Y of 400, y speed ranges from -280 to 120, so most burst
		/// drops start moving up; x speed spreads by half the burst speed X either way around +20.
		/// </summary>
		private void AddBurst(float startTime)
		{
			DropParticle p;

			p.alive = true;
			p.xspeed = (UnityEngine.Random.Range(0f, 1f) - 0.5f) * m_BurstSpeedX + 20;
			p.yspeed = (UnityEngine.Random.Range(0f, 1f) - 0.75f) * m_BurstSpeedY + 20;
			p.time = m_ParticleTime;
			p.startTime = startTime;
			p.x = 0;
			p.y = 0;

			p.zoomstart = 0.75f;
			p.zoomend = 0f;
			p.zoomtime = UnityEngine.Random.Range(0.25f, 0.55f);
			p.zoom = p.zoomstart;
			
			m_Drops.Add(p);
		}

		/// <summary>
		/// y speed is 20 to 20+dripSpeedY (20 to 140 by default), so drips always start moving
		/// down; with the default dripSpeedX of 0 every drip has an x speed of exactly 20.
		/// </summary>
		private void AddDrip(float startTime)
		{
			DropParticle p;
			
			p.alive = true;
			p.xspeed = (UnityEngine.Random.Range(0f, 1f) - 0.5f) * m_DripSpeedX + 20;
			p.yspeed = UnityEngine.Random.Range(0f, 1f) * m_DripSpeedY + 20;
			p.time = m_ParticleTime;
			p.startTime = startTime;
			p.x = 0;
			p.y = 0;
			p.zoomstart = 0.75f;
			p.zoomend = 0f;
			p.zoomtime = UnityEngine.Random.Range(0.25f, 0.55f);
			p.zoom = p.zoomstart;
			m_Drops.Add(p);
		}

		/// <summary>
		/// Follows the squirt's velocity with up to 10 units of random change per axis and starts
		/// up to 2.5 units from the origin.
		/// </summary>
		private void AddSquirtDrip(SquirtParticle s, float startTime)
		{
			DropParticle p;

			p.alive = true;
			p.xspeed = s.xspeed + (UnityEngine.Random.Range(0f, 1f) - 0.5f) * 20f;
			p.yspeed = s.yspeed + (UnityEngine.Random.Range(0f, 1f) - 0.5f) * 20f;
			p.time = m_ParticleTime;
			p.startTime = startTime;
			p.x = (UnityEngine.Random.Range(0f, 1f) - 0.5f) * 5f;
			p.y = (UnityEngine.Random.Range(0f, 1f) - 0.5f) * 5f;
			p.zoomstart = 0.75f;
			p.zoomend = 0f;
			p.zoomtime = UnityEngine.Random.Range(0.25f, 0.55f);
			p.zoom = p.zoomstart;
			m_Drops.Add(p);
		}

		public Blood(string asset, float dripChance=0.05f, int numSquirts=4, int burstSize=100, float density=120f, 
						float particleTime=1f, float dripSpeedX=0f, float dripSpeedY=120f, float dripTime=180f, 
						float burstSpeedX=200f, float burstSpeedY=400f, int squirtPower=400, float squirtTime=0.25f)
		{
			m_DripChance = dripChance;
			m_NumSquirts = numSquirts;
			m_BurstSize = burstSize;
			m_Density = density;
			m_ParticleTime = particleTime;
			m_DripSpeedX = dripSpeedX;
			m_DripSpeedY = dripSpeedY;
			m_DripTime = dripTime;
			m_BurstSpeedX = burstSpeedX;
			m_BurstSpeedY = burstSpeedY;
			m_SquirtPower = squirtPower;
			m_SquirtTime = squirtTime;
			m_Asset = asset;
		}

		public void Apply(IContext context)
		{
		}

		/// <summary>
		/// Resets the clock, creates m_NumSquirts squirts and m_BurstSize burst drops that all
		/// start at time 0, and returns true so Update runs.
		/// </summary>
		public bool Immediate(GameObject gameObject, CurrentTransform currentTransform)
		{
			m_TotalEffectTime = 0;
			m_Squirts = new List<SquirtParticle>(m_NumSquirts);
			for (int i=0; i<m_NumSquirts; ++i)
			{
				AddSquirt();
			}

			m_Drops = new List<DropParticle>(m_BurstSize);
			for (int i=0; i<m_BurstSize; ++i)
			{
				AddBurst(0);
			}

			return true;
		}

		/// <summary>
		/// The loop has no exit; it runs until whatever drives the coroutine stops it.
		/// </summary>
		public IEnumerator Update(GameObject gameObject, CurrentTransform currentTransform)
		{
			while (true)
			{
				m_TotalEffectTime += Time.deltaTime;

				// Once the squirt time has passed, squirts are removed, so squirt drops stop while
				// random drips continue until m_DripTime.
				if (m_TotalEffectTime >= m_SquirtTime)
				{
					m_Squirts.Clear();
				}

				// Each emission step costs 1/density seconds of this frame's time. With density
				// 120 and a 0.02 s frame, 2.4 becomes 1.4 and then 0.4, so two steps run and the
				// leftover 0.4 is dropped, not carried to the next frame.
				float delta = Time.deltaTime;

				if (m_TotalEffectTime < m_DripTime)
				{
					while ((delta * m_Density) >= 1f)
					{
						delta -= (1f / m_Density);
						// True with a probability of about m_DripChance per step, 5% by default.
						if (UnityEngine.Random.Range(0f, 1f) >= (1f - m_DripChance))
						{
							AddDrip(m_TotalEffectTime);
						}

						foreach (SquirtParticle s in m_Squirts)
						{
							AddSquirtDrip(s, m_TotalEffectTime);
						}
					}
				}

				// Walks backwards so RemoveAt does not shift drops that have not been visited yet.
				for (int i = m_Drops.Count - 1; i >= 0; --i)
				{
					DropParticle d = m_Drops[i];
					// A drop is removed once its age reaches its lifetime, m_ParticleTime.
					if ((m_TotalEffectTime - d.startTime) >= d.time)
					{
						m_Drops.RemoveAt(i);
					}
					else
					{
						d.x += d.xspeed * Time.deltaTime;
						d.y += d.yspeed * Time.deltaTime;
						d.yspeed += k_Gravity * Time.deltaTime;
						// Zoom shrinks linearly and then stays at its end value: with zoomtime 0.4
						// and age 0.2 the zoom is 0.375.
						d.zoom = Mathf.Lerp(d.zoomstart, d.zoomend, Mathf.Clamp01(((m_TotalEffectTime - d.startTime) / d.zoomtime)));
						// DropParticle is a struct, so the changed copy must be written back to
						// the list.
						m_Drops[i] = d;
					}
				}

				yield return null;
			}

		}

		public bool Complete
		{
			get; private set;
		}

		/// <summary>
		/// Only the asset name "blood_particle_censor" selects the censored drop image; every other
		/// value uses the normal one. The load must succeed.
		/// </summary>
		public void Prepare(RenPyParser.Transforms.ITransformable transformable)
		{
			m_Transformable = transformable;

			string asset = "blood_drop";
			if (m_Asset == "blood_particle_censor")
			{
				asset = "blood_drop_censor";
			}

			GameObject prefab = Renpy.Resources.Load<GameObject>(asset, true);
			m_Texture2D = prefab.GetComponentInChildren<SpriteRenderer>().sprite.texture;
		}

		/// <summary>
		/// Converts the transform's 0–1 position to centred pixel coordinates with y flipped: on a
		/// 1280-wide screen XPos 0.75 gives 320, and on a 720-high screen YPos 0.25 gives 180.
		/// </summary>
		public void PostRender(bool showingNavigation)
		{
			if ((Complete == true) || (showingNavigation == true))
			{
				return;
			}

			int screenWidth = ApplyTransformData.k_Screen.x;
			int screenHeight = ApplyTransformData.k_Screen.y;
			float xPos = m_Transformable.Transform.Transform.XPos * screenWidth - screenWidth * 0.5f;
			float yPos = (m_Transformable.Transform.Transform.YPos * screenHeight - screenHeight * 0.5f) * -1f;
			foreach (DropParticle d in m_Drops)
			{
				m_ScratchRect.x = xPos + d.x;
				m_ScratchRect.y = yPos - d.y;
				m_ScratchRect.width = m_RectWidth * d.zoom;
				m_ScratchRect.height = m_RectHeight * d.zoom;

				// Source rect (0,0,1,1) is in normalised units and covers the whole texture.
				Graphics.DrawTexture(m_ScratchRect, m_Texture2D, m_SourceRect, 0, 0, 0, 0, m_ScratchColor);
			}
		}
	}

	/// <summary>
	/// Burst of sprites drawn in PostRender, with positions computed in closed form from elapsed
	/// time instead of being stepped. Prepare seeds random velocities and registers the instance in
	/// the static Active list; the burst removes itself when m_ParticleTime runs out.
	/// </summary>
	[Serializable]
	public class ParticleBurst : RenpyParser.Line, RenPyParser.Transforms.IPostRenderable
	{
		public ParticleBurst(string asset, int explodeTime = 0, int numParticles = 40, float particleTime = 2f, float particleXSpeed = 3f, float particleYSpeed = 3f)
		{
			m_Asset = asset;
			m_ExplodeTime = explodeTime;
			m_NumParticles = numParticles;
			m_ParticleTime = particleTime;
			m_ParticleXSpeed = particleXSpeed;
			m_ParticleYSpeed = particleYSpeed;
		}

		public void Prepare(RenPyParser.Transforms.ITransformable transformable)
		{
			m_TotalEffectTime = 0;
			m_Transformable = transformable;

			string assetName = PathHelpers.SanitizePathToAddressableName(m_Asset);
			m_Sprite = Renpy.Resources.Load<Sprite>(assetName, true);

			m_Particles = new BurstParticle[m_NumParticles];

			for (int i = 0; i < m_NumParticles; ++i)
			{
				// Speed is a random fraction of the per-axis maximum, and y speed is shifted by
				// -1.
				float radialSpeed = UnityEngine.Random.Range(0f, 1f);
				float angle = UnityEngine.Random.Range(0f, 1f) * Mathf.PI * 2;

				m_Particles[i].alive = true;
				m_Particles[i].xspeed = radialSpeed * Mathf.Cos(angle) * m_ParticleXSpeed;
				m_Particles[i].yspeed = radialSpeed * Mathf.Sin(angle) * m_ParticleYSpeed - 1f;
			}

			// A burst with no particles is never registered; re-preparing an instance does not add
			// it to Active twice.
			if (m_NumParticles > 0)
			{
				if (Active.Contains(this) == false)
				{
					Active.Add(this);
				}
			}
		}

		/// <summary>
		/// Nulling the particles makes PostRender return at once from then on.
		/// </summary>
		public void ForceKill()
		{
			m_Particles = null;
			m_TotalEffectTime = m_ParticleTime;
		}

		/// <summary>
		/// Stops every registered burst and then empties the list; the null checks skip empty
		/// slots.
		/// </summary>
		public static void ForceKillAll()
		{
			int size = Active.Count;
			for (int i = 0; i < size; ++i)
			{
				if (Active[i] != null)
				{
					Active[i].ForceKill();
				}
			}

			Active.Clear();
		}

		private struct BurstParticle
		{
			public bool alive;
			public float xspeed;
			public float yspeed;
		}

		/// <summary>
		/// Static and shared by every ParticleBurst, so ForceKillAll reaches bursts started
		/// anywhere.
		/// </summary>
		public static List<ParticleBurst> Active = new List<ParticleBurst>();

		private Rect m_ScratchRect = new Rect(0, 0, 32, 32);
		private Rect m_SourceRect = new Rect(0, 0, 1, 1);
		private Color m_ScratchColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);
		private Sprite m_Sprite;

		private float m_TotalEffectTime = 0.0f;
		private const float k_Gravity = 240f;
		private BurstParticle[] m_Particles;

		private ITransformable m_Transformable;

		private string m_Asset;
		private int m_ExplodeTime;
		private int m_NumParticles;
		private float m_ParticleTime;
		private float m_ParticleXSpeed;
		private float m_ParticleYSpeed;

		/// <summary>
		/// Elapsed time only advances inside this method, so the burst ages only while it is being
		/// rendered. Alpha is copied from the transform every frame.
		/// </summary>
		public void PostRender(bool showingNavigation)
		{
			if (m_Particles == null)
			{
				return;
			}

			m_ScratchColor.a = m_Transformable.Transform.Transform.Alpha;
			m_TotalEffectTime += Time.deltaTime;
			int screenWidth = ApplyTransformData.k_Screen.x;
			int screenHeight = ApplyTransformData.k_Screen.y;
			CurrentTransform currentTransform = m_Transformable.Transform;
			float xPos = m_Transformable.Transform.Transform.XPos * screenWidth - screenWidth * 0.5f;
			float yPos = (m_Transformable.Transform.Transform.YPos * screenHeight - screenHeight * 0.5f) * -1f;

			// When time runs out the burst kills itself and leaves Active without drawing this
			// frame.
			if (m_TotalEffectTime >= m_ParticleTime)
			{
				ForceKill();
				if (Active.Contains(this) == true)
				{
					Active.Remove(this);
				}

				return;
			}

			int count = m_Particles.Length;
			for (int i = 0; i < count; ++i)
			{
				BurstParticle p = m_Particles[i];

				// x = xspeed*120*t + 0.2, and y also adds gravity*t²: with xspeed 1.5 and t 0.5, x
				// is 90.2; with yspeed -1, y is -84 + 60 = -24.
				float x = ((p.xspeed) * 120f * m_TotalEffectTime) + 0.2f;
				float y = ((p.yspeed) * 120f * (m_TotalEffectTime + 0.2f)) + k_Gravity * m_TotalEffectTime * m_TotalEffectTime;
				m_ScratchRect.x = xPos + x;
				m_ScratchRect.y = yPos - y;
				// Drawn size is the transform's zoom times the sprite's pixel size.
				m_ScratchRect.width = currentTransform.Transform.XZoom * m_Sprite.rect.width;
				m_ScratchRect.height = currentTransform.Transform.YZoom * m_Sprite.rect.height;

				Graphics.DrawTexture(m_ScratchRect, m_Sprite.texture, m_SourceRect, 0, 0, 0, 0, m_ScratchColor);
			}
		}
	}

	/// <summary>
	/// Draws a cluster of solid-colour rectangles at fresh random offsets around the object every
	/// frame. Prepare paints the 1x1 texture with the Solid's colour and must run before
	/// PostRender.
	/// </summary>
	[Serializable]
	public class RectCluster : RenpyParser.Line, RenPyParser.Transforms.IPostRenderable
	{
		public RectCluster(Solid solid, int numRects=12, int areaWidth=30, int areaHeight=30)
		{
			m_Solid = solid;
			m_NumRects = numRects;
			m_AreaWidth = areaWidth;
			m_AreaHeight = areaHeight;
		}

		public void Prepare(RenPyParser.Transforms.ITransformable transformable)
		{
			m_Transformable = transformable;
			m_Texture2D.SetPixel(0, 0, m_Solid.Color);
			m_Texture2D.Apply();
		}

		public void PostRender(bool showingNavigation)
		{
			if (showingNavigation)
			{
				return;
			}
			
			GameObject gameObject = m_Transformable.Object;
			CurrentTransform currentTransform = m_Transformable.Transform;

			// Uses the real window size, unlike the other effects here, which use the fixed
			// virtual screen size.
			int screenWidth = UnityEngine.Screen.width;
			int screenHeight = UnityEngine.Screen.height;

			float xpos = 0;
			float ypos = 0;

			for (int i = 0; i < m_NumRects; ++i)
			{
				// (r - 0.5) * area * 2 spans -area to +area, so an area width of 30 places
				// rectangles up to 30 units either side.
				xpos = (UnityEngine.Random.Range(0f, 1f) - 0.5f) * m_AreaWidth * 2;
				ypos = (UnityEngine.Random.Range(0f, 1f) - 0.5f) * m_AreaHeight * 2;

				m_ScratchRect.x = xpos + gameObject.transform.position.x;
				m_ScratchRect.y = ypos + gameObject.transform.position.y;
				// Size is the zoom times the window size: zoom 0.01 in a 1280-wide window gives
				// 12.8.
				m_ScratchRect.width = currentTransform.Transform.XZoom * screenWidth;
				m_ScratchRect.height = currentTransform.Transform.YZoom * screenHeight;

				Graphics.DrawTexture(m_ScratchRect, m_Texture2D);
			}
		}

		private Texture2D m_Texture2D = new Texture2D(1, 1);
		private Rect m_ScratchRect = new Rect(0, 0, 1280, 720);

		private ITransformable m_Transformable;
		private Solid m_Solid;

		private int m_NumRects;
		private float m_AreaWidth;
		private float m_AreaHeight;
	}

	/// <summary>
	/// Rectangles that jump between cells of a 32-pixel grid, each on its own random timer. One
	/// constructor draws a supplied texture; the other paints a 1x1 texture in a Solid's colour
	/// during Prepare.
	/// </summary>
	[Serializable]
	public class RectStatic : RenpyParser.Line, RenPyParser.Transforms.IPostRenderable
	{
		private Rect m_ScratchRect = new Rect(0, 0, 1280, 720);
		public RectStatic(Texture2D texture, int numRects = 12, int rectWidth = 30, int rectHeight = 30) 
		{
			m_Texture2D = texture;
			m_Solid = null;
			m_NumRects = numRects;
			m_RectWidth = rectWidth;
			m_RectHeight = rectHeight;
		}

		public RectStatic(Solid solid, int numRects = 12, int rectWidth = 30, int rectHeight = 30)
		{
			m_Texture2D = new Texture2D(1, 1);
			m_Solid = solid;
			m_NumRects = numRects;
			m_RectWidth = rectWidth;
			m_RectHeight = rectHeight;
		}

		public void Prepare(RenPyParser.Transforms.ITransformable transformable)
		{
			m_TimeElapsed = 0f;
			m_Transformable = transformable;
			if (m_Solid != null)
			{
				m_Texture2D.SetPixel(0, 0, m_Solid.Color);
				m_Texture2D.Apply();
			}

			m_Times = new float[m_NumRects];
			m_Positions = new Vector2[m_NumRects];
			for (int i=0; i<m_NumRects; ++i)
			{
				// Each timer starts between 0.1 and 0.5 s; x cells 0–39 and y cells 0–22 give
				// positions up to 1248 and 704.
				m_Times[i] = UnityEngine.Random.Range(0f, 1f) * 0.4f + 0.1f;
				m_Positions[i].x = UnityEngine.Random.Range(0, 40) * 32;
				m_Positions[i].y = UnityEngine.Random.Range(0, 23) * 32;
			}
		}

		public void PostRender(bool showingNavigation)
		{
			if (showingNavigation)
			{
				return;
			}

			m_TimeElapsed += Time.deltaTime;
			GameObject gameObject = m_Transformable.Object;
			CurrentTransform currentTransform = m_Transformable.Transform;

			int screenWidth = ApplyTransformData.k_Screen.x;
			int screenHeight = ApplyTransformData.k_Screen.y;

			for (int i = 0; i < m_NumRects; ++i)
			{
				// When a rectangle's time passes, it gets a new deadline 0.1–0.5 s from now and a
				// new cell.
				if (m_TimeElapsed > m_Times[i])
				{
					m_Times[i] = m_TimeElapsed + UnityEngine.Random.Range(0f, 1f) * 0.4f + 0.1f;
					m_Positions[i].x = UnityEngine.Random.Range(0, 40) * 32;
					m_Positions[i].y = UnityEngine.Random.Range(0, 23) * 32;
				}

				m_ScratchRect.x = m_Positions[i].x + gameObject.transform.position.x;
				// Cell y is negated, so larger rows sit lower than the object's origin.
				m_ScratchRect.y = (-m_Positions[i].y) + gameObject.transform.position.y;
				// Size is the smaller of zoom times screen size and the configured size; at zoom 1
				// the configured 30 wins.
				m_ScratchRect.width = Mathf.Min(currentTransform.Transform.XZoom * screenWidth, m_RectWidth);
				m_ScratchRect.height = Mathf.Min(currentTransform.Transform.YZoom * screenHeight, m_RectHeight);

				Graphics.DrawTexture(m_ScratchRect, m_Texture2D);
			}
		}

		private ITransformable m_Transformable;

		private float m_TimeElapsed;
		private float[] m_Times;
		private Vector2[] m_Positions;

		private Solid m_Solid;

		private int m_NumRects;
		private float m_RectWidth;
		private float m_RectHeight;
		private Texture2D m_Texture2D;
	}

	/// <summary>
	/// Flat colour displayable. IsVirtual is set by MultipleTransition when a transition draws this
	/// colour itself, and the Solid then completes without drawing.
	/// </summary>
	[Serializable]
	public class Solid : RenpyParser.Line, RenPyParser.Transforms.IDisplayable
	{
		private SerializableColor m_Color;

		public Color Color
		{
			get { return m_Color.Color; }
		}

		public const string k_Solid = "Solid";

		/// <summary>
		/// Not serialised, so a restored Solid always starts non-virtual.
		/// </summary>
		[NonSerialized]
		public bool IsVirtual;

		/// <summary>
		/// If the string does not parse, m_Color keeps its default value.
		/// </summary>
		public Solid (string colorString)
		{
			Color tempColor;
			if (UnityEngine.ColorUtility.TryParseHtmlString(colorString, out tempColor))
			{
				m_Color.Color = tempColor;
			}
		}

		public Solid(Color color)
		{
			m_Color.Color = color;
		}

		public void Apply(IContext context)
		{
		}

		/// <summary>
		/// Returns false in both paths, so no Update step follows; all the work is done here.
		/// </summary>
		public bool Immediate(GameObject gameObject, CurrentTransform currentTransform)
		{
			if (IsVirtual)
			{
				Complete = true;
				return false;
			}

			Complete = false;
			Immediate(gameObject, currentTransform, m_Color.Color);
			Complete = true;
			return false;
		}

		public IEnumerator Update(GameObject gameObject, CurrentTransform currentTransform)
		{
			yield break;
		}

		/// <summary>
		/// Replaces an existing sole child with the solid prefab and fixes the transform's alpha to
		/// the colour's alpha. It tints every SpriteRenderer under the object, not only the new
		/// one, and then applies the transform.
		/// </summary>
		public static void Immediate(GameObject gameObject, CurrentTransform currentTransform, Color color)
		{
			GameObjectHelpers.DestroyChildIfOnlyChild(gameObject);

			GameObject solid = GameObject.Instantiate(Renpy.Materials.Solid, gameObject.transform, false);
			solid.transform.localScale = RenpyMainBase.MaterialScale / 100;
			solid.name = k_Solid;

			currentTransform.Transform.HasFixedAlpha = true;
			currentTransform.Transform.FixedAlpha = color.a;

			SpriteRenderer[] spriteRenderers = gameObject.GetComponentsInChildren<SpriteRenderer>();
			foreach (SpriteRenderer spriteRenderer in spriteRenderers)
			{
				spriteRenderer.color = color;
			}

			ApplyTransformData.Apply(gameObject, currentTransform, false);
		}

		public bool Complete
		{
			get; private set;
		}
	}

	/// <summary>
	/// Text displayable. Apply evaluates the call parameters into the fields, Immediate builds a
	/// text canvas with localisation, style, gradient and position, and Update types the text out
	/// when a cps value was given.
	/// </summary>
	[Serializable]
	public class Text : RenpyParser.Line, RenPyParser.Transforms.IDisplayable
	{
		public Text(RenpyCallParameter[] args)
		{
			CallParameters = args;
		}

		public void Apply(IContext context)
		{
			// These fields are cleared on every Apply so values from an earlier evaluation do not
			// stay.
			FontSize = null;
			XPos = null;
			YPos = null;
			XAlign = null;
			YAlign = null;
			Style = null;

			HasGradient = false;

			TextValue = "";

			int size = CallParameters.Length;
			for (int i = 0; i < size; ++i)
			{
				RenpyCallParameter cp = CallParameters[i];
				// An unnamed parameter is the text itself; if there are several, the last one
				// wins.
				if (string.IsNullOrEmpty(cp.name))
				{
					TextValue = ExpressionRuntime.Execute(cp.expression, context).GetString();
				}
				else
				{
					switch (cp.name)
					{
						case "style":
							string styleName = ExpressionRuntime.Execute(cp.expression, context).GetString();
							// Looks up the variable "style.<name>"; anything that is not a Style
							// becomes null and no style is applied.
							Style = Renpy.CurrentContext.GetVariableObject("style." + styleName) as Style;
							break;
						case "size":
							FontSize = ExpressionRuntime.Execute(cp.expression, context).GetFloat();
							break;
						case "xpos":
							XPos = ExpressionRuntime.Execute(cp.expression, context).GetFloat();
							break;
						case "ypos":
							YPos = ExpressionRuntime.Execute(cp.expression, context).GetFloat();
							break;
						case "xalign":
							XAlign = ExpressionRuntime.Execute(cp.expression, context).GetFloat();
							break;
						case "yalign":
							YAlign = ExpressionRuntime.Execute(cp.expression, context).GetFloat();
							break;
						case "cps":
							CPS = ExpressionRuntime.Execute(cp.expression, context).GetFloat();
							break;
						case "caret":
							CaretValue = ExpressionRuntime.Execute(cp.expression, context).GetString();
							break;
						// Any corner parameter turns the gradient on; corners that were never
						// given keep their previous value, or default(Color) on first use.
						case "tlgrad":
							HasGradient = true;
							AttemptParseColor(cp, context, ref Gradient.topLeft);
							break;
						case "trgrad":
							HasGradient = true;
							AttemptParseColor(cp, context, ref Gradient.topRight);
							break;
						case "brgrad":
							HasGradient = true;
							AttemptParseColor(cp, context, ref Gradient.bottomRight);
							break;
						case "blgrad":
							HasGradient = true;
							AttemptParseColor(cp, context, ref Gradient.bottomLeft);
							break;
					}
				}
			}

			// With no text argument, the "showstr" variable is used if it exists.
			if (string.IsNullOrEmpty(TextValue))
			{
				if (context.ResolveVariable("showstr", out var resolvedValue))
				{
					TextValue = resolvedValue.GetString();
				}
			}
		}

		/// <summary>
		/// An unparsable colour string throws instead of being ignored.
		/// </summary>
		private void AttemptParseColor(RenpyCallParameter cp, IContext context, ref Color color)
		{
			string colorText = ExpressionRuntime.Execute(cp.expression, context).GetString();

			if (ColorUtility.TryParseHtmlString(colorText, out color) == false)
			{
				throw new InvalidOperationException("Failed to parse color from " + colorText);
			}
		}

		/// <summary>
		/// Removes the object that owns the first SpriteRenderer found, then adds a world-space
		/// text canvas on the "front" sorting layer rendered by the main camera.
		/// </summary>
		public bool Immediate(GameObject gameObject, CurrentTransform currentTransform)
		{
			SpriteRenderer spriteRenderer = gameObject.transform.GetComponentInChildren<SpriteRenderer>();
			if (spriteRenderer != null)
			{
				GameObject.Destroy(spriteRenderer.gameObject);
			}

			GameObject textCanvas = GameObject.Instantiate(Renpy.Materials.TextCanvas, gameObject.transform);

			Canvas canvas = textCanvas.GetComponentInChildren<Canvas>();
			canvas.worldCamera = Camera.main;
			canvas.renderMode = RenderMode.WorldSpace;
			canvas.sortingLayerName = "front";

			string textResult = Renpy.Text.GetLocalisedString(TextValue);
			// Either missing-translation marker means the whole string has no translation, so
			// known fixed fragments are translated one by one below.
			if (textResult != "MISSING!" && textResult != "!MISSING")
			{
				TextValue = textResult;
			}
			else
			{
				// This error-message form has exactly two fragments replaced, and none of the
				// others.
				if (TextValue.Contains("File \"game/script-ch5.rpy\", line 307"))
				{
					TextValue = TextValue.Replace("File \"game/script-ch5.rpy\", line 307",
						Renpy.Text.GetLocalisedString("File \"game/script-ch5.rpy\", line 307"));
					TextValue = TextValue.Replace("See traceback.txt for details.",
						Renpy.Text.GetLocalisedString("See traceback.txt for details."));
				}
				else
				{
					// Replacements run in sequence on the changing string, so a translated
					// fragment that itself contains a later search fragment, such as "game", is
					// replaced again.
					if (TextValue.Contains("characters"))
					{
						TextValue = TextValue.Replace("characters",
							Renpy.Text.GetLocalisedString("characters"));
					}

					if (TextValue.Contains("monika.chr"))
					{
						TextValue = TextValue.Replace("monika.chr",
							Renpy.Text.GetLocalisedString("monika.chr"));
					}

					if (TextValue.Contains("yuri.chr"))
					{
						TextValue = TextValue.Replace("yuri.chr",
							Renpy.Text.GetLocalisedString("yuri.chr"));
					}

					if (TextValue.Contains("sayori.chr"))
					{
						TextValue = TextValue.Replace("sayori.chr",
							Renpy.Text.GetLocalisedString("sayori.chr"));
					}

					if (TextValue.Contains("natsuki.chr"))
					{
						TextValue = TextValue.Replace("natsuki.chr",
							Renpy.Text.GetLocalisedString("natsuki.chr"));
					}

					if (TextValue.Contains("images"))
					{
						TextValue = TextValue.Replace("images",
							Renpy.Text.GetLocalisedString("images"));
					}

					if (TextValue.Contains("game"))
					{
						TextValue = TextValue.Replace("game",
							Renpy.Text.GetLocalisedString("game"));
					}

					if (TextValue.Contains("Playing audio"))
					{
						TextValue = TextValue.Replace("Playing audio",
							Renpy.Text.GetLocalisedString("Playing audio"));
					}

					if (TextValue.Contains("does not exist."))
					{
						TextValue = TextValue.Replace("does not exist.",
							Renpy.Text.GetLocalisedString("does not exist."));
					}

					if (TextValue.Contains("deleted successfully."))
					{
						TextValue = TextValue.Replace("deleted successfully.",
							Renpy.Text.GetLocalisedString("deleted successfully."));
					}

					if (TextValue.Contains("made with love by"))
					{
						TextValue = TextValue.Replace("made with love by",
							Renpy.Text.GetLocalisedString("made with love by"));
					}
				}
			}

			TMPro.TextMeshProUGUI tmp = textCanvas.GetComponentInChildren<TMPro.TextMeshProUGUI>();
			// With a cps value the text starts as only the caret, and Update reveals the
			// characters.
			if (CPS.HasValue == false)
			{
				tmp.text = TextValue;
			}
			else
			{
				tmp.text = CaretValue;
			}

			if (FontSize.HasValue)
			{
				tmp.fontSize = FontSize.Value;
			}

			if (Style != null)
			{
				StyleHelper.ApplyTextStyle(Style, tmp);
			}

			// The base colour is set to white so the vertex gradient is not tinted.
			if (HasGradient)
			{
				tmp.color = Color.white;
				tmp.enableVertexGradient = true;
				tmp.colorGradient = Gradient;
			}

			tmp.horizontalMapping = TMPro.TextureMappingOptions.Line;
			tmp.verticalMapping = TMPro.TextureMappingOptions.Line;

			// Anchors reset to 0 on every call; only the align values below set them to anything
			// else.
			currentTransform.Transform.XAnchor = 0f;
			currentTransform.Transform.YAnchor = 0f;

			if (XPos.HasValue)
			{
				currentTransform.Transform.XPos = XPos.Value;
				currentTransform.Transform.HasXPos = true;
			}

			if (YPos.HasValue)
			{
				currentTransform.Transform.YPos = YPos.Value;
				currentTransform.Transform.HasYPos = true;
			}

			// Align sets both position and anchor to the same value, so xalign 0.5 centres the
			// text; it runs after xpos, so it wins when both are given.
			if (XAlign.HasValue)
			{
				currentTransform.Transform.XPos = XAlign.Value;
				currentTransform.Transform.HasXPos = true;
				currentTransform.Transform.XAnchor = XAlign.Value;
				currentTransform.Transform.HasXAnchor = true;
			}

			if (YAlign.HasValue)
			{
				currentTransform.Transform.YPos = YAlign.Value;
				currentTransform.Transform.HasYPos = true;
				currentTransform.Transform.YAnchor = YAlign.Value;
				currentTransform.Transform.HasYAnchor = true;
			}

			ApplyTransformData.Apply(gameObject, currentTransform, false);
			// True only when cps was given, so the typing Update runs only in that case.
			return CPS.HasValue;
		}

		/// <summary>
		/// Runs only after Immediate returned true, so CPS has a value. For "Hi" at 20 cps each
		/// text component shows "", "H" and then "Hi", each with the caret appended, 0.05 s apart,
		/// and a final 1 s wait follows.
		/// </summary>
		public IEnumerator Update(GameObject gameObject, CurrentTransform currentTransform)
		{
			int cursor = 0;
			TMPro.TextMeshProUGUI[] txtMeshPros = gameObject.transform.GetComponentsInChildren<TMPro.TextMeshProUGUI>();

			while (cursor <= TextValue.Length)
			{
				foreach (TMPro.TextMeshProUGUI txt in txtMeshPros)
				{
					txt.autoSizeTextContainer = false;
					txt.text = TextValue.Substring(0, cursor) + CaretValue;
					txt.ForceMeshUpdate();
					ApplyTransformData.Apply(gameObject, currentTransform, false);
				}

				cursor++;

				// The wait object is static and shared by every Text instance, so its wait time is
				// set again right before each yield.
				s_ReusableWait.waitTime = 1f / CPS.Value;
				yield return s_ReusableWait;
			}

			s_ReusableWait.waitTime = 1f;
			yield return s_ReusableWait;
		}

		public bool Complete
		{
			get; private set;
		}

		public RenpyCallParameter[] CallParameters;

		private static UnityPS.WaitForSecondsAndPause s_ReusableWait = new UnityPS.WaitForSecondsAndPause(0.05f);

		private string TextValue;
		private float? FontSize;
		private float? XPos;
		private float? YPos;
		private float? XAlign;
		private float? YAlign;
		private float? CPS;
		private Style Style;
		private string CaretValue = "";

		private bool HasGradient;
		private TMPro.VertexGradient Gradient;
	}

	#endregion

	/// <summary>
	/// Turns a "show screen" or "call screen" line into interpreter lines. "call screen confirm"
	/// becomes an Expression calling _screen_confirm(), a WindowAuto hide and a
	/// WaitForScreen("confirm"); "show screen foo" becomes only the Expression, marked to wait for
	/// interaction.
	/// </summary>
	public static class Screen
	{
		public static List<RenpyParser.Line> Parse(string line)
		{
			List<RenpyParser.Line> parsed = new List<RenpyParser.Line>();

			// Checked before the keywords are removed, since the removal erases the evidence.
			bool isCallScreen = line.Contains("call screen");
			line = line.Replace("show screen", "");
			line = line.Replace("call screen", "");
			line = line.Trim();
			// A bare screen name becomes a call with no arguments, so the expression parser sees a
			// function call.
			if (line.Contains("(") == false)
			{
				line += "()";
			}

			System.Text.RegularExpressions.Match funcName = screen_name_re.Match(line);
			if (funcName.Success == false)
			{
				throw new System.Exception("Couldn't find function name for line " + line);
			}

			string screen_name = funcName.Groups[1].Value.Trim();
			// The "_screen_" prefix makes the expression call a function named after the screen.
			Node node = Parser.Parse("_screen_" + line);

			CompiledExpression expr = new CompiledExpression();
			node.Compile(expr);

			parsed.Add(new Expression(expr, waitInteraction: !isCallScreen));

			// Calling main_menu or navigation does not hide the window.
			if (isCallScreen && screen_name != "main_menu" && screen_name != "navigation")
			{
				parsed.Add(new WindowAuto(false, "call screen"));
			}

			if (isCallScreen)
			{
				// Only dialog and confirm wait on their own name; every other called screen waits
				// with an empty name.
				if (screen_name == "dialog" || screen_name == "confirm")
				{
					parsed.Add(new WaitForScreen(screen_name));
				}
				else
				{
					parsed.Add(new WaitForScreen(""));
				}
			}

			return parsed;
		}

		/// <summary>
		/// Captures the first word of the line, which is the screen name.
		/// </summary>
		private static readonly System.Text.RegularExpressions.Regex screen_name_re = 
			new System.Text.RegularExpressions.Regex( @"^\s*(\w+)", System.Text.RegularExpressions.RegexOptions.Compiled);
	}

	/// <summary>
	/// Line that runs a compiled expression when applied; WaitInteraction is true for show-screen
	/// lines from Screen.Parse.
	/// </summary>
	[Serializable]
	public class Expression : RenpyParser.Line
	{
		public Expression(CompiledExpression expression, bool waitInteraction = false)
		{
			Expr = expression;
			WaitInteraction = waitInteraction;
		}

		public void Apply(IContext context)
		{
			ExpressionRuntime.Execute(Expr, context);
		}

		public CompiledExpression Expr;
		public bool WaitInteraction;
	}

	[Serializable]
	public class WaitForScreen : RenpyParser.Line
	{
		public WaitForScreen(string screen)
		{
			this.screen = screen;
		}

		public string screen;
	}

	[Serializable]
	public class WindowAuto : RenpyParser.Line
	{
		public WindowAuto(bool show, string command)
		{
			this.show = show;
			this.command = command;
		}

		public bool show;
		public string command;
	}
	/// <summary>
	/// Rounds each border to an integer with Mathf.RoundToInt, which sends halves to the even
	/// number (2.5 gives 2, 3.5 gives 4). The padding array is filled once in left, top, right,
	/// bottom order, so later changes to the fields are not reflected in it.
	/// </summary>
	[Serializable]
	public class Borders
	{
		public Borders(float left, float top, float right, float bottom)
		{
			this.left = Mathf.RoundToInt(left);
			this.top = Mathf.RoundToInt(top);
			this.right = Mathf.RoundToInt(right);
			this.bottom = Mathf.RoundToInt(bottom);
			this.paddingObj = new int[] { this.left, this.top, this.right, this.bottom };
		}

		public int[] padding
		{
			get { return this.paddingObj; }
		}

		public int left;
		public int top;
		public int right;
		public int bottom;
		public int[] paddingObj;
	}

	[Serializable]
	public class Frame
	{
		public Frame(object image, object left = null, object top = null, object right = null, object bottom = null, bool tile = false)
		{
			Initialize(image, left, top, right, bottom, tile);
		}

		/// <summary>
		/// image must be a string or a string array, anything else throws. A Borders passed as left
		/// is used directly; otherwise each side is a boxed float or null (null gives 0), and a
		/// boxed int throws InvalidCastException when unboxed.
		/// </summary>
		public void Initialize(object image, object left = null, object top = null, object right = null, object bottom = null, bool tile = false)
		{
			if (image is string)
			{
				this.images = new string[] { image as string };
			}
			else if (image is string[])
			{
				this.images = image as string[];
			}
			else
			{
				throw new System.Exception("Unsupported image object in Frame");
			}

			if (left is Borders)
			{
				this.borders = left as Borders;
			}
			else
			{
				float leftInt = 0;
				float topInt = 0;
				float rightInt = 0;
				float bottomInt = 0;
				if (left != null)
				{
					leftInt = (float)left;
				}

				if (top != null)
				{
					topInt = (float)top;
				}

				if (right != null)
				{
					rightInt = (float)right;
				}

				if (bottom != null)
				{
					bottomInt = (float)bottom;
				}

				this.borders = new Borders(leftInt, topInt, rightInt, bottomInt);
			}

			this.tile = tile;
		}

		public string[] images;
		public Borders borders;
		public bool tile;
	}

	/// <summary>
	/// By default the image is anchored at the horizontal centre and the bottom.
	/// </summary>
	[Serializable]
	public class Image
	{
		public Image(
			string filename,
			float xalign = 0.5f,
			float yalign = 1f)
		{
			this.filename = filename;
			this.xalign = xalign;
			this.yalign = yalign;
		}

		public string filename;
		public float xalign;
		public float yalign;
	}

	#region ScreenActions
	/// <summary>
	/// Action run when a screen control is activated.
	/// </summary>
	public interface IScreenAction
	{
		void Execute();
	}

	public class Quit : IScreenAction
	{
		public Quit(bool confirm)
		{
			this.confirm = confirm;
		}

		/// <summary>
		/// Returns to the launcher.
		/// </summary>
		public void Execute()
		{
			Renpy.ContextControl.ReturnToLauncher();
		}

		private bool confirm;
	}

	public class Return : IScreenAction
	{
		public Return(bool r)
		{
			this.returnValueAvailable = true;
			this.returnValue = r;
		}

		/// <summary>
		/// With no value given, Execute leaves _return untouched.
		/// </summary>
		public Return()
		{
			this.returnValueAvailable = false;
		}

		public void Execute()
		{
			// Stores the boolean as 1 or 0 in the float variable "_return".
			if (this.returnValueAvailable)
			{
				Renpy.CurrentContext.SetVariableFloat("_return", (this.returnValue ? 1f : 0f));
			}
		}

		bool returnValueAvailable;
		bool returnValue;
	}
	#endregion



	#region Transitions

	/// <summary>
	/// Dissolve with two modes. With no From or To texture it fades the object's CanvasGroup from
	/// FromValue to ToValue; otherwise it cross-fades the two textures on a wipe quad, stashing
	/// layers offscreen when the stash flags are set. Only the duration is serialised; the textures
	/// and flags are set again for each run.
	/// </summary>
	[Serializable]
	public class Dissolve : RenPyParser.Transforms.ITransition, ISerializable
	{
		public Dissolve(float duration)
		{
			Duration = duration;
		}

		public bool Complete
		{
			get; private set;
		}

		private float Duration
		{
			get;
		}

		public float FromValue
		{
			get; set;
		}

		public float ToValue
		{
			get; set;
		}

		public Dissolve(SerializationInfo info, StreamingContext context)
		{
			Duration = info.GetSingle("duration");
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("duration", Duration);
		}

		public void Apply(IContext context)
		{
		}

		public UnityEngine.Texture From
		{
			get; set;
		}

		public UnityEngine.Texture To
		{
			get; set;
		}

		/// <summary>
		/// Texture mode replaces the children with the wipe quad. IsStashSceneTransition moves the
		/// layers offscreen and makes the stash the From texture;
		/// ShouldMoveContentOffScreenRenderAfter moves them and renders them into the After
		/// texture, which becomes To.
		/// </summary>
		public bool Immediate(GameObject gameObject, CurrentTransform currentTransform)
		{
			if (From == null && To == null)
			{
				m_CanvasGroup = gameObject.GetComponent<CanvasGroup>();
			}
			else
			{
				GameObjectHelpers.DestroyChildren(gameObject);
				m_ScreenWipe = GameObject.Instantiate(Renpy.Materials.Dissolve, gameObject.transform, true);
				m_ScreenWipe.transform.localScale = RenpyMainBase.MaterialScale;
				m_ScreenWipe.transform.Translate(0f, 0f, 0.1f);
				// sharedMaterial is the prefab's material asset itself, so these texture and alpha
				// settings are seen by every instance that uses it.
				m_WipeMaterial = m_ScreenWipe.GetComponent<MeshRenderer>().sharedMaterial;

				if (IsStashSceneTransition)
				{
					Renpy.Images.ToggleLayersOffscreen();
					Renpy.Images.ShowAllLayers();
					_movedContentOffscreen = true;
					From = Renpy.OffscreenRenderer.Stash;
				}

				if (From == Renpy.OffscreenRenderer.Stash)
				{
					Renpy.OffscreenRenderer.RenderStash();
				}

				m_WipeMaterial.SetTexture(RenPyParser.Transitions.ShaderProps.FromTex, From);

				if (ShouldMoveContentOffScreenRenderAfter)
				{
					Renpy.Images.ToggleLayersOffscreen();
					Renpy.Images.ShowAllLayers();
					_movedContentOffscreen = true;
					To = Renpy.OffscreenRenderer.After;
					Renpy.OffscreenRenderer.RenderOffscreenToAfter();
				}

				m_WipeMaterial.SetTexture(RenPyParser.Transitions.ShaderProps.ToTex, To);
				m_WipeMaterial.SetFloat(RenPyParser.Transitions.ShaderProps.Alpha, 0);
			}

			Complete = false;
			return true;
		}

		/// <summary>
		/// While skipping, no animation runs and control goes straight to the cleanup below.
		/// Otherwise held skip is forced off for the duration and released again at the end.
		/// </summary>
		public IEnumerator Update(GameObject gameObject, CurrentTransform currentTransform)
		{
			if (Renpy.ContextControl.IsSkipBeingHeld)
			{
				Renpy.ContextControl.ForceHeldSkipOff(true);
			}

			if (Renpy.ContextControl.IsSkipping == false)
			{
				Renpy.ContextControl.ForceHeldSkipOff(true);
				if (m_ScreenWipe != null)
				{
					float t = 0.0f;
					while (t < Duration)
					{
						// The stash and After textures are rendered again every frame so moving
						// content stays current during the fade.
						if (From == Renpy.OffscreenRenderer.Stash)
						{
							Renpy.OffscreenRenderer.RenderStash();
							m_WipeMaterial.SetTexture(ShaderProps.FromTex, Renpy.OffscreenRenderer.Stash);
						}

						if (To == Renpy.OffscreenRenderer.Stash)
						{
							Renpy.OffscreenRenderer.RenderStash();
							m_WipeMaterial.SetTexture(ShaderProps.ToTex, Renpy.OffscreenRenderer.Stash);
						}

						if (IsStashSceneTransition || ShouldMoveContentOffScreenRenderAfter)
						{
							Renpy.OffscreenRenderer.RenderOffscreenToAfter();
							m_WipeMaterial.SetTexture(ShaderProps.ToTex, Renpy.OffscreenRenderer.After);
						}

						t += Time.deltaTime;

						// Alpha is t/Duration clamped to 1: with duration 0.5 and t 0.25 it is
						// 0.5. A duration of 0 skips the loop.
						float alpha = Mathf.Clamp01(t / Duration);

						m_WipeMaterial.SetFloat(ShaderProps.Alpha, alpha);
						yield return null;
					}

					GameObject.Destroy(m_ScreenWipe);
				}
				else if (m_CanvasGroup != null)
				{
					// A fade to 0 blocks input from the start; a fade to 1 allows input only once
					// it has finished. Mathf.Lerp clamps its fraction, so the last frame lands
					// exactly on ToValue.
					if (ToValue == 0)
					{
						m_CanvasGroup.interactable = false;
						m_CanvasGroup.blocksRaycasts = false;
					}

					float t = 0.0f;
					while (t < Duration)
					{
						t += Time.deltaTime;

						float value = Mathf.Lerp(FromValue, ToValue, t / Duration);

						m_CanvasGroup.alpha = value;
						yield return null;
					}

					if (ToValue == 1)
					{
						m_CanvasGroup.interactable = true;
						m_CanvasGroup.blocksRaycasts = true;
					}
				}
			}

			// Puts the layers back onscreen and clears the stash when this run moved them.
			if (_movedContentOffscreen || IsStashSceneTransition || ShouldMoveContentOffScreenRenderAfter)
			{
				Renpy.Images.ToggleLayersOffscreen();
				Renpy.ClearStash();
				_movedContentOffscreen = false;
			}

			// Resets all per-run state so the same instance can run again with new textures and
			// flags.
			From = null;
			To = null;
			if (m_ScreenWipe != null)
			{
				GameObject.Destroy(m_ScreenWipe);
			}
			m_ScreenWipe = null;
			m_WipeMaterial = null;
			m_CanvasGroup = null;
			IsStashSceneTransition = false;
			ShouldMoveContentOffScreenRenderAfter = false;
			Complete = true;

			Renpy.ContextControl.ForceHeldSkipOff(false);
		}

		public void Initialize(RenPyParser.VGPrompter.DataHolders.RenpyExecutionContext context)
		{
		}

		private GameObject m_ScreenWipe;
		private Material m_WipeMaterial;

		private CanvasGroup m_CanvasGroup;

		private bool _movedContentOffscreen;

		public bool IsStashSceneTransition
		{
			get;
			set;
		}

		public bool ShouldMoveContentOffScreenRenderAfter
		{
			get;
			set;
		}
	}

	[Serializable]
	public class Pause : RenpyPause
	{
		/// <summary>
		/// The duration is formatted as text and compiled as an expression: 1.5 gives "1.5".
		/// </summary>
		public Pause(float duration)
			: base($"{duration}", Parser.Compile($"{duration}"))
		{
		}
	}

	[Serializable]
	public class PauseUnload : RenpyPause
	{
		/// <summary>
		/// Like Pause, but it also asks for asset unloading and sets the default asset warmers.
		/// </summary>
		public PauseUnload(float duration)
			: base($"{duration}", Parser.Compile($"{duration}"))
		{
			UnloadAssets = true;
			SetAssetWarmers(DDLCAssetWarmer.DefaultDDLCAssetWarmers);
		}
	}

	/// <summary>
	/// Wipe whose progress is shaped by a mask image; the mask asset name is the file name without
	/// its extension. Only the path, asset, duration and ramp length are serialised.
	/// </summary>
	[Serializable]
	public class ImageDissolve : RenPyParser.Transforms.ITransition, ISerializable
	{
		public ImageDissolve(string imagePath, float duration, int ramplen = 8, bool useAlpha = true)
		{
			FullImagePath = imagePath;
			ImageAsset = Parse(imagePath);
			Duration = duration;
			Ramplen = ramplen;
			UseAlpha = useAlpha;
		}

		public string GetImageDissolveInfo()
		{
			return "FullPath: " + FullImagePath +
				   "\nImageAsset: " + ImageAsset +
				   "\nDuration: " + Duration +
				   "\nRamplen: " + Ramplen +
				   "\nUseAlpha: " + UseAlpha;
		}
		public string GetImagePath()
		{
			return FullImagePath;
		}
		public string GetImageAsset()
		{
			return ImageAsset;
		}
		public int GetRamplen()
		{
			return Ramplen;
		}
		public bool GetUseAlpha()
		{
			return UseAlpha;
		}
		private string FullImagePath
		{
			get;
		}

		private string ImageAsset
		{
			get;
		}

		private float Duration
		{
			get;
		}

		private bool UseAlpha
		{
			get;
			set;
		}

		private int Ramplen
		{
			get;
			set;
		}

		public UnityEngine.Texture AlphaMask
		{
			get; set;
		}

		public bool Complete
		{
			get; private set;
		}

		public float FromValue { get; set; }

		public float ToValue { get; set; }

		/// <summary>
		/// Keeps the last path segment up to its first dot: "wipes/wipe.png" gives "wipe" and
		/// "a.b.png" gives "a". A name without a dot makes Substring throw.
		/// </summary>
		private static string Parse(string fullImagePath)
		{
			var parts = fullImagePath.Split('/');
			var ar = parts[parts.Length - 1];

			return ar.Substring(0, ar.IndexOf('.'));
		}

		public ImageDissolve(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			Duration = info.GetSingle("duration");
			FullImagePath = info.GetString("fullpath");
			ImageAsset = info.GetString("asset");
			Ramplen = info.GetInt32("ramplen");
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
		public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			info.AddValue("fullpath", FullImagePath);
			info.AddValue("asset", ImageAsset);
			info.AddValue("duration", Duration);
			info.AddValue("ramplen", Ramplen);
		}

		public void Apply(IContext context)
		{
		}

		public UnityEngine.Texture From
		{
			get; set;
		}

		public UnityEngine.Texture To
		{
			get; set;
		}

		/// <summary>
		/// Sets up the wipe quad and the textures the same way as Dissolve's texture mode, then
		/// loads the mask sprite into the alpha texture and passes the ramp length to the shader.
		/// </summary>
		public bool Immediate(GameObject gameObject, CurrentTransform currentTransform)
		{
			GameObjectHelpers.DestroyChildIfOnlyChild(gameObject);
			m_ScreenWipe = GameObject.Instantiate(Renpy.Materials.ImageDissolve, gameObject.transform, true);
			m_ScreenWipe.transform.localScale = RenpyMainBase.MaterialScale;
			m_ScreenWipe.transform.Translate(0f, 0f, 0.1f);
			m_WipeMaterial = m_ScreenWipe.GetComponent<MeshRenderer>().sharedMaterial;

			if (IsStashSceneTransition)
			{
				Renpy.Images.ToggleLayersOffscreen();
				Renpy.Images.ShowAllLayers();
				_movedContentOffscreen = true;
				From = Renpy.OffscreenRenderer.Stash;
			}

			if (From == Renpy.OffscreenRenderer.Stash)
			{
				Renpy.OffscreenRenderer.RenderStash();
			}

			m_WipeMaterial.SetTexture(ShaderProps.FromTex, From);

			if (ShouldMoveContentOffScreenRenderAfter)
			{
				Renpy.Images.ToggleLayersOffscreen();
				Renpy.Images.ShowAllLayers();
				_movedContentOffscreen = true;
				To = Renpy.OffscreenRenderer.After;
				Renpy.OffscreenRenderer.RenderOffscreenToAfter();
			}

			// Logs a missing To texture and carries on with null.
			if (To == null)
			{
				Debug.LogError("Null to texture in Dissolve");
			}
			m_WipeMaterial.SetTexture(ShaderProps.ToTex, To);

			if (!string.IsNullOrEmpty(ImageAsset))
			{
				var load = Renpy.Resources.Load<Sprite>(ImageAsset, mustExist: true);
				if (load != null)
				{
					AlphaMask = TextureFromSprite(load);
					m_WipeMaterial.SetTexture(ShaderProps.AlphaTex, AlphaMask);
				}
			}

			m_WipeMaterial.SetInt(ShaderProps.Ramplen, Ramplen);
			m_WipeMaterial.SetFloat(ShaderProps.T, 0);

			Complete = false;

			return true;
		}

		public IEnumerator Update(GameObject gameObject, CurrentTransform currentTransform)
		{
			if (Renpy.ContextControl.IsSkipBeingHeld)
			{
				Renpy.ContextControl.ForceHeldSkipOff(true);
			}

			if (Renpy.ContextControl.IsSkipping == false)
			{
				float t = 0.0f;
				float alpha = 0.0f;
				Renpy.ContextControl.ForceHeldSkipOff(true);
				while (t < Duration)
				{
					if (From == Renpy.OffscreenRenderer.Stash)
					{
						Renpy.OffscreenRenderer.RenderStash();
						m_WipeMaterial.SetTexture(ShaderProps.FromTex, Renpy.OffscreenRenderer.Stash);
					}

					if (To == Renpy.OffscreenRenderer.Stash)
					{
						Renpy.OffscreenRenderer.RenderStash();
						m_WipeMaterial.SetTexture(ShaderProps.ToTex, Renpy.OffscreenRenderer.Stash);
					}

					if (IsStashSceneTransition || ShouldMoveContentOffScreenRenderAfter)
					{
						Renpy.OffscreenRenderer.RenderOffscreenToAfter();
						m_WipeMaterial.SetTexture(ShaderProps.ToTex, Renpy.OffscreenRenderer.After);
					}

					t += Time.deltaTime;

					// T = t/(0.9*Duration) and is not clamped, so it reaches 1 at 90% of the
					// duration and goes above 1 after that: with duration 1 and t 0.45 it is 0.5.
					alpha = t / (Duration - Duration * 0.1f);

					m_WipeMaterial.SetFloat(ShaderProps.T, alpha);
					yield return null;
				}
			}

			if (_movedContentOffscreen || IsStashSceneTransition || ShouldMoveContentOffScreenRenderAfter)
			{
				Renpy.Images.ToggleLayersOffscreen();
				Renpy.ClearStash();
				_movedContentOffscreen = false;
			}

			// m_WipeMaterial is the shared material, so this leaves its mask set to the "wipeleft"
			// sprite for whichever transition uses it next.
			if (ImageAsset != "wipeleft")
			{
				var load = Renpy.Resources.Load<Sprite>("wipeleft", mustExist: true);
				if (load != null)
				{
					AlphaMask = TextureFromSprite(load);
					m_WipeMaterial.SetTexture(ShaderProps.AlphaTex, AlphaMask);
				}
			}

			From = null;
			To = null;
			GameObject.Destroy(m_ScreenWipe);
			IsStashSceneTransition = false;
			ShouldMoveContentOffScreenRenderAfter = false;
			m_ScreenWipe = null;
			m_WipeMaterial = null;

			Complete = true;

			Renpy.ContextControl.ForceHeldSkipOff(false);
		}

		public void Initialize(RenPyParser.VGPrompter.DataHolders.RenpyExecutionContext context)
		{
		}

		public static void DumpToConsole(string name, object obj)
		{
			// JsonUtility only serialises fields Unity can serialise, so the output may leave some
			// members out.
			string result = JsonUtility.ToJson(obj, prettyPrint: true);
			Debug.Log(name + result);
		}

		private GameObject m_ScreenWipe;
		private Material m_WipeMaterial;

		private bool _movedContentOffscreen;

		private Sprite FallbackLoadSprite(string assetName)
		{
			Sprite load = Renpy.Resources.Load<Sprite>(ImageAsset, false);
			if (load == null)
			{
				load = RenpyLauncher.LauncherMain.GuiAssetBundle.LoadAsset<Sprite>(ImageAsset);
			}

			return load;
		}


		public bool IsStashSceneTransition
		{
			get;
			set;
		}

		public bool ShouldMoveContentOffScreenRenderAfter
		{
			get;
			set;
		}

		/// <summary>
		/// Sprites whose rect width differs from their texture width get their pixels copied into a
		/// new texture of the sprite's size, for example a 256-wide sprite inside a 1024-wide
		/// atlas. Only width is compared, and the source texture must be readable.
		/// </summary>
		public static Texture2D TextureFromSprite(Sprite sprite)
		{
			if (sprite.rect.width != sprite.texture.width)
			{
				Texture2D newText = new Texture2D((int)sprite.rect.width, (int)sprite.rect.height);
				Color[] newColors = sprite.texture.GetPixels((int)sprite.textureRect.x,
															(int)sprite.textureRect.y,
															(int)sprite.textureRect.width,
															(int)sprite.textureRect.height);
				newText.SetPixels(newColors);
				newText.Apply();
				return newText;
			}

			return sprite.texture;
		}
	}

	/// <summary>
	/// Runs a list of transforms, transitions and pauses in groups: each group ends at a Pause or
	/// PauseUnload, its members run at the same time in separate coroutines with their neighbours
	/// as context, and the next group starts only when all of them have finished. Float entries are
	/// dropped when groups are formed.
	/// </summary>
	[Serializable]
	public class MultipleTransition : RenPyParser.Transforms.ITransition, ISerializable
	{
		public MultipleTransition(object[] args)
		{
			m_Args = args;
		}

		/// <summary>
		/// The finalizer clears the static skip flag whenever any instance is collected, at a time
		/// chosen by the garbage collector.
		/// </summary>
		~MultipleTransition()
		{
			if (SkipMultipleTransitions)
			{
				SkipMultipleTransitions = false;
			}
		}

		public MultipleTransition(SerializationInfo info, StreamingContext context)
		{
			m_Args = (object[])info.GetValue("arguments", typeof(object[]));
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("arguments", m_Args);
		}

		public bool Complete
		{
			get; private set;
		}

		public float FromValue { get; set; }

		public float ToValue { get; set; }

		public UnityEngine.Texture From
		{
			get; set;
		}

		public UnityEngine.Texture To
		{
			get; set;
		}

		public bool IsStashSceneTransition
		{
			get;
			set;
		}

		public bool ShouldMoveContentOffScreenRenderAfter
		{
			get;
			set;
		}

		/// <summary>
		/// The stored context is later passed to the nested transforms and transitions in
		/// ProcessInstruction.
		/// </summary>
		public void Initialize(RenPyParser.VGPrompter.DataHolders.RenpyExecutionContext context)
		{
			m_Context = context;
		}

		public void Apply(IContext context)
		{
		}

		/// <summary>
		/// Skipped completely while SkipMultipleTransitions is set. Otherwise it puts a Dissolve
		/// quad in place and sets both of its textures to From on the shared material.
		/// </summary>
		public bool Immediate(GameObject gameObject, CurrentTransform currentTransform)
		{
			if (SkipMultipleTransitions)
			{
				Complete = true;
				return false;
			}

			GameObjectHelpers.DestroyChildIfOnlyChild(gameObject);
			m_ScreenWipe = GameObject.Instantiate(Renpy.Materials.Dissolve, gameObject.transform, true);
			m_ScreenWipe.transform.localScale = RenpyMainBase.MaterialScale;
			m_ScreenWipe.transform.Translate(0f, 0f, 0.1f);
			m_WipeMaterial = m_ScreenWipe.GetComponent<MeshRenderer>().sharedMaterial;

			Renpy.OffscreenRenderer.RenderStash();
			m_WipeMaterial.SetTexture("_ToTex", From);
			m_WipeMaterial.SetTexture("_FromTex", From);

			Complete = false;
			return true;
		}

		public static bool SkipMultipleTransitions;

		/// <summary>
		/// True only while Update is working through groups.
		/// </summary>
		public static bool IsProcessing;

		public IEnumerator Update(GameObject gameObject, CurrentTransform currentTransform)
		{
			// When skipping, each PauseUnload still unloads its assets and nothing else runs.
			if (Renpy.ContextControl.IsSkipping)
			{
				foreach (object arg in m_Args)
				{
					if (arg is PauseUnload)
					{
						(arg as PauseUnload).ForceUnload();
					}
				}

				Complete = true;
				yield break;
			}

			IsProcessing = true;

			Queue<object> waitingInstructions = new Queue<object>(m_Args);
			List<object> processingInstructions = new List<object>();
			List<CoroutineID> processingCoroutines = new List<CoroutineID>();

			while (waitingInstructions.Count > 0)
			{
				// Render targets are checked at the start of each group, before any coroutine
				// draws into them.
				Renpy.OffscreenRenderer.ResizeRenderTargetsIfRequired();

				while (waitingInstructions.Count > 0)
				{
					object instr = waitingInstructions.Dequeue();
					if (instr is float)
					{
						continue;
					}

					processingInstructions.Add(instr);
					// A pause ends the group and belongs to it, so the pause runs alongside the
					// entries that came before it.
					if (instr is PauseUnload || instr is Pause)
					{
						break;
					}
				}

				int processInstructionCount = processingInstructions.Count;
				for (int i = 0; i < processInstructionCount; ++i)
				{
					object instr = processingInstructions[i];
					object prevArg = null;
					object nextArg = null;

					if (i >= 1)
					{
						prevArg = processingInstructions[i - 1];
					}

					if (i < (processInstructionCount - 1))
					{
						nextArg = processingInstructions[i + 1];
					}

					// The coroutine is allocated with the GameCleanedUp flag; ProcessInstruction
					// unregisters it when it finishes.
					CoroutineID newCoro = CoroutineManager.AllocateCoroutine(CoroutineFlags.GameCleanedUp);
					CoroutineManager.StartCoroutine(newCoro, ProcessInstruction(gameObject, currentTransform, instr, newCoro, prevArg, nextArg));
					processingCoroutines.Add(newCoro);
				}

				// Wait for all processing coroutines to finish
				while (true)
				{
					// Checked every frame; the group is done only when no coroutine is active.
					bool someCoroutinesStillRunning = false;
					foreach (CoroutineID coro in processingCoroutines)
					{
						if (CoroutineManager.IsCoroutineActive(coro))
						{
							someCoroutinesStillRunning = true;
						}
					}

					if (someCoroutinesStillRunning == false)
					{
						break;
					}

					yield return null;
				}

				processingCoroutines.Clear();
				processingInstructions.Clear();
			}

			IsStashSceneTransition = false;
			ShouldMoveContentOffScreenRenderAfter = false;
			Complete = true;
			IsProcessing = false;
		}

		/// <summary>
		/// Waits one frame first, then runs one instruction. A transition takes its From and To
		/// textures from the neighbouring entries: a black Solid next to it becomes the black
		/// texture and is marked virtual, and a neighbouring transform is rendered offscreen into
		/// TransformRender.
		/// </summary>
		private IEnumerator ProcessInstruction(GameObject gameObject, CurrentTransform currentTransform, object instructionObject, CoroutineID coroutineID, object previousInstruction = null, object nextInstruction = null)
		{
			yield return null;

			switch (instructionObject)
			{
				case ITransition transition:
					transition.IsStashSceneTransition = false;
					transition.ShouldMoveContentOffScreenRenderAfter = false;

					if (previousInstruction is Solid prevSolid)
					{
						if (prevSolid.Color == Color.black)
						{
							transition.From = Texture2D.blackTexture;
							transition.To = null;
							// Black is shown first and the real content is moved offscreen and
							// rendered as the incoming image.
							transition.ShouldMoveContentOffScreenRenderAfter = true;
							prevSolid.IsVirtual = true;
						}
					}
					else if (!TryFetchExistingTexture(previousInstruction, out UnityEngine.Texture from))
					{
						if (previousInstruction is ITransform tform)
						{
							yield return Renpy.OffscreenRenderer.RenderFromTransform(tform);
							from = Renpy.OffscreenRenderer.TransformRender;
						}

						transition.From = from;
					}

					if (nextInstruction is Solid nextSolid)
					{
						if (nextSolid.Color == Color.black)
						{
							transition.To = Texture2D.blackTexture;
							// Fading into black starts from the stashed current screen.
							transition.From = Renpy.OffscreenRenderer.Stash;
							nextSolid.IsVirtual = true;
						}
					}
					else if (!TryFetchExistingTexture(nextInstruction, out UnityEngine.Texture to))
					{
						if (nextInstruction is ITransform solidOrTransform)
						{
							yield return Renpy.OffscreenRenderer.RenderFromTransform(solidOrTransform);
							to = Renpy.OffscreenRenderer.TransformRender;
						}

						transition.To = to;
					}

					transition.Apply(m_Context);
					transition.Initialize(m_Context);

					if (transition.Immediate(gameObject, currentTransform))
					{
						yield return transition.Update(gameObject, currentTransform);
					}

					break;
				case ITransform transform:
					// A Solid followed by a dissolve is left for that dissolve to draw, so it does
					// not also draw itself.
					if (transform is Solid solid)
					{
						if (nextInstruction is Dissolve || nextInstruction is ImageDissolve)
						{
							solid.IsVirtual = true;
						}
					}

					transform.Apply(m_Context);
					if (transform.Immediate(gameObject, currentTransform))
					{
						yield return transform.Update(gameObject, currentTransform);
					}

					break;
			}

			CoroutineManager.UnregisterCoroutine(coroutineID);
		}

		/// <summary>
		/// 0 means this transition's From texture and 1 means its To; any other value, or anything
		/// that is not a float, gives null and false.
		/// </summary>
		private bool TryFetchExistingTexture(object previousOrNext, out UnityEngine.Texture texture)
		{
			switch (previousOrNext)
			{
				case float fromSpecifier:
					if (System.Math.Abs(fromSpecifier) < Mathf.Epsilon)
					{
						texture = From;
						return true;
					}

					if (System.Math.Abs(fromSpecifier - 1.0f) < Mathf.Epsilon)
					{
						texture = To;
						return true;
					}
					break;
			}

			texture = null;
			return false;
		}

		private object[] m_Args;

		private RenPyParser.VGPrompter.DataHolders.RenpyExecutionContext m_Context;

		private GameObject m_ScreenWipe;
		private Material m_WipeMaterial;
	}

	#endregion
}
