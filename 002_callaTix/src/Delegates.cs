/// <summary>
/// Used to weakly link the callaTix functions to the rest of the mileVio application
/// </summary>
using Serilog.Core;
using System;

namespace callaTix
{
    /// <summary>
    /// Holds delegate properties that the surrounding application assigns so callaTix can call into
    /// it without a direct reference; each stays null until set, and calling an unset one throws
    /// NullReferenceException.
    /// </summary>
    public static class Delegates
    {
        public static GetCert GetCert { get; set; }
        public static CourtFile CourtFile { get; set; }
        public static CourtMultipleFiles CourtMultipleFiles { get; set; }
        public static EchoRetention EchoRetention { get; set; }
        public static SetEchoLocation SetEchoLocation { get; set; }
        public static SetEchoRetention SetEchoRetention { get; set; }
        public static SetUseMapi SetUseMapi { get; set; }
        public static Echoing Echoing { get; set; }
        public static SelectForImport SelectForImport { get; set; }
        /// <summary>
        /// FormatCoverSheet combines this root with cleaned host and user names to build the folder
        /// where the cover sheet HTML is written.
        /// </summary>
        public static GetFileStorageLocation GetFileStorageLocation { get; set; }
        public static GetUseMapi GetUseMapi { get; set; }
        public static ndOfficeAvailable ndOfficeAvailable { get; set; }
        public static ndOfficeExtensionList ndOfficeExtensionList { get; set; }
        public static IsSessionLocked IsSessionLocked { get; set; }
        public static GetNdOfficeUserName GetNdOfficeUserName { get; set; }
        public static GetStoredMileVioUserId GetStoredMileVioUserId { get; set; }
        public static CheckMileVioLogin CheckMileVioLogin { get; set; }
        public static CheckLogin CheckLogin { get; set; }
        public static OpenWithNdOffice OpenWithNdOffice { get; set; }
        public static GetFileTypes GetFileTypes { get; set; }
        /// <summary>
        /// NeedsUpload compares this time with the file's last write time to the second; if they
        /// match, the file counts as unchanged and is not uploaded.
        /// </summary>
        public static GetCreatedTime GetCreatedTime { get; set; }
        /// <summary>
        /// DocumentFunctions.FileIsOpen calls this only for files that exist and treats an
        /// IOException thrown from it as the file being open, which keeps DLPManager tracking that
        /// file.
        /// </summary>
        public static IsOpen IsOpen { get; set; }
        public static PrintFile PrintFile { get; set; }
        public static ShowErrorMessage ShowErrorMessage { get; set; }
        public static Email Email { get; set; }
        public static CreateFile CreateFile { get; set; }
        /// <summary>
        /// Serilog switch whose minimum level can be changed while the program runs.
        /// </summary>
        public static LoggingLevelSwitch LoggingLevel { get; set; }
        public static WriteExtendedAttributes WriteExtendedAttributes { get; set; }
        public static Version MileVioVersionInfo { get; set; }
        public static Version Version { get; set; }
        public static ShowCustomErrorMessage ShowCustomErrorMessage { get; set; }
        public static GetStoredAccessToken GetStoredAccessToken { get; set; }
        public static ShowLoginForm ShowLoginForm { get; set; }
        public static ShowInvalidNdOfficeUserErrorMessage ShowInvalidNdOfficeUserErrorMessage { get; set; }
    }
}
