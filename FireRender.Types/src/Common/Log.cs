/*
 * All four level methods funnel into Write, which hands the level, message and exception to one
 * shared NLog logger and, when asked, flushes. That logger is built once, on the class's first
 * use, so whatever NLog configuration exists at that moment decides where messages go. Only Error
 * takes an exception; the other levels pass null.
 */
using System;
using System.Diagnostics;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace FireRender.Types.Common
{
    /// <summary>
    /// The project's log, written through NLog. With no NLog configuration present, messages go
    /// to the console. Passing flush = true writes pending messages out at once.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Set by the static initializer, so CreateLogger runs before the first message is written
        /// and the console fallback is already in place for it.
        /// </summary>
        private static readonly Logger Logger = CreateLogger();

        public static void Debug(string message, bool flush = false)
        {
            Write(LogLevel.Debug, message, null, flush);
        }

        public static void Info(string message, bool flush = false)
        {
            Write(LogLevel.Info, message, null, flush);
        }

        public static void Warning(string message, bool flush = false)
        {
            Write(LogLevel.Warn, message, null, flush);
        }

        public static void Error(string message, Exception exception, bool flush = false)
        {
            Write(LogLevel.Error, message, exception, flush);
        }

        /// <summary>
        /// Logs the managed heap size and the process working set.
        /// </summary>
        public static void MemoryUsage()
        {
            using (var process = Process.GetCurrentProcess())
            {
                // Both sizes use integer division by 1024 * 1024, so they are whole megabytes
                // rounded down, e.g. 5,767,168 bytes gives 5 MB; GetTotalMemory(false) does not
                // force a collection first.
                Info($"Memory usage: managed {GC.GetTotalMemory(false) / (1024 * 1024)} MB, working set {process.WorkingSet64 / (1024 * 1024)} MB");
            }
        }

        private static void Write(LogLevel level, string message, Exception exception, bool flush)
        {
            Logger.Log(level, exception, message);
            if (flush)
            {
                // LogManager.Flush flushes every NLog target, not just this logger's.
                LogManager.Flush();
            }
        }

        private static Logger CreateLogger()
        {
            // An existing configuration, from a file or earlier code, is left untouched.
            if (LogManager.Configuration == null)
            {
                var config = new LoggingConfiguration();
                // One rule sends every level to the console; the layout appends the exception's
                // full ToString text when one is logged.
                config.AddRuleForAllLevels(new ConsoleTarget("console")
                {
                    Layout = "${longdate} ${level:uppercase=true} ${message} ${exception:format=tostring}"
                });
                LogManager.Configuration = config;
            }
            return LogManager.GetLogger("FireRender");
        }
    }
}
