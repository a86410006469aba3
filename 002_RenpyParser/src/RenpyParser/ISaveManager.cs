/*
 * Defines asynchronous save management. Numbered slots up to MaxSaveSlot can be saved, loaded,
 * deleted, checked for existence and timestamped. Alongside the slots it handles persistent data,
 * a lifecycle save file and per-slot screenshots. Most operations return Task<bool>.
 */
using System;
using System.Threading.Tasks;

namespace RenpyParser
{
    using UnityEngine;

    public interface ISaveManager
    {
        int MaxSaveSlot { get; }
        
        bool Processing { get; }

        Task<bool> Save(int slot, bool saveScreenshot = true);
        Task<bool> Load(int slot, bool performAfterLoad = true);
        Task<bool> Delete(int slot);
        Task<bool> DeleteAll();

        Task<bool> Exists(int slot);
        DateTime GetSlotTime(int slot);
        
        Task<bool> HasLifecycleSaveFile();
        Task<bool> SaveLifecycleSaveFile();

        Task<bool> SavePersistent();
        Task<bool> LoadPersistent();

        Task<bool> LoadPersistentSeenText();

        bool DeletePersistent();

        Task<Texture2D> LoadScreenShot(int slot);
        
        void Initialise();
    }
}
