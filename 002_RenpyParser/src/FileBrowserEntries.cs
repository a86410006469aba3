/*
 * Defines a Unity asset that lists the mock file system's entries and looks them up by exact path.
 * Each FileBrowserEntry carries visibility, flags, a type and an optional AssetReference with a
 * stored size. The size is formatted into text for display. The modification time is stored as a
 * file-time long so it survives Unity serialization, and converted back after loading. Lookups are
 * linear scans that act on the first entry with a matching path.
 */
using RenpyParser;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityPS;

[CreateAssetMenu(fileName = "Entries", menuName = "File Browser Entries")]
public class FileBrowserEntries : ScriptableObject
{
    [Serializable]
    public class AssetReference
    {
        public string Path;       // full unity path to asset, ie ui/thumbnail.png
        public AssetTypes Type;
        [HideInInspector]
        public long AssetSize;

        public enum AssetTypes
        {
            None,
            TextAsset,
            Sprite,
            AudioClip
        };

        /// <summary>
        /// Maps the enum to a Unity type. None returns null.
        /// </summary>
        public static System.Type GetTypeFromAssetType(AssetTypes type)
        {
            switch (type)
            {
                case AssetTypes.TextAsset:
                    return typeof(TextAsset);
                case AssetTypes.Sprite:
                    return typeof(Sprite);
                case AssetTypes.AudioClip:
                    return typeof(AudioClip);
            }

            return null;
        }
        public static AssetTypes GetAssetTypeFromObject(UnityEngine.Object assetObject)
        {
            // A null object or an unlisted type gives None.
            switch (assetObject)
            {
                case TextAsset textAsset:
                    return AssetTypes.TextAsset;
                case Sprite sprite:
                    return AssetTypes.Sprite;
                case AudioClip audioClip:
                    return AssetTypes.AudioClip;
            }

            return AssetTypes.None;
        }

        static readonly string[] k_SizeSuffixes = {"B", "KB", "MB"};
        /// <summary>
        /// Units step up only once the value reaches 10 of the next unit, and never go past MB.
        /// Examples: 5000 gives "5000 B", 20480 gives "20 KB", and 50,000,000 bytes becomes
        /// 48828.125 KB, then 47.68 MB, shown as "48 MB".
        /// </summary>
        static readonly long k_NextSizeBarrier = 1024 * 10;
        public string HumanReadableSize
        {
            get
            {

                float numberOfBytes = AssetSize;

                int index = 0;
                while (index + 1 < k_SizeSuffixes.Length)
                {
                    if (numberOfBytes < k_NextSizeBarrier) break;
                    numberOfBytes /= 1024;
                    ++index;
                }

                return string.Format("{0:F0} {1}", numberOfBytes, k_SizeSuffixes[index]);
            }
        }
    }

    [Serializable]
    public class FileBrowserEntry : ISerializationCallbackReceiver
    {
        public string Path;
        public bool Visible;
        /// <summary>
        /// Unity does not serialize DateTime, so this is rebuilt from ModifiedUTC after loading.
        /// </summary>
        public DateTime Modified;
        [HideInInspector]
        public long ModifiedUTC;
        public int AccessHour;
        public int AccessMinute;

        /// <summary>
        /// Bit flags, so an entry can be both openable and deletable.
        /// </summary>
        [Flags]
        public enum EntryFlags
        {
            Nothing = 0,
            Open = 1 << 0,
            Delete = 1 << 1,
        }

        public EntryFlags Flags;

        public enum Type
        {
            None,
            Image,
            Audio,
            Text,
            Directory,
        }

        public Type AssetType;
        public AssetReference Asset;

        public void OnBeforeSerialize()
        {
            // ToFileTimeUtc throws for dates before the file-time epoch, so DateTime.MinValue is
            // stored as 0.
            if (Modified == DateTime.MinValue)
            {
                ModifiedUTC = 0;
            }
            else
            {
                ModifiedUTC = Modified.ToFileTimeUtc();
            }
        }

        public void OnAfterDeserialize()
        {
            try
            {
                // FromFileTime gives local time. A stored 0 comes back as the file-time epoch
                // rather than MinValue, and an out-of-range value falls back to the current time.
                Modified = DateTime.FromFileTime(ModifiedUTC);
            }
            catch (Exception e)
            {
                Debug.LogError($"Exception converting UTC time: {ModifiedUTC} to a DateTime object. Exception: {e}");
                Modified = DateTime.Now;
            }
        }

        public void PreventDeletion()
        {
            // Clears only the Delete bit, leaving Open unchanged.
            Flags &= ~EntryFlags.Delete;
        }

        public void EnableDeletion()
        {
            Flags |= EntryFlags.Delete;
        }
    }

    public List<FileBrowserEntry> Entries;

    /// <summary>
    /// Exact, case-sensitive comparison. Hidden entries still count.
    /// </summary>
    public bool Contains(string path)
    {
        foreach (var entry in Entries)
        {
            if (entry.Path == path)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Soft delete: the entry only becomes invisible, so Contains and GetEntryAt still find it.
    /// Throws if no path matches.
    /// </summary>
    public void DeleteEntryAt(string path)
    {
        for (int i = 0; i < Entries.Count; ++i)
        {
            if (Entries[i].Path == path)
            {
                Entries[i].Visible = false;
                return;
            }
        }

        throw new Exception("DeleteEntryAt: File Entry not found in FileBrowserEntries!");
    }

    /// <summary>
    /// Removes the first matching entry from the list. Throws with the same message as
    /// DeleteEntryAt when none matches.
    /// </summary>
    public void PermanentlyDeleteEntryAt(string path)
    {
        for (int i = 0; i < Entries.Count; ++i)
        {
            if (Entries[i].Path == path)
            {
                Entries.RemoveAt(i);
                return;
            }
        }

        throw new Exception("DeleteEntryAt: File Entry not found in FileBrowserEntries!");
    }

    /// <summary>
    /// Non-throwing lookup; outEntry is null when nothing matches.
    /// </summary>
    public bool TryGetEntryAt(string path, out FileBrowserEntry outEntry)
    {
        outEntry = null;
        foreach (var e in Entries)
        {
            if (e.Path == path)
            {
                outEntry = e;
                return true;
            }
        }

        return false;
    }

    public FileBrowserEntry GetEntryAt(string path)
    {
        for (int i = 0; i < Entries.Count; ++i)
        {
            if (Entries[i].Path == path)
                return Entries[i];
        }

        throw new Exception("GetEntryAt: File Entry not found in FileBrowserEntries!");
    }

    /// <summary>
    /// No duplicate check is made. Because lookups return the first match, a second entry with the
    /// same path is never found by them. The new entry has no Asset and type None.
    /// </summary>
    public FileBrowserEntry CreateEntryAt(string path, FileBrowserEntry.EntryFlags flags = FileBrowserEntry.EntryFlags.Nothing)
    {
        FileBrowserEntries.FileBrowserEntry newEntry = new FileBrowserEntries.FileBrowserEntry();
        newEntry.Path = path;
        newEntry.Flags = flags;
        newEntry.Modified = DateTime.Now;
        newEntry.Visible = true;
        newEntry.AssetType = FileBrowserEntry.Type.None;
        Entries.Add(newEntry);

        return newEntry;
    }
}
