/*
 * Persists game state to numbered slot files, and to a shared persistent file and a seen-text
 * file, through the IFileSystem exposed by Renpy.FileSystem. Save, load and screenshot-load calls
 * first wait on the Processing flag. Slot, persistent and seen-text access then goes through
 * Perform, which opens the stream, builds a formatter and hands both to RenpyMainBase or the say
 * window. Perform logs any exception and returns false. Persistent data and screenshots use the
 * file system returned by GetUnderlyingSystem rather than the wrapper.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using UnityEngine;
using UnityPS;

namespace RenpyParser
{
	public class SaveManager : ISaveManager
	{
		/// <summary>
		/// The magic number used as the slot id for the 'instant-save' used by lifecycle saving.
		/// </summary>
		public const int	LifecycleSaveSlot = -1;
		public const int	AutosaveSaveSlot = 0;
		public const int	RightAutoSaveSlot = 1;
		public const int	UnderAutoSaveSlot = 3;

		private const int	k_MaxRows = 2;
		private const int	k_MaxCols = 3;
		private const int	k_MaxPages = 9;
		/// <summary>
		/// Equals k_MaxPages × k_MaxRows × k_MaxCols = 9 × 2 × 3 = 54 slots. DeleteAll walks slots
		/// 0 to 53, so the lifecycle slot -1 lies outside that range.
		/// </summary>
		public const int	k_MaxSaveSlot = 54;

		private RenpyMainBase	m_RenpyMain;

		/// <summary>
		/// Set by BeginProcessing and cleared by EndProcessing; later callers poll it to queue
		/// behind the operation in progress.
		/// </summary>
		public bool				Processing { get; private set; }


		public SaveManager(
			RenpyMainBase	main)
		{
			m_RenpyMain = main;
		}

		public void Initialise()
		{
		}

		//-------------------------------------------------------------------------
		// SAVING
		//-------------------------------------------------------------------------
		public async Task<bool> HasLifecycleSaveFile()
		{
			return await Renpy.FileSystem.Exists(SlotFile(LifecycleSaveSlot));
		}

		public async Task<bool> Exists(int slot)
		{
			return await Renpy.FileSystem.Exists(SlotFile(slot));
		}

		public DateTime GetSlotTime(int slot)
		{
			return Renpy.FileSystem.GetLastWriteTime(SlotFile(slot));
		}

		public int MaxSaveSlot { get { return k_MaxSaveSlot; } }

		/// <summary>
		/// Polls, yielding once per pass, until no other operation holds the flag, then claims it.
		/// Each caller must pair it with EndProcessing, or every later caller keeps waiting.
		/// </summary>
		private async Task BeginProcessing()
		{
			while (Processing)
				await Task.Yield();

			Processing = true;
		}

		private void EndProcessing()
		{
			Processing = false;
		}

		public async Task<bool> SaveLifecycleSaveFile()
		{
			return await Save(LifecycleSaveSlot, false);
		}

		public async Task<bool> SaveLauncherLifecycleSaveFile()
		{
			return await Renpy.LauncherMain.SaveLauncherLifecycle();
		}

		/// <summary>
		/// Writes the game state, then a 384×216 PNG thumbnail, but only when the state write
		/// worked and saveScreenshot is set. OnSaveComplete and EndWriteBlock run whether or not
		/// either write succeeded. The result is false if either step failed.
		/// </summary>
		public async Task<bool> Save(int slot, bool saveScreenshot = true)
		{
			await BeginProcessing();
			IFileSystem		fileSystem = Renpy.FileSystem;
			await			fileSystem.StartWriteBlock();

			string			path = SlotFile(slot);
			fileSystem.MakeDirectories(Path.GetDirectoryName(path));		// Needed for the PS4//PS5 file system, which may not be able to create files in non-existent directories

			bool			saveResult;
			
			// Perform opens its own write block for non-read access, so this block nests inside
			// the one opened above.
			saveResult = await SaveData(fileSystem, path);
			if( saveResult && saveScreenshot )
				saveResult = await SaveScreenShot(fileSystem.GetUnderlyingSystem(), SlotScreenShotFile(slot));				// the screenshot is saved to a different partition, so uses the main file system

			await m_RenpyMain.OnSaveComplete();

			await fileSystem.EndWriteBlock();

			EndProcessing();

			return saveResult;
		}

		private async Task<bool> SaveData(IFileSystem fileSystem, string filename)
		{
			return await Perform(fileSystem, async (stream,formatter) => 
				{
					await m_RenpyMain.Save(stream,formatter);
				},
				filename,
				FileAccess.Write,
				FileMode.OpenOrCreate);
		}

		/// <summary>
		/// Renders the screenshot, scales it in place to 384×216, encodes it as PNG and writes the
		/// bytes. The Task.Yield calls split this work across separate continuations. Any exception
		/// is logged and gives false.
		/// </summary>
		private async Task<bool> SaveScreenShot(IFileSystem fileSystem, string filename)
		{
			try
			{
				using (Stream stream = await fileSystem.Open(filename, FileAccess.Write, FileMode.OpenOrCreate))
				{
					await Task.Yield();
					Texture2D screenshot = m_RenpyMain.RenderSaveScreenShot();

					TextureScale.Bilinear(screenshot, 384, 216);
					await Task.Yield();

					byte[] pngbytes = screenshot.EncodeToPNG();
					await Task.Yield();

					stream.Write(pngbytes, 0, pngbytes.Length);
				}
				await Task.Yield();

				return true;
			}
			catch (Exception ex)
			{
				Debug.LogError(ex.ToString());
			}

			return false;
		}

		/// <summary>
		/// Opens no write block. performAfterLoad is passed straight through to RenpyMainBase.Load.
		/// </summary>
		public async Task<bool> Load(int slot, bool performAfterLoad = true)
		{
			await BeginProcessing();
			IFileSystem		filesystem = Renpy.FileSystem;
			bool			loadResult;

			loadResult = await LoadData(filesystem, SlotFile(slot), performAfterLoad);

			EndProcessing();
			return loadResult;
		}

		private async Task<bool> LoadData(IFileSystem fileSystem, string filename, bool performAfterLoad)
		{
			return await Perform(fileSystem, async (stream,formatter) => 
				{
					// Coroutines flagged OnComponentDestroyOnLoad are stopped before Load replaces
					// the state.
					CoroutineManager.StopCoroutinesWithAnyFlag(CoroutineFlags.OnComponentDestroyOnLoad);    
					m_RenpyMain.Load(stream,formatter,performAfterLoad);
				},
				filename,
				FileAccess.Read,
				FileMode.Open);
		}

		public async Task<bool> SavePersistent()
		{
			await BeginProcessing();
			bool result = await SavePersistent(Renpy.FileSystem.GetUnderlyingSystem(),PersistentFile());
			EndProcessing();

			return result;
		}

		/// <summary>
		/// The seen text is written only if the main persistent file succeeded. OnSaveComplete and
		/// EndWriteBlock run either way.
		/// </summary>
		private async Task<bool> SavePersistent(IFileSystem fileSystem, string filename)
		{
			await fileSystem.StartWriteBlock();
			fileSystem.MakeDirectories(Path.GetDirectoryName(filename));

			bool success = false;

			success = await Perform(fileSystem, async (stream,formatter) => 
				{
					m_RenpyMain.SavePersistent(stream,formatter);
				},
				filename,
				FileAccess.Write,
				FileMode.OpenOrCreate);

			// Save the seen text as its own separate file.
			if(success)
			{
				success = await Perform(fileSystem, async (stream,formatter) => 
					{
						RenpyScreenManager.Instance.GetScreen<RenpyWindowManager>(RenpyScreenID.SayWindow).SavePersistent(stream,formatter);
					},
					SeenTextFile(),
					FileAccess.Write,
					FileMode.OpenOrCreate);
			}

			await m_RenpyMain.OnSaveComplete();
			await fileSystem.EndWriteBlock();

			return success;
		}

		public async Task<bool> LoadPersistent()
		{
			await BeginProcessing();
			bool result = await LoadPersistent(Renpy.FileSystem.GetUnderlyingSystem(),PersistentFile());
			EndProcessing();

			return result;
		}

		/// <summary>
		/// A missing persistent file returns false without touching the seen-text file. The seen
		/// text is read only after the persistent data has loaded.
		/// </summary>
		private async Task<bool> LoadPersistent(IFileSystem fileSystem, string filename)
		{
			if (await fileSystem.Exists(filename))
			{
				bool success = await Perform(fileSystem, async (stream,formatter) => 
					{
						m_RenpyMain.LoadPersistent(stream,formatter);
					},
					filename,
					FileAccess.Read,
					FileMode.Open);

				// Load the seen text as its own separate file.
				if( success)
				{
					success = await Perform(fileSystem, async (stream,formatter) => 
						{
							RenpyScreenManager.Instance.GetScreen<RenpyWindowManager>(RenpyScreenID.SayWindow).LoadPersistent(stream,formatter);
						},
						SeenTextFile(),
						FileAccess.Read,
						FileMode.Open);
				}
				return success;
			}
			return false;
		}

		//Reads just the seen text file, used by SeenTextHandler in CheckScriptSanityPass to load seen text from previous playthrough
		//without overwriting the current playthrough data.
		public async Task<bool> LoadPersistentSeenText()
		{
			await BeginProcessing();

			bool result = await LoadPersistentSeenText(Renpy.FileSystem.GetUnderlyingSystem(), SeenTextFile());
			EndProcessing();

			return result;
		}

		/// <summary>
		/// The &amp;&amp; short-circuits, so nothing is opened when the file is absent, and the
		/// other persistent data is never read here.
		/// </summary>
		private async Task<bool> LoadPersistentSeenText(IFileSystem fileSystem, string filename)
		{
			return (await fileSystem.Exists(filename)) &&
				(await Perform(fileSystem, async (stream,formatter) => 
					{
						RenpyScreenManager.Instance.GetScreen<RenpyWindowManager>(RenpyScreenID.SayWindow).LoadPersistent(stream,formatter);
					},
					filename,
					FileAccess.Read,
					FileMode.Open));
		}

		public async Task<bool> Delete(int slot)
		{
			return PerformDelete(Renpy.FileSystem, SlotFile(slot));
		}

		/// <summary>
		/// Skips empty slots and stops at the first failed delete, returning false and leaving
		/// later slots in place. Only slot files are removed; screenshot files stay.
		/// </summary>
		public async Task<bool> DeleteAll()
		{
			for (int i = 0; i < MaxSaveSlot; ++i)
			{
				if (await Exists(i))
				{
					if (!await Delete(i))
					{
						return false;
					}
				}
			}

			return true;
		}

		public bool DeletePersistent()
		{
			return PerformDelete(Renpy.FileSystem.GetUnderlyingSystem(), PersistentFile());
		}

		/// <summary>
		/// Returns null when no screenshot file exists. The 1×1 texture is a placeholder that
		/// LoadImage resizes to the PNG's own dimensions.
		/// </summary>
		public async Task<Texture2D> LoadScreenShot(int slot)
		{
			await BeginProcessing();

			IFileSystem	filesystem = Renpy.FileSystem.GetUnderlyingSystem();	// the screenshot is stored on the main file system partition
			string		path = SlotScreenShotFile(slot);

			Texture2D result = null;

			if (await filesystem.Exists(path))
			{
				using (Stream stream = await filesystem.Open(path, FileAccess.Read, FileMode.Open))
				{
					byte[] pngBytes = new byte[stream.Length];
					stream.Read(pngBytes, 0, (int)stream.Length);

					result = new Texture2D(1, 1, TextureFormat.RGBA32, false);
					result.LoadImage(pngBytes);
				}
			}

			EndProcessing();
			return result;
		}

		/// <summary>
		/// Shared wrapper for slot, persistent and seen-text access. Non-read access is bracketed
		/// by StartWriteBlock and EndWriteBlock, and a null stream is turned into an exception. Any
		/// exception from opening or from the action is logged and becomes false. The formatter
		/// comes from the same file system's BuildBinaryFormatter.
		/// </summary>
		async Task<bool> Perform(IFileSystem fileSystem, Func<Stream, IFormatter, Task> action, string path, FileAccess access, FileMode mode)
		{
			if( access != FileAccess.Read )
				await fileSystem.StartWriteBlock();

			bool	result = false;
			try
			{
				using (Stream stream = await fileSystem.Open(path, access, mode))
				{
					if(stream == null)
						throw new NullReferenceException();

					IFormatter formatter = fileSystem.BuildBinaryFormatter();

					await action(stream, formatter);
				}

				result = true;
			}
			catch(Exception ex)
			{
				Debug.LogError(ex.ToString());
			}

			if( access != FileAccess.Read )
				await fileSystem.EndWriteBlock();

			return result;
		}

		/// <summary>
		/// Returns true unless Delete throws, in which case the exception is logged.
		/// </summary>
		private bool PerformDelete(IFileSystem fileSystem, string path)
		{
			try
			{
				fileSystem.Delete(path);
				return true;
			}
			catch (Exception ex)
			{
				Debug.LogError(ex.ToString());
			}

			return false;
		}

		/// <summary>
		/// Slot 5 gives PersistentDataPath/save_5.sav, while slot -1 becomes save_lifecycle.sav.
		/// Backslashes from Path.Combine are turned into forward slashes.
		/// </summary>
		private string SlotFile(int slot)
		{
		    string file = $"save_{slot}.sav";
			if (slot == LifecycleSaveSlot)
			{
				file = "save_lifecycle.sav";
			}

			return Path.Combine(Renpy.FileSystem.PersistentDataPath, file).Replace('\\', '/');
		}

		/// <summary>
		/// Unlike SlotFile, this does not rename the lifecycle slot: slot -1 gives
		/// save_screenshot_-1.png.
		/// </summary>
		private string SlotScreenShotFile(int slot)
		{
			string	file = $"save_screenshot_{slot}.png";

			return Path.Combine(Renpy.FileSystem.PersistentDataPath, file).Replace('\\', '/');
		}

		private string PersistentFile()
		{
			string file = "save_persistent.sav";

			return Path.Combine(Renpy.FileSystem.PersistentDataPath, file).Replace('\\', '/');
		}

		/// <summary>
		/// Shared by SavePersistent, LoadPersistent and LoadPersistentSeenText, so all three read
		/// and write the same file.
		/// </summary>
		private string SeenTextFile()
		{
			string file = "save_text.sav";
			return Path.Combine(Renpy.FileSystem.PersistentDataPath, file).Replace('\\', '/');
		}
	}
}
