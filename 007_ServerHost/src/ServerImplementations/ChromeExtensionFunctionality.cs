/*
 * Answers the browser-extension contract with fixed results: file selection returns an empty
 * array, settings are default options, and saving files throws NotSupportedException.
 */
namespace ZentaNor.MileVio.ServerHost.ServerImplementations;

using System;
using System.Collections.Generic;
using ZentaNor.MileVio.Contracts;
using ZentaNor.MileVio.Contracts.Interfaces;
using ZentaNor.MileVio.Contracts.Models;

/// <inheritdoc />
public class ChromeExtensionFunctionality : IChromeExtensionFunctionality
{
    /// <inheritdoc />
    public string[] CourtFile(string browserAgent, bool allowMultiSelection)
    {
        // Callers get an empty array rather than null, whatever the arguments.
        return [];
    }

    /// <inheritdoc />
    public ChromeExtensionOptions GetChromeExtensionSettings()
    {
        return new ChromeExtensionOptions();
    }

    /// <inheritdoc />
    public IEnumerable<FileUploadingResult> SaveFiles(IEnumerable<string> filePaths, string browserAgent)
    {
        throw new NotSupportedException();
    }
}
