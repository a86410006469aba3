// Stand-in for the Unity engine (not the real engine): UnityEngine.Debug writes to the console.
using System;

namespace UnityEngine
{
    public interface ILogger
    {
        void Log(object message);
    }

    public static class Debug
    {
        sealed class ConsoleLogger : ILogger
        {
            public void Log(object message) => Debug.Log(message);
        }

        public static ILogger unityLogger { get; } = new ConsoleLogger();

        public static void Log(object message) => Console.WriteLine(message);
        /// <summary>
        /// The context object is ignored, whereas in Unity it links the message to that object in
        /// the Console.
        /// </summary>
        public static void Log(object message, Object context) => Console.WriteLine(message);
        public static void LogFormat(string format, params object[] args) => Console.WriteLine(format, args);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }
}
