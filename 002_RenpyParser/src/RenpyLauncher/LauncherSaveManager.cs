/*
 * Saves and loads three things as separate binary files under the persistent data path: the
 * launcher desktop state, the launcher lifecycle state and the Ren'Py preferences. Each public
 * save, load or delete first waits on the shared Processing flag, does its work, then clears the
 * flag, so a second call waits until the first has finished. All reads and writes go through
 * Perform. Perform opens the stream, builds a binary formatter and hands both to a callback on
 * LauncherMain or Renpy.Preferences, which does the actual serialization. Load methods return
 * false without opening anything when the file does not exist.
 */
using UnityPS.Platform;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using UnityEngine;
using UnityPS;

namespace RenpyLauncher
{
    /// <summary>
    /// Coordinates saving/loading of the Launcher's desktop state
    /// </summary>
	public class LauncherSaveManager
	{
		/// <summary>
		/// Receives the stream and formatter for launcher and lifecycle saves; this class never
		/// reads or writes the payload itself.
		/// </summary>
		private LauncherMain m_LauncherMain = null;

		/// <summary>
		/// Taken from Renpy.FileSystem's underlying system in the constructor, and used for
		/// existence checks, opening streams, write blocks and deletes.
		/// </summary>
		private IFileSystem m_FileSystem = null;

		private static readonly string HAS_INTERACTED_FILE = "save_interaction.sav";

		/// <summary>
		/// Static, so the path can be built without an instance; it takes the persistent data path
		/// from PlatformManager.FileSystem, not from m_FileSystem.
		/// </summary>
		public static string GetInteractedFilePath()
		{
			return Path.Combine(PlatformManager.FileSystem.PersistentDataPath, HAS_INTERACTED_FILE);
		}

		public bool Processing { get; private set; }

		public LauncherSaveManager(LauncherMain launcherMain)
		{
			m_LauncherMain = launcherMain;
			m_FileSystem = Renpy.FileSystem.GetUnderlyingSystem();
		}

		/// <summary>
		/// Returns the existence task directly and does not take the Processing flag.
		/// </summary>
		public Task<bool> HasIteractedFile()
		{
			return m_FileSystem.Exists(GetInteractedFilePath());
		}

		/// <summary>
		/// Yields repeatedly until no other operation holds the flag, then claims it; every public
		/// operation pairs this with EndProcessing once its awaited work is done.
		/// </summary>
		private async Task BeginProcessing()
		{
			while (Processing)
			{
				await Task.Yield();
			}

			Processing = true;
		}

		private void EndProcessing()
		{
			Processing = false;
		}

		/// <summary>
		/// Used for checking if we need to load our data
		/// </summary>
		public async Task<bool> HasLifecycleSaveFile()
		{
			return await m_FileSystem.Exists(LauncherLifecycleFile());
		}

		public async Task<bool> SaveLauncherLifecycle()
		{
			await BeginProcessing();

			// FileMode.Create overwrites any existing lifecycle file, and the result is true only
			// if the callback finished without throwing.
			var result = await Perform((stream, formatter) =>
			{
				m_LauncherMain.SaveLauncherLifecycle(stream, formatter);
			},
			LauncherLifecycleFile(),
			FileAccess.Write,
			FileMode.Create);

			EndProcessing();

			return result;
		}

		public async Task<bool> LoadLauncherLifecycle()
		{
			await BeginProcessing();

			var result = await LoadLauncherLifecycle(LauncherLifecycleFile());

			EndProcessing();

			return result;
		}

		private async Task<bool> LoadLauncherLifecycle(string filename)
		{
			var result = false;

			// A missing file is not treated as an error: the method returns false and
			// LauncherMain's loader is never called.
			if (await m_FileSystem.Exists(filename))
			{
				result = await Perform((stream, formatter) =>
				{
					m_LauncherMain.LoadLauncherLifecycle(stream, formatter);
				},
				filename,
				FileAccess.Read,
				FileMode.Open);
			}

			return result;
		}

		public async Task<bool> SaveLauncher()
		{
			await BeginProcessing();

			var result = await SaveLauncher(LauncherFile());

			EndProcessing();

			return result;
		}

