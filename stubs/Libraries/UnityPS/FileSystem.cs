// Replacement for the outside library UnityPS (written from its callers): the file-system interface and the platform services, here a plain disk file system.
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using UnityEngine;

namespace UnityPS
{
    public interface IFileSystem
    {
        string PersistentDataPath { get; }
        int ActiveBlockCount { get; }
        Task<Stream> Open(string path, FileAccess access, FileMode mode);
        void Touch(string path);
        IFormatter BuildBinaryFormatter();
        void Delete(string path);
        Task<bool> Exists(string path);
        DateTime GetLastWriteTime(string path);
        void MakeDirectories(string path);
        string[] GetDirectories(string path);
        string[] GetFiles(string path, string searchPattern);
        IFileSystem GetUnderlyingSystem();
        Task StartWriteBlock();
        Task EndWriteBlock();
    }
}

namespace UnityPS.Platform
{
    public interface IVirtualKeyboard
    {
        void Show(string message, string text, uint maxLength, Action<string> onDone);
    }

    public static class PlatformManager
    {
        public static IFileSystem FileSystem { get; } = new DiskFileSystem();
        public static IVirtualKeyboard VirtualKeyboard { get; } = new NoVirtualKeyboard();
    }

    // No on-screen keyboard here: the text comes back as given (cut to maxLength).
    sealed class NoVirtualKeyboard : IVirtualKeyboard
    {
        public void Show(string message, string text, uint maxLength, Action<string> onDone)
        {
            text ??= "";
            onDone?.Invoke(text.Length > maxLength ? text.Substring(0, (int)maxLength) : text);
        }
    }

    sealed class TypeSurrogate : ISerializationSurrogate
    {
        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            info.SetType(typeof(TypeReference));
            info.AddValue("name", ((Type)obj).AssemblyQualifiedName);
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector) => obj;
    }

    [Serializable]
    sealed class TypeReference : ISerializable, IObjectReference
    {
        readonly string m_Name;
        TypeReference(SerializationInfo info, StreamingContext context) { m_Name = info.GetString("name"); }
        public void GetObjectData(SerializationInfo info, StreamingContext context) => info.AddValue("name", m_Name);
        public object GetRealObject(StreamingContext context) => Type.GetType(m_Name);
    }

    // Files under the folder named by env GAME_DATA, else Application.persistentDataPath; relative paths are taken
    // from there. Every operation completes synchronously.
    sealed class DiskFileSystem : IFileSystem
    {
        int m_Blocks;

        public string PersistentDataPath => Environment.GetEnvironmentVariable("GAME_DATA") ?? Application.persistentDataPath;
        public int ActiveBlockCount => m_Blocks;

        string Full(string path) => Path.Combine(PersistentDataPath, path);

        public Task<Stream> Open(string path, FileAccess access, FileMode mode)
        {
            string full = Full(path);
            if (access != FileAccess.Read) Directory.CreateDirectory(Path.GetDirectoryName(full));
            return Task.FromResult<Stream>(new FileStream(full, mode, access));
        }

        public void Touch(string path)
        {
            string full = Full(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            if (File.Exists(full)) File.SetLastWriteTime(full, DateTime.Now);
            else File.Create(full).Dispose();
        }

        // The engine's runtime serialises a Type (by name); .NET no longer does, so a surrogate writes its name.
        public IFormatter BuildBinaryFormatter()
        {
            var selector = new SurrogateSelector();
            selector.AddSurrogate(typeof(Type).GetType(), new StreamingContext(StreamingContextStates.All), new TypeSurrogate());
            return new BinaryFormatter { SurrogateSelector = selector };
        }

        public void Delete(string path)
        {
            string full = Full(path);
            if (File.Exists(full)) File.Delete(full);
        }

        public Task<bool> Exists(string path)
        {
            string full = Full(path);
            return Task.FromResult(File.Exists(full) || Directory.Exists(full));
        }

        public DateTime GetLastWriteTime(string path) => File.GetLastWriteTime(Full(path));
        public void MakeDirectories(string path) => Directory.CreateDirectory(Full(path));

        public string[] GetDirectories(string path)
        {
            string full = Full(path);
            return Directory.Exists(full) ? Directory.GetDirectories(full) : new string[0];
        }

        public string[] GetFiles(string path, string searchPattern)
        {
            string full = Full(path);
            return Directory.Exists(full) ? Directory.GetFiles(full, searchPattern) : new string[0];
        }

        public IFileSystem GetUnderlyingSystem() => this;

        public Task StartWriteBlock() { m_Blocks++; return Task.CompletedTask; }
        public Task EndWriteBlock() { if (m_Blocks > 0) m_Blocks--; return Task.CompletedTask; }
    }
}
