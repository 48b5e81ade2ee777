/*
 * Builds the NLog configuration for two daily log files in one folder and lets trace output be
 * switched at run time. InitializeLoggers runs once per instance and registers two targets: an
 * info file fed by Info through Fatal from every logger, and a trace file whose rule starts with
 * no levels. UpdateTracingEnabledState needs InitializeLoggers first; it opens or closes Trace and
 * Debug on the trace rule and pushes the change to loggers that already exist.
 */
using ZentaNor.MileVio.Client.Common.Interfaces;
using NLog;
using NLog.Config;
using NLog.Targets;
using System.IO;

namespace ZentaNor.MileVio.Client.Common
{
    public class LoggingConfigurationManager : ILoggingConfigurationManager
    {
        private const string InfoTargetName = "infoTarget";
        private const string TraceTargetName = "traceTarget";
        private const string InfoRuleName = "infoRule";
        private const string TraceRuleName = "traceRule";
        private const string InfoFileName = "info-${shortdate}.log";
        private const string TraceFileName = "trace-${shortdate}.log";

        /// <summary>
        /// Set only after the configuration is applied. Later InitializeLoggers calls are ignored,
        /// even with a different folder, and UpdateTracingEnabledState refuses to run while this is
        /// false.
        /// </summary>
        private bool isInitialized;

        public void InitializeLoggers(string fileStorageLocation)
        {
            if (isInitialized)
            {
                return;
            }

            var loggingConfiguration = new LoggingConfiguration();
            // Each target is added before its rule because CreateLoggingRule looks the target up
            // by name; in the reverse order the rule would find no target.
            loggingConfiguration.AddTarget(CreateFileLogTarget(InfoTargetName, fileStorageLocation, InfoFileName));
            loggingConfiguration.AddRule(CreateLoggingRule(loggingConfiguration, LogLevel.Info, LogLevel.Fatal, InfoTargetName, InfoRuleName));
            loggingConfiguration.AddTarget(CreateFileLogTarget(TraceTargetName, fileStorageLocation, TraceFileName));
            // A range of Off to Off gives the trace rule no levels, so the trace file stays empty
            // until tracing is enabled.
            loggingConfiguration.AddRule(CreateLoggingRule(loggingConfiguration, LogLevel.Off, LogLevel.Off, TraceTargetName, TraceRuleName));
            LogManager.Configuration = loggingConfiguration;

            isInitialized = true;
        }

        public void UpdateTracingEnabledState(bool isTracingEnabled)
        {
            if (!isInitialized)
            {
                throw new System.InvalidOperationException("Logging configuration manager is not initialized.");
            }

            var traceRule = LogManager.Configuration.FindRuleByName(TraceRuleName);
            if (isTracingEnabled)
            {
                traceRule.EnableLoggingForLevels(LogLevel.Trace, LogLevel.Debug);
            }
            else
            {
                traceRule.DisableLoggingForLevels(LogLevel.Trace, LogLevel.Debug);
            }

            // Loggers that already exist keep their old level settings until told to re-read the
            // configuration.
            LogManager.ReconfigExistingLoggers();
        }

        private LoggingRule CreateLoggingRule(LoggingConfiguration loggingConfiguration, LogLevel minLevel, LogLevel maxLevel, string targetName, string ruleName)
        {
            return new LoggingRule("*", minLevel, maxLevel, loggingConfiguration.FindTargetByName(targetName))
            {
                RuleName = ruleName,
            };
        }

        private FileTarget CreateFileLogTarget(string name, string echoFolderPath, string fileName)
        {
            // For a folder F, the info target writes F/logs/info-<date>.log and archives into
            // F/logs/archive, with the date filled in by NLog's shortdate renderer.
            var logsFilPath = Path.Combine(echoFolderPath, "logs", fileName);
            var logsArchiveFilePath = Path.Combine(echoFolderPath, "logs", "archive", fileName);
            var logMessageLayout = "${longdate}|${uppercase:${level}}|${message} ${exception:format=tostring}";

            // Rolls the file over daily and on startup, numbers archives in sequence and keeps at
            // most ten, creating missing folders.
            return new FileTarget()
            {
                Name = name,
                FileName = logsFilPath,
                Layout = logMessageLayout,
                ArchiveEvery = FileArchivePeriod.Day,
                ArchiveNumbering = ArchiveNumberingMode.Sequence,
                ArchiveFileName = logsArchiveFilePath,
                ArchiveOldFileOnStartup = true,
                MaxArchiveFiles = 10,
                CreateDirs = true
            };
        }
    }
}