		private async Task<bool> SaveLauncher(string filename)
		{
			var result = await Perform((stream, formatter) =>
			{
				m_LauncherMain.SaveLauncher(stream, formatter);
			},
			filename,
			FileAccess.Write,
			FileMode.Create);

			return result;
		}

		public async Task<bool> LoadLauncher()
		{
			await BeginProcessing();

			var result = await LoadLauncher(LauncherFile());

			EndProcessing();

			return result;
		}

		private async Task<bool> LoadLauncher(string filename)
		{
			var result = false;

			if (await m_FileSystem.Exists(filename))
			{
				result = await Perform((stream, formatter) =>
				{
					m_LauncherMain.LoadLauncher(stream, formatter);
				},
				filename,
				FileAccess.Read,
				FileMode.Open);
			}

			return result;
		}

		/// <summary>
		/// Write access is wrapped in StartWriteBlock and EndWriteBlock. EndWriteBlock sits after
		/// the catch, so it still runs when opening or the callback throws. An exception inside the
		/// try is logged as a warning and becomes a false result instead of propagating.
		/// </summary>
		private async Task<bool> Perform(Action<Stream, IFormatter> action, string path, FileAccess access, FileMode mode)
		{
			if (access != FileAccess.Read)
			{
				await m_FileSystem.StartWriteBlock();
			}

			var result = false;

			try
			{
				using (Stream stream = await m_FileSystem.Open(path, access, mode))
				{
					IFormatter formatter = m_FileSystem.BuildBinaryFormatter();

					action(stream, formatter);
				}

				// Reached only after the using block has disposed the stream, so an exception
				// while closing also yields false.
				result = true;
			}
			catch (Exception e)
			{
				Debug.LogWarning(string.Format("Failed to perform action on {0} - {1}", path, e));
			}

			if (access != FileAccess.Read)
			{
				await m_FileSystem.EndWriteBlock();
			}

			return result;
		}

		/// <summary>
		/// Synchronous; returns true when Delete returns without throwing, otherwise logs the
		/// exception as an error and returns false.
		/// </summary>
		private bool PerformDelete(string path)
		{
			try
			{
				m_FileSystem.Delete(path);

				return true;
			}
			catch (Exception e)
			{
				Debug.LogError(e.ToString());
			}

			return false;
		}

		private string LauncherFile()
		{
			string saveFileName = "save_launcher.sav";
			return Path.Combine(m_FileSystem.PersistentDataPath, saveFileName);
		}

		private string LauncherLifecycleFile()
		{
			string saveFileName = "save_lifecycle_launcher.sav";
			return Path.Combine(m_FileSystem.PersistentDataPath, saveFileName);
		}

		private string PreferencesFile()
		{
			string saveFileName = "save_preferences.sav";
			// This path is built from Renpy.FileSystem, while the existence check and the open
			// still go through m_FileSystem.
			return Path.Combine(Renpy.FileSystem.PersistentDataPath, saveFileName);
		}

		public async Task<bool> SavePreferences()
		{
			await BeginProcessing();

			var result = await SavePreferences(PreferencesFile());

			EndProcessing();

			return result;
		}

		private async Task<bool> SavePreferences(string filename)
		{
			var result = await Perform((stream, formatter) =>
			{
				Renpy.Preferences.Save(stream, formatter);
			},
			filename,
			FileAccess.Write,
			FileMode.Create);

			return result;
		}

		public async Task<bool> LoadPreferences()
		{
			await BeginProcessing();

			var result = await LoadPreferences(PreferencesFile());

			EndProcessing();

			return result;
		}

		private async Task<bool> LoadPreferences(string filename)
		{
			var result = false;

			if (await m_FileSystem.Exists(filename))
			{
				result = await Perform((stream, formatter) =>
				{
					Renpy.Preferences.Load(stream, formatter);
				},
				filename,
				FileAccess.Read,
				FileMode.Open);
			}

			return result;
		}

		public async Task<bool> DeleteLauncherLifecycle()
		{
			await BeginProcessing();

			// The delete itself is synchronous, but it is still wrapped in the Processing flag, so
			// it waits for any save or load already in progress.
			var result = PerformDelete(LauncherLifecycleFile());

			EndProcessing();

			return result;
		}
	}
}
