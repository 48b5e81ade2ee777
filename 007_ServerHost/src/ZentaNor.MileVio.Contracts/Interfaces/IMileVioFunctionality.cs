/*
 * Declares one call for each delegate, as the summary says. The setters for echo location, echo
 * retention in days and use of MAPI return bool results, while their getters return the plain
 * values. Email takes the attachments, addresses, subject and both HTML and plain-text bodies in
 * one call. Like PrintFile, Email returns object, so callers must know its concrete type.
 */
using System;
using System.Collections.Generic;
using callaTix.Models;

namespace ZentaNor.MileVio.Contracts.Interfaces
{
    /// <summary>
    /// What the callaTix delegates do, method for method.
    /// </summary>
    public interface IMileVioFunctionality
    {
        string ShowLoginForm(bool tryObtainToken);
        void ShowErrorMessage(string errorMessage);
        string GetStoredAccessToken();
        string GetUserAgent();
        bool ndOfficeAvailable();
        List<string> ndOfficeExtensionList();
        bool IsSessionLocked();
        bool CheckMileVioLogin(string user);
        DateTime GetCreatedTime(string filePath);
        bool SetEchoLocation(string path);
        bool Echoing();
        int GetEchoRetention();
        string GetFileStorageLocation();
        bool GetUseMapi();
        string Version();
        bool SetEchoRetention(int days);
        bool SetUseMapi(bool useMapi);
        string GetStoredMileVioUserId();
        bool WriteExtendedAttributes(string filePath, string id, string version);
        object Email(List<EmailAttachment> documents, string addresses, string subject, string html, string plainText);
    }
}
