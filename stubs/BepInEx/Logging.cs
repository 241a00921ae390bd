// Stand-in for BepInEx.Logging: named log sources whose lines go to every listener; the console listener writes them as the BepInEx console does.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        /// <summary>Where every source's lines go; the console is there from the start, a host may add its own.</summary>
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };
        public static ICollection<ManualLogSource> Sources { get; } = new List<ManualLogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            lock (Sources) Sources.Add(source);
            return source;
        }

        internal static void Dispatch(object sender, LogEventArgs e)
        {
            ILogListener[] listeners;
            lock (Listeners) listeners = new List<ILogListener>(Listeners).ToArray();
            foreach (var l in listeners) l.LogEvent(sender, e);
        }
    }

    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, e);
            Logger.Dispatch(this, e);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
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
