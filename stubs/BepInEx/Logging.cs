// Stand-in for the plug-in loader's logging (BepInEx.Logging): log sources, levels and listeners.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    /// <summary>Something that logs under a name.</summary>
    public interface ILogSource
    {
        string SourceName { get; }
    }

    /// <summary>One logged line: its text, level and source.</summary>
    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    /// <summary>Receives every logged line from every source.</summary>
    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    /// <summary>The listeners every source's lines go to.</summary>
    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        internal static void Dispatch(ILogSource source, LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, source);
            ILogListener[] all;
            lock (Listeners) { all = new ILogListener[Listeners.Count]; Listeners.CopyTo(all, 0); }
            foreach (var l in all) l.LogEvent(source, args);
        }
    }

    /// <summary>A named source that code logs through.</summary>
    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data) => Logger.Dispatch(this, level, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    /// <summary>Writes every line but debug ones to standard output.</summary>
    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & LogLevel.Debug) != 0) return;
            Console.Out.WriteLine(eventArgs.ToString());
        }

        public void Dispose() { }
    }
}
