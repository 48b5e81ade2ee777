/*
 * Implements the file-access contract by passing each call straight to the static File methods, so
 * callers hold only the interface.
 */
using ZentaNor.MileVio.Common;

namespace ZentaNor.MileVio.ServerHost.Helpers;

public class FileSystemHelper : IFileSystemHelper
{
    public void SetAttributes(string filePath, FileAttributes fileAttributes)
    {
        File.SetAttributes(filePath, fileAttributes);
    }

    public void Delete(string filePath)
    {
        File.Delete(filePath);
    }

    public bool CheckFileExists(string filePath)
    {
        return File.Exists(filePath);
    }

    public DateTime GetLastWriteTimeUtc(string filePath)
    {
        return File.GetLastWriteTimeUtc(filePath);
    }

    public Stream FileOpenWrite(string filePath)
    {
        // An existing file is opened at its start and is not truncated, so shorter writes leave
        // old trailing bytes.
        return File.OpenWrite(filePath);
    }
}
