using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using NLog.Config;
using NLog.Targets;

namespace Telvatec.Common.Logging
{
    /// <summary>
    /// Hands out a Logger named after the calling class. Unless an NLog.config configures NLog,
    /// everything from Debug up goes to a log file under CommonApplicationData\TELVATEC GmbH\mdm\logs
    /// and everything from Info up to the console.
    /// </summary>
    public static class LogManager
    {
        static LogManager()
        {
            if (NLog.LogManager.Configuration != null)
            {
                return;
            }
            LoggingConfiguration config = new LoggingConfiguration();
            string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TELVATEC GmbH", "mdm", "logs");
            FileTarget file = new FileTarget("file") { FileName = Path.Combine(logFolder, "${processname}.log"), Layout = "${longdate} ${level:uppercase=true} ${logger} ${message} ${exception:format=tostring}" };
            ConsoleTarget console = new ConsoleTarget("console") { Layout = "${longdate} ${level:uppercase=true} ${logger} ${message} ${exception}" };
            config.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, file);
            config.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, console);
            NLog.LogManager.Configuration = config;
        }

        /// <summary>
        /// Returns the logger of the class whose code calls this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Logger GetLogger()
        {
            Type caller = new StackFrame(1, false).GetMethod()?.DeclaringType;
            return new Logger(NLog.LogManager.GetLogger(caller != null ? caller.FullName : "Telvatec"));
        }
    }
}
