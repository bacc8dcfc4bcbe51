// Stand-in for BepInEx.Logging: a log source that prints each line with its level to the console.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        public string SourceName { get; }

        /// <summary>Raised for every line, so a host can read what the plug-in logged.</summary>
        public static event Action<LogLevel, string> LogEvent;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString();
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {text}");
            LogEvent?.Invoke(level, text);
        }

        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
