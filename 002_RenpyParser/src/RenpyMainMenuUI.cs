/*
 * On show, marks the screen manager as in the main menu; when refreshMainMenu is set, it rebuilds
 * the menu art on the main_menu layer, and setting that flag true clears the layer. If
 * persistent.ghost_menu is 1, a ghost variant replaces navigation, and after four seconds any
 * submit, click or cancel swaps to a single image and then sets ShouldReturnToLauncher. Each show
 * also clears history, runs main-menu unlock triggers, attaches a looping translation to a
 * "menu_bg" sprite once, and may start the menu theme.
 */
using System;
using System.Collections;
using System.Linq;
using RenpyParser;
using UnityEngine;
using UnityEngine.UI;

public class RenpyMainMenuUI : RenpyScreenBehaviour
{
	public static bool refreshMainMenu
	{
		get
		{
			return RenpyMainMenuUI.mainMenuRefresh;
		}
		set
		{
			RenpyMainMenuUI.mainMenuRefresh = value;
			// Only a true value clears the layer, so the next OnShow redraws the art from nothing.
			if (value)
			{
				Renpy.Images.DestroyLayerContents(RenpyMainMenuUI.s_MainMenuLayerName);
			}
		}
	}

	private IEnumerator WaitToReturn()
	{
		yield return new WaitForSeconds(4f);
		// Input during the four-second wait is ignored, and ghostInputPressed is reset so the
		// first press afterwards counts.
		this.canReturnFromGhost = true;
		this.ghostInputPressed = false;
		yield break;
	}

	private IEnumerator FlashGhostMonika()
	{
		this.m_ScreenManager.Hide("menu_art_y_ghost");
		this.m_ScreenManager.Hide("menu_art_n_ghost");
		this.m_ScreenManager.Hide("menu_art_s_ghost");
		this.m_ScreenManager.Hide("menu_art_m_ghost");
		this.m_ScreenManager.Show("solo_menu_art_m_ghost", "master", null, false);
		// The short wait lets at least one frame pass with the single image shown before the
		// return flag is set.
		yield return new WaitForSeconds(0.01f);
		RenpyMainBase.ShouldReturnToLauncher = true;
		yield break;
	}

