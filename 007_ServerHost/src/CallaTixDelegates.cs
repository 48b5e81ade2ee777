/*
 * Connects the static Delegates hooks of callaTix to the server host's services, which are
 * resolved once from the container, and sets Serilog's global logger. Each hook is a method group
 * or a lambda over those services, so every later call from callaTix goes to the instances
 * resolved here. Configure needs the container to resolve ISettingsManager, IMileVioFunctionality,
 * IFileManager and IChromeExtensionFunctionality. Hooks that only ndOffice could answer get fixed
 * answers.
 */
namespace ZentaNor.MileVio.ServerHost
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using callaTix;
    using Serilog;
    using Serilog.Core;
    using Serilog.Events;
    using ZentaNor.IoC.Interfaces;
    using ZentaNor.MileVio.Common;
    using ZentaNor.MileVio.Contracts.Interfaces;

    /// <summary>
    /// Links the callaTix server to the rest of mileVio: its Serilog log and every entry of <see cref="Delegates"/>.
    /// </summary>
    public static class CallaTixDelegates
    {
        public static void Configure(IInjectionContainer container, string certificatePath)
        {
            var settingsManager = container.Resolve<ISettingsManager>();
            var functionality = container.Resolve<IMileVioFunctionality>();
            var fileManager = container.Resolve<IFileManager>();
            var chromeExtension = container.Resolve<IChromeExtensionFunctionality>();

            // The level is Debug when support logging is on and Information otherwise. Keeping the
            // switch in Delegates.LoggingLevel lets the level change later without rebuilding the
            // logger.
            Delegates.LoggingLevel = new LoggingLevelSwitch(settingsManager.GetSupportLogging() ? LogEventLevel.Debug : LogEventLevel.Information);
            // Writes one file per day, named callaTix- followed by the day, under logs in the file
            // storage location, and keeps the 31 newest.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(Delegates.LoggingLevel)
                .WriteTo.File(Path.Combine(settingsManager.GetFileStorageLocation(), "logs", "callaTix-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 31)
                .CreateLogger();

            // The certificate is loaded from the PKCS#12 file, with a null password, on every call
            // rather than once here.
            Delegates.GetCert = () => X509CertificateLoader.LoadPkcs12FromFile(certificatePath, null);

            Delegates.ShowLoginForm = functionality.ShowLoginForm;
            Delegates.ShowErrorMessage = functionality.ShowErrorMessage;
            Delegates.GetStoredAccessToken = functionality.GetStoredAccessToken;
            Delegates.ndOfficeAvailable = functionality.ndOfficeAvailable;
            Delegates.ndOfficeExtensionList = functionality.ndOfficeExtensionList;
            Delegates.IsSessionLocked = functionality.IsSessionLocked;
            Delegates.CheckMileVioLogin = functionality.CheckMileVioLogin;
            Delegates.GetCreatedTime = functionality.GetCreatedTime;
            Delegates.SetEchoLocation = functionality.SetEchoLocation;
            Delegates.Echoing = functionality.Echoing;
            Delegates.EchoRetention = functionality.GetEchoRetention;
            Delegates.GetFileStorageLocation = functionality.GetFileStorageLocation;
            Delegates.GetUseMapi = functionality.GetUseMapi;
            Delegates.Version = functionality.Version;
            Delegates.MileVioVersionInfo = functionality.GetUserAgent;
            Delegates.SetEchoRetention = functionality.SetEchoRetention;
            Delegates.SetUseMapi = functionality.SetUseMapi;
            Delegates.GetStoredMileVioUserId = functionality.GetStoredMileVioUserId;
            Delegates.WriteExtendedAttributes = functionality.WriteExtendedAttributes;
            Delegates.Email = functionality.Email;

            Delegates.IsOpen = fileManager.IsOpen;
            // The file manager's first two arguments are always null and 0.
            Delegates.PrintFile = (filePath, copies, batch) => fileManager.PrintFile(null, 0, filePath, copies, batch);
            Delegates.CreateFile = fileManager.CreateFile;
            // Each file type is turned into an (extension, description) tuple.
            Delegates.GetFileTypes = () => fileManager.GetFileTypes().Select(type => Tuple.Create(type.Extension, type.Description)).ToList();
            Delegates.SelectForImport = fileManager.SelectForImport;
            // The single-file form passes false and takes the first path, or null when the call
            // returns null or nothing.
            Delegates.CourtFile = browserAgent => chromeExtension.CourtFile(browserAgent, false)?.FirstOrDefault();
            Delegates.CourtMultipleFiles = chromeExtension.CourtFile;

            // ndOffice is not available (ndOfficeAvailable() is false): what only ndOffice would answer gets the plain answer.
            Delegates.CheckLogin = user => false;
            Delegates.OpenWithNdOffice = (envelope, docNum, version, action) => false;
            // Shows the message through the functionality and always reports that it was shown.
            Delegates.ShowCustomErrorMessage = errorMessage =>
            {
                functionality.ShowErrorMessage(errorMessage);
                return true;
            };
            // Does nothing.
            Delegates.ShowInvalidNdOfficeUserErrorMessage = () => { };
        }
    }
}
