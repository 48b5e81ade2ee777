/*
 * Runs the server host as a console process. Main hooks SIGINT and SIGTERM so they set an event
 * instead of ending the process, then builds and starts the controller through Start. It fires the
 * sign-in on a thread-pool task and blocks until a signal arrives. When Main returns, the using
 * declarations dispose the controller first, then the signal registrations and the event.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using ZentaNor.MileVio.Client.Common;
using ZentaNor.MileVio.ServerHost;

namespace ZentaNor.MileVio.Client
{
    /// <summary>
    /// Creates what MauiProgram registers for the server host, starts it as App.OnStart does, and runs until Ctrl+C or SIGTERM.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Only the two signal handlers set this event.
            using var stopped = new ManualResetEventSlim();
            // Setting context.Cancel to true stops the runtime's default termination, so the
            // process ends by Main returning and the disposals run.
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stopped.Set(); });
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopped.Set(); });

            using var callaTixController = Start();
            // Only login-state changes raised after this subscription are printed.
            callaTixController.LoginStateChanged += (s, isLoggedIn) => Console.WriteLine(isLoggedIn ? "Signed in to ZentaNor." : "Not signed in to ZentaNor.");
            // Not awaited: Main goes straight on to wait, and a fault in this task is not observed
            // here.
            Task.Run(() => callaTixController.LoginToZentaNor(false));

            stopped.Wait();
        }

        /// <summary>
        /// Creates the settings, the loggers and the controller, and starts the server.
        /// </summary>
        public static CallaTixController Start()
        {
            var settingsManager = new SettingsManager();
            var loggingConfigurationManager = new LoggingConfigurationManager();
            // The loggers are set up in the file storage location first, and the support-logging
            // setting then turns tracing on or off.
            loggingConfigurationManager.InitializeLoggers(settingsManager.GetFileStorageLocation());
            loggingConfigurationManager.UpdateTracingEnabledState(settingsManager.GetSupportLogging());

            // Uses an NLog-backed ILogger, which serves both the unhandled-exception handler and
            // the controller.
            ILogger logger = LoggerFactory.Create(builder => builder.ClearProviders().AddNLog()).CreateLogger<LoggingConfigurationManager>();
            // Only logs the exception; the handler cannot keep the process from ending.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => logger.LogInformation(e.ExceptionObject as Exception, "Exception");

            var callaTixController = new CallaTixController(new ConsoleLoginFormManager(), settingsManager, new ConsoleMessageBoxManager(), logger);
            // The server is started before Start returns, so Main's sign-in runs against a running
            // server.
            callaTixController.StartServer();
            return callaTixController;
        }
    }
}
