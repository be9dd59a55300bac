// Stand-in for BepInEx's logging (BepInEx.Logging): each source writes "[Level:Source] message" to the
// console and to BepInEx/LogOutput.log, and hands each line to Logger.Listeners.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public static class Logger
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Listeners are plain delegates called synchronously inside the same lock as the console
        /// and file writes. BepInEx keeps ILogListener objects here instead.
        /// </summary>
        public static readonly List<Action<LogEventArgs>> Listeners = new List<Action<LogEventArgs>>();
        public static string LogFilePath { get; set; }
        public static bool WriteToConsole { get; set; } = true;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogEventArgs args)
        {
            var line = args.ToString();
            lock (Gate)
            {
                if (WriteToConsole) Console.WriteLine(line);
                if (!string.IsNullOrEmpty(LogFilePath)) File.AppendAllText(LogFilePath, line + Environment.NewLine);
                foreach (var listener in Listeners.ToArray()) listener(args);
            }
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Logger.Write(new LogEventArgs(data, level, this));
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
