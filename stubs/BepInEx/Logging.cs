// Stand-in for BepInEx.Logging: named log sources whose lines go to every listener; the console listener writes them as the BepInEx console does.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Info = 16 }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        /// <summary>Where every source's lines go; the console is there from the start, a host may add its own.</summary>
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Dispatch(object sender, LogEventArgs e)
        {
            foreach (var l in new List<ILogListener>(Listeners)) l.LogEvent(sender, e);
        }
    }

    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Logger.Dispatch(this, new LogEventArgs(data, level, this));

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        /// <summary>"[Info   :Bear Riding] text", as the BepInEx console shows a line.</summary>
        public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
    }
}