	public override void OnShow()
	{
		this.m_ScreenManager.InMainMenu = true;
		Renpy.Images.ShowLayer(RenpyMainMenuUI.s_MainMenuLayerName);
		if (RenpyMainMenuUI.refreshMainMenu)
		{
			if (Renpy.CurrentContext.GetVariableFloat("persistent.ghost_menu") == 1f)
			{
				Renpy.UnlockSystem.Trigger("special_ghost", (UnlockSystem.IUnlockDataProvider)null);
				this.m_ScreenManager.Show("white", "master", null, false);
				this.m_ScreenManager.Show("menu_art_y_ghost", "master", null, false);
				this.m_ScreenManager.Show("menu_art_n_ghost", "master", null, false);
				this.m_ScreenManager.Show("menu_art_s_ghost", "master", null, false);
				this.m_ScreenManager.Show("menu_art_m_ghost", "master", null, false);
				base.StartCoroutine(this.WaitToReturn());
			}
			else
			{
				RenpyNavigationUI screen = this.m_ScreenManager.GetScreen<RenpyNavigationUI>(RenpyScreenID.NavigationScreen);
				this.m_ScreenManager.RequestShowScreen(screen);
				this.m_ScreenManager.Show("menu_art_y", "main_menu", null, false);
				this.m_ScreenManager.Show("menu_art_n", "main_menu", null, false);
				this.m_ScreenManager.Show("menu_particles", "main_menu", "menu_particles1", false);
				this.m_ScreenManager.Show("menu_particles", "main_menu", "menu_particles2", false);
				this.m_ScreenManager.Show("menu_particles", "main_menu", "menu_particles3", false);
				this.m_ScreenManager.Show("menu_logo", "main_menu", null, false);
				// Playthrough 1 or 2 shows glitched art, and playthrough 4 leaves out menu_art_m.
				if (Renpy.CurrentContext.GetVariableFloat("persistent.playthrough") == 1f || Renpy.CurrentContext.GetVariableFloat("persistent.playthrough") == 2f)
				{
					this.m_ScreenManager.Show("menu_art_s_glitch", "main_menu", null, false);
				}
				else
				{
					this.m_ScreenManager.Show("menu_art_s", "main_menu", null, false);
				}
				this.m_ScreenManager.Show("menu_particles", "main_menu", null, false);
				if (Renpy.CurrentContext.GetVariableFloat("persistent.playthrough") != 4f)
				{
					this.m_ScreenManager.Show("menu_art_m", "main_menu", null, false);
				}
				this.m_ScreenManager.Show("menu_fade", "main_menu", null, false);
				// The normal path keeps ghost input disabled and activates WhiteFadeImage over the
				// new art.
				this.canReturnFromGhost = false;
				this.WhiteFadeImage.gameObject.SetActive(true);
			}
		}
		else
		{
			// Without a refresh, the existing layer contents are kept and only navigation is
			// re-shown, except in ghost mode.
			if (Renpy.CurrentContext.GetVariableFloat("persistent.ghost_menu") != 1f)
			{
				RenpyNavigationUI screen2 = this.m_ScreenManager.GetScreen<RenpyNavigationUI>(RenpyScreenID.NavigationScreen);
				this.m_ScreenManager.RequestShowScreen(screen2);
			}
			this.canReturnFromGhost = false;
		}
		// Cleared so that later shows reuse the existing art until refreshMainMenu is set true
		// again.
		RenpyMainMenuUI.refreshMainMenu = false;
		Renpy.Images.ShowLayer(RenpyMainMenuUI.s_MainMenuLayerName);
		Renpy.HistoryManager.ClearHistoryList();
		this.m_RenpyContextDataProvider.SetExectionContext(Renpy.CurrentContext);
		Renpy.UnlockSystem.TriggerByContext(UnlockInfo.UnlockContext.MainMenu, this.m_RenpyContextDataProvider);
		if (Enumerable.FirstOrDefault<SpriteRenderer>(UnityEngine.Object.FindObjectsOfType<SpriteRenderer>(), (SpriteRenderer renderer) => renderer.name == "menu_bg") != null)
		{
			GameObject gameObject = Enumerable.FirstOrDefault<SpriteRenderer>(UnityEngine.Object.FindObjectsOfType<SpriteRenderer>(), (SpriteRenderer renderer) => renderer.name == "menu_bg").gameObject;
			// Checking for an existing LoopingTranslation keeps repeated shows from stacking more
			// components on the same sprite.
			if (gameObject.GetComponent<LoopingTranslation>() == null)
			{
				LoopingTranslation loopingTranslation = gameObject.AddComponent<LoopingTranslation>();
				loopingTranslation.ToPosition = new Vector3(-150f, 150f);
				loopingTranslation.TranslationTime = 3f;
			}
		}
		// The flag is cleared before playing, so the theme starts only once per time the flag is
		// set.
		if (RenpyMainMenuUI.playMainMenuTheme)
		{
			RenpyMainMenuUI.playMainMenuTheme = false;
			this.m_ScreenManager.RenpyMainBase.musicSource.OnPlay(RenpyAudioData.CreateAudioData("<to 129.79545455 loop 20.70454545>bgm/1.ogg"), null, 0.5f, 0.5f, -1);
		}
	}

	private void Update()
	{
		if (this.canReturnFromGhost && !this.ghostInputPressed && (Renpy.Input.SubmitInputDetected || Input.GetMouseButtonUp(0) || Renpy.Input.CancelInputDetected))
		{
			this.ghostInputPressed = true;
			base.StartCoroutine(this.FlashGhostMonika());
		}
	}

	public override void OnHide()
	{
		RenpyNavigationUI screen = this.m_ScreenManager.GetScreen<RenpyNavigationUI>(RenpyScreenID.NavigationScreen);
		if (screen != null)
		{
			this.m_ScreenManager.RequestHideScreen(screen);
		}
	}

	public override void OnInitializeStyle()
	{
	}

	public static string[] s_MainMenuLayerName = new string[] { "main_menu" };

	public UnityEngine.UI.Image WhiteFadeImage;

	private RenpyContextDataProvider m_RenpyContextDataProvider = new RenpyContextDataProvider();

	private static bool mainMenuRefresh = true;

	public static bool playMainMenuTheme = false;

	private bool canReturnFromGhost;

	private bool ghostInputPressed;
}
