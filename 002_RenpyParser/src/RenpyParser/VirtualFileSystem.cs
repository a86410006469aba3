/*
 * Mirrors the files under the platform's persistent data path as entries in a FileBrowserEntries
 * asset, while the real I/O goes to PlatformManager.FileSystem. Initialize must run first: it
 * creates the prefab once, keeps the component as the static instance and seeds it with a copy of
 * the default entries, and the static Entries property reads through that instance. Paths are
 * turned into entry keys by stripping the persistent data path and any leading separators. Open
 * and Touch create or reveal entries, Delete removes them, and Exists reconciles entries against
 * the real file system.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using UnityEngine;

namespace RenpyParser
{
    using UnityPS;
    using UnityPS.Platform;

    /// <summary>
    /// VirtualFileSystem keeps a browsable record of the files under the persistent data path
    /// and forwards the actual file operations to the platform file system.
    /// </summary>
    public class VirtualFileSystem : MonoBehaviour, IFileSystem
    {
        /// <summary>
        /// Stays null until Initialize runs, and both Instance and Entries read through it.
        /// </summary>
        private static VirtualFileSystem s_ActiveInstance;

        /// <summary>
        /// SerializeField lets Unity serialize this private field so the entries persist with the
        /// component.
        /// </summary>
        [SerializeField]
        FileBrowserEntries m_Entries;

        public static VirtualFileSystem Instance => s_ActiveInstance;

        public string PersistentDataPath => GetUnderlyingSystem().PersistentDataPath;

        public int ActiveBlockCount => PlatformManager.FileSystem.ActiveBlockCount;

        /// <summary>
        /// Only the first call has any effect; later calls with another prefab or other entries are
        /// ignored.
        /// </summary>
        public static void Initialize(GameObject prefabObject, FileBrowserEntries defaultEntries)
        {
            if (s_ActiveInstance == null)
            {
                // GetComponentInChildren searches the new root object and its descendants, so the
                // component may sit on a child of the prefab.
                s_ActiveInstance = Instantiate<GameObject>(prefabObject)
                    .GetComponentInChildren<VirtualFileSystem>();
                s_ActiveInstance.SetDefaultEntries(defaultEntries);
            }
        }

        /// <summary>
        /// Dereferences s_ActiveInstance, so it needs Initialize to have run first.
        /// </summary>
        public static FileBrowserEntries Entries
        {
            get { return s_ActiveInstance.m_Entries; }
            set { s_ActiveInstance.m_Entries = value; }
        }

        public void SetDefaultEntries(FileBrowserEntries defaultEntries)
        {
            // Instantiate clones the asset, so edits made at runtime leave the default asset that
            // was passed in unchanged.
            m_Entries = Instantiate<FileBrowserEntries>(defaultEntries);

            for (int i = 0; i < m_Entries.Entries.Count; i++)
            {
                FileBrowserEntries.FileBrowserEntry entry = m_Entries.Entries[i];
                // A ModifiedUTC of zero marks an entry with no recorded time; it gets the current
                // local time and the matching UTC file time.
                if (entry.ModifiedUTC == 0L)
                {
                    entry.Modified = DateTime.Now;
                    entry.ModifiedUTC = entry.Modified.ToFileTimeUtc();
                }
            }
        }

        /// <summary>
        /// Rewrites path in place to its relative form, e.g. persistent path "/data/game" and
        /// "/data/game/saves/1.save" give "saves/1.save"; returns false and leaves path untouched
        /// when the persistent path is empty or path does not start with it.
        /// </summary>
        bool GetVirtualPath(ref string path)
        {
            string persistentDataPath = PersistentDataPath;

            if (string.IsNullOrEmpty(persistentDataPath))
            {
                return false;
            }

            if (path.StartsWith(persistentDataPath))
            {
                path = path.Substring(persistentDataPath.Length).TrimStart(new[] { '/', '\\' });
                return true;
            }

            return false;
        }

        public async Task<Stream> Open(string realpath, FileAccess access, FileMode mode)
        {
            string virtualpath = realpath;
            bool isVirtual = GetVirtualPath(ref virtualpath);

            if (!isVirtual)
            {
                throw new ArgumentException(
                    $"VirtualFileSystem: not expecting to open files outside " +
                    $"persistantDataPath ({realpath})"
                );
            }

            bool isKnownPath =
                Entries.TryGetEntryAt(virtualpath, out FileBrowserEntries.FileBrowserEntry entry);

            // Modes that may create a file register an entry when none exists and make it visible,
            // so a file hidden before shows up again once it is recreated.
            switch (mode)
            {
                case FileMode.CreateNew:
                case FileMode.Create:
                case FileMode.OpenOrCreate:
                    if (!isKnownPath)
                    {
                        entry = Entries.CreateEntryAt(
                            virtualpath, FileBrowserEntries.FileBrowserEntry.EntryFlags.Nothing
                        );
                    }
                    entry.Visible = true;
                    break;
            }

            // Write or ReadWrite access counts as a change; only Modified is updated here, not
            // ModifiedUTC.
            if (access != FileAccess.Read)
            {
                entry.Modified = DateTime.Now;
            }

            if (isVirtual)
            {
                return await PlatformManager.FileSystem.Open(realpath, access, mode);
            }

            return null;
        }

        public void Touch(string realpath)
        {
            string virtualpath = realpath;
            bool isVirtual = GetVirtualPath(ref virtualpath);

            if (isVirtual)
            {
                throw new ArgumentException(
                    $"VirtualFileSystem: not expecting to Touch real files ({realpath})"
                );
            }

            // Uses the unchanged path as the entry key and registers it, or makes an existing
            // entry visible again.
            if (!Entries.Contains(virtualpath))
            {
                Entries.CreateEntryAt(
                    virtualpath, FileBrowserEntries.FileBrowserEntry.EntryFlags.Nothing
                );
            }
            else
            {
                Entries.GetEntryAt(virtualpath).Visible = true;
            }
        }

        public IFormatter BuildBinaryFormatter()
        {
            return PlatformManager.FileSystem.BuildBinaryFormatter();
        }

        public void Delete(string realpath)
        {
            string virtualpath = realpath;
            // The real file is deleted only when it lies under the persistent data path; the entry
            // is then removed by its relative key.
            if (GetVirtualPath(ref virtualpath))
            {
                PlatformManager.FileSystem.Delete(realpath);
            }

            if (Entries.Contains(virtualpath))
            {
                Entries.DeleteEntryAt(virtualpath);
            }
            else
            {
                // An unknown entry only produces a warning, not an exception.
                Debug.LogWarning(
                    $"VirtualFileSystem: not expecting to delete files we don't know about ({realpath})"
                );
            }
        }

        public async Task<bool> Exists(string realpath)
        {
            string path = realpath;
            bool isVirtual = GetVirtualPath(ref path);
            // When the real file is gone, a leftover entry is deleted permanently and false is
            // returned, so the record cannot claim a file that no longer exists.
            if (isVirtual)
            {
                bool reallyExists = await PlatformManager.FileSystem.Exists(realpath);
                if (!reallyExists)
                {
                    if (Entries.Contains(path))
                    {
                        UnityEngine.Debug.Log("Mismatch between real and virtual file. Deleting virtual file entry: " + path);
                        Entries.PermanentlyDeleteEntryAt(path);
                    }

                    return false;
                }
            }

            // Otherwise the answer needs both an entry and its Visible flag, so a real file whose
            // entry is hidden reports false.
            return
                Entries.Contains(path) &&
                Entries.GetEntryAt(path).Visible;
        }

        /// <summary>
        /// We keep track of the last file change for every file we have here that way,
        /// in case we want to display some information to the user (save menus, diagnostics), it is
        /// possible.
        /// </summary>
        public DateTime GetLastWriteTime(string path)
        {
            // The return value is ignored, so a path outside the persistent data path is looked up
            // exactly as given.
            GetVirtualPath(ref path);
            return Entries.GetEntryAt(path).Modified;
        }

        public void MakeDirectories(string realpath)
        {
            string virtualpath = realpath;
            // Directories outside the persistent data path are silently skipped.
            if (!GetVirtualPath(ref virtualpath))
            {
                return;
            }

            PlatformManager.FileSystem.MakeDirectories(realpath);
        }

        /// <summary>
        /// Passed straight through, with no path conversion and no entry bookkeeping.
        /// </summary>
        public string[] GetDirectories(string path)
        {
            return PlatformManager.FileSystem.GetDirectories(path);
        }

        public string[] GetFiles(string path, string search)
        {
            return PlatformManager.FileSystem.GetFiles(path, search);
        }

        public IFileSystem GetUnderlyingSystem()
        {
            return PlatformManager.FileSystem;
        }

        /// <summary>
        /// Write blocks are forwarded unchanged; ActiveBlockCount is read from the same platform
        /// file system.
        /// </summary>
        public async Task StartWriteBlock()
        {
            await PlatformManager.FileSystem.StartWriteBlock();
        }

        public async Task EndWriteBlock()
        {
            await PlatformManager.FileSystem.EndWriteBlock();
        }

        public void OnRenpyInit()
        {
        }

        /// <summary>
        /// These three take the entry key directly, without converting a real path, and do nothing
        /// when no entry exists.
        /// </summary>
        public void MakeFileVisible(string path)
        {
            if (Entries.TryGetEntryAt(path, out FileBrowserEntries.FileBrowserEntry entry))
            {
                entry.Visible = true;
            }
        }

        public void PreventFileDeletion(string path)
        {
            if (Entries.TryGetEntryAt(path, out FileBrowserEntries.FileBrowserEntry entry))
            {
                entry.PreventDeletion();
            }
        }

        public void EnableFileDeletion(string path)
        {
            if (Entries.TryGetEntryAt(path, out FileBrowserEntries.FileBrowserEntry entry))
            {
                entry.EnableDeletion();
            }
        }
    }
}
