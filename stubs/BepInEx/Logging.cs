// Replacement for BepInEx.Logging: log sources and the listeners that print them.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public override string ToString() { return "[" + Level.ToString().PadRight(7) + ":" + Source.SourceName.PadLeft(10) + "] " + Data; }
    }

    public interface ILogSource { string SourceName { get; } }

    public interface ILogListener : IDisposable { void LogEvent(object sender, LogEventArgs eventArgs); }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// Log hands the event straight to every listener, whether or not the source was added to
        /// Sources. In BepInEx a source raises its LogEvent, and only sources in Logger.Sources
        /// reach the listeners.
        /// </summary>
        public void Log(LogLevel level, object data) { Logger.Dispatch(this, new LogEventArgs(data, level, this)); }
        public void LogFatal(object data) { Log(LogLevel.Fatal, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ManualLogSource> Sources { get; } = new List<ManualLogSource>();
        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var s = new ManualLogSource(sourceName);
            Sources.Add(s);
            return s;
        }
        internal static void Dispatch(object sender, LogEventArgs e)
        {
            foreach (ILogListener l in new List<ILogListener>(Listeners)) l.LogEvent(sender, e);
        }
    }
}
