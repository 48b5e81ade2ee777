namespace ZentaNor.MileVio.Contracts.Interfaces
{
    /// <summary>
    /// What the ZentaNor Chrome extension asks of mileVio.
    /// </summary>
    public interface IChromeExtensionFunctionality
    {
        string[] CourtFile(string browserAgent, bool allowMultiSelection);
    }
}
