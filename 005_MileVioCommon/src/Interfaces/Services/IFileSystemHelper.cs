namespace ZentaNor.MileVio.Common;

/// <summary>
/// Provide the utility functions for getting/setting information about files.
/// </summary>
public interface IFileSystemHelper
{
    void SetAttributes(string filePath, FileAttributes fileAttributes);
    void Delete(string filePath);

    /// <summary>
    /// Checks whether file exists using physical disk
    /// </summary>
    bool CheckFileExists(string filePath);

    /// <summary>
    /// Times are UTC, so comparisons do not shift with time zone or daylight saving.
    /// </summary>
    DateTime GetLastWriteTimeUtc(string filePath);

    // https://docs.microsoft.com/en-us/dotnet/api/system.io.file.openwrite?view=netcore-3.1
    Stream FileOpenWrite(string filePath);
}
