// Stand-in for BepInEx's logging: named log sources whose lines, formatted as BepInEx prints them
// ("[Info   : Source] text"), are kept in Logger.Lines for the launcher to print and tests to read.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
    }

    public static class Logger
    {
        // Stand-in only: every line logged, oldest first. Lock it when reading from another thread.
        public static List<string> Lines { get; } = new List<string>();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Add(LogLevel level, string source, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ": " + source + "] " + data;
            lock (Lines) Lines.Add(line);
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Logger.Add(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
