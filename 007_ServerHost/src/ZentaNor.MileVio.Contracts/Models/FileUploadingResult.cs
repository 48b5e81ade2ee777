namespace ZentaNor.MileVio.Contracts.Models
{
    /// <summary>
    /// The result of saving one file for the Chrome extension; saving is not supported here.
    /// </summary>
    public class FileUploadingResult
    {
    }
}
