/*
 * Declares the operations the server host delegates to the operating system: emailing attachments,
 * writing attributes into a file, reading creation time, checking whether a file is open, creating
 * and printing files, selection dialogs, version lookup and auto-start setup.
 */
using callaTix.Models;
using System;
using System.Collections.Generic;

namespace ZentaNor.MileVio.ServerHost.Helpers.Interfaces
{
    public interface IOperatingSystemSpecificOperationsHelper
    {
        object Email(List<EmailAttachment> documents, string addresses, string subject, string html, string plainText);
        void WriteAttributeToFile(Dictionary<string, string> attributes, string filePath);
        DateTime GetFileCreatedTime(string filePath);
        bool CheckFileIsOpened(string filePath, string fileStorageLocation);
        string CreateFile(string extension, string fileName, string fileStorageLocation);
        object PrintFile(string filePath, int copies);
        List<object> ShowFileSelectionDialog(bool selectFolder, bool jsonFormat);
        string GetApplicationVersion();
        void ConfigureAutoStartupForMileVio();
    }
}
