namespace ZentaNor.MileVio.Contracts.Models
{
    /// <summary>
    /// The Chrome extension's settings; it has none here.
    /// </summary>
    public class ChromeExtensionOptions
    {
    }
}
