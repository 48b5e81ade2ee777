using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using callaTix.Models;
using MacHost;
using Microsoft.Extensions.Logging;
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.ServerHost.Helpers.Interfaces;

namespace ZentaNor.MileVio.ServerHost.Helpers
{
    /// <summary>
    /// What .NET does on every OS is done here; the macOS programs and devices (mail app, printer, file dialog,
    /// login items, extended attributes) are driven through the MacHost stand-ins.
    /// </summary>
    public class OperatingSystemSpecificOperationsHelper : IOperatingSystemSpecificOperationsHelper
    {
        /// <summary>
        /// Suffix for a taken file name. For example, Memo.txt becomes Memo(1).txt, then
        /// Memo(2).txt, with no space before the bracket.
        /// </summary>
        private const string IndexPart = "({0})";

        private readonly ILogger logger;

        public OperatingSystemSpecificOperationsHelper(ILogger logger)
        {
            this.logger = logger;
        }

        public object Email(List<EmailAttachment> documents, string addresses, string subject, string html, string plainText)
        {
            try
            {
                // A null list is sent as a mail with no attachments. Each attachment goes as its
                // path plus the name shown in the mail.
                MailApp.Compose((documents ?? new List<EmailAttachment>()).Select(d => (d.Path, d.DisplayName)), addresses, subject, html, plainText);
                return new { success = true };
            }
            catch (Exception ex)
            {
                // Failures are not thrown. The caller gets { success = false, message }, and {
                // success = true } otherwise.
                logger.LogError(ex, "An error occured while emailing.");
                return new { success = false, message = ex.Message };
            }
        }

        public void WriteAttributeToFile(Dictionary<string, string> attributes, string filePath)
        {
            ExtendedAttributes.Write(filePath, attributes);
        }

        /// <summary>
        /// The file's creation (birth) time, as macOS answers it (NSFileManager's CreationDate): set when the file is made,
        /// kept when it is written or renamed. .NET reads it on macOS; on Linux it answers the older of the last write and
        /// the last status change instead, which every save moves, so the birth time is read with statx there.
        /// </summary>
        public DateTime GetFileCreatedTime(string filePath)
        {
            // A null from statx falls back to .NET's answer, so a Linux file system without birth
            // times still returns a time.
            return (OperatingSystem.IsLinux() ? LinuxBirthTime(filePath) : null) ?? File.GetCreationTimeUtc(filePath);
        }

        /// <summary>
        /// A file is open when it cannot be opened exclusively.
        /// </summary>
        public bool CheckFileIsOpened(string filePath, string fileStorageLocation)
        {
            // A missing file counts as not open rather than throwing.
            if (!File.Exists(filePath))
            {
                return false;
            }

            try
            {
                // An exclusive open fails with IOException while another handle holds the file in
                // a conflicting way. Other exceptions, such as UnauthorizedAccessException, are
                // not caught here and reach the caller.
                using (new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
        }

        /// <summary>
        /// Copies the blank template of the extension (Templates/Blank.{ext} beside the program) to {fileStorageLocation}/{fileName}{ext}.
        /// </summary>
        public string CreateFile(string extension, string fileName, string fileStorageLocation)
        {
            // Accepts both "docx" and ".docx". Both map to Templates/Blank.docx.
            extension = extension.StartsWith('.') ? extension : "." + extension;
            string template = Path.Combine(AppContext.BaseDirectory, "Templates", "Blank" + extension);
            if (!File.Exists(template))
            {
                logger.LogError($"There is no blank template for {extension} files.");
                // A missing template returns null instead of throwing. Callers treat a null or
                // blank path as "not created".
                return null;
            }

            // Creates the whole folder chain if it is absent, and does nothing if it exists.
            Directory.CreateDirectory(fileStorageLocation);
            string filePath = Path.Combine(fileStorageLocation, fileName + extension);
            // Index 1 is tried first, so the first copy keeps the bare name and later copies are
            // numbered up from there.
            for (int i = 1; File.Exists(filePath); i++)
            {
                filePath = Path.Combine(fileStorageLocation, fileName + string.Format(IndexPart, i) + extension);
            }

            // Copies the template's bytes, not the file, so the new file gets fresh timestamps.
            File.WriteAllBytes(filePath, File.ReadAllBytes(template));
            return filePath;
        }

        public object PrintFile(string filePath, int copies)
        {
            try
            {
                Printer.Print(filePath, copies);
                return new { success = true };
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"{filePath} failed to print.");
                return new { success = false, message = ex.Message };
            }
        }

        public List<object> ShowFileSelectionDialog(bool selectFolder, bool jsonFormat)
        {
            // With jsonFormat each entry is { path, fileSize }. The size is 0 for a folder or a
            // path that no longer exists. Otherwise the entry is the bare path string.
            return FileDialog.Run()
                .Select(path => jsonFormat ? new { path, fileSize = File.Exists(path) ? new FileInfo(path).Length : 0 } : (object)path)
                .ToList();
        }

        public string GetApplicationVersion()
        {
            return EnvironmentHelper.AppVersion;
        }

        public void ConfigureAutoStartupForMileVio()
        {
            LoginItems.Add(Environment.ProcessPath);
        }

        /// <summary>
        /// AT_FDCWD: a relative path is resolved against the process's current directory.
        /// </summary>
        private const int AtFdCwd = -100;

        /// <summary>
        /// STATX_BTIME: asks for the birth time. The kernel sets the same bit in stx_mask only when
        /// it supplies that time.
        /// </summary>
        private const uint StatxBirthTime = 0x800;

        [DllImport("libc", EntryPoint = "statx", SetLastError = true)]
        private static extern int Statx(int directory, string path, int flags, uint mask, byte[] buffer);

        /// <summary>
        /// stx_btime of statx (struct statx: 256 bytes, stx_mask at 0, stx_btime.tv_sec at 80 and .tv_nsec at 88),
        /// or null when the call or the file system gives none.
        /// </summary>
        private static DateTime? LinuxBirthTime(string filePath)
        {
            try
            {
                var buffer = new byte[256];
                // A non-zero return means the call failed. A clear mask bit means the file system
                // keeps no birth time. Both give null.
                if (Statx(AtFdCwd, filePath, 0, StatxBirthTime, buffer) != 0 || (BitConverter.ToUInt32(buffer, 0) & StatxBirthTime) == 0)
                {
                    return null;
                }

                long seconds = BitConverter.ToInt64(buffer, 80);
                uint nanoseconds = BitConverter.ToUInt32(buffer, 88);
                // Ticks are 100 ns, so nanoseconds are divided by 100 and truncated. For example,
                // 1 s and 250 ns gives 10,000,002 ticks after the Unix epoch. The result is UTC,
                // like the fallback.
                return DateTime.UnixEpoch.AddTicks(seconds * TimeSpan.TicksPerSecond + nanoseconds / 100);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return null;
            }
        }
    }
}
