/*
 * Defines four error codes with fixed numbers from 1 to 4.
 */
namespace callaTix.Exceptions
{
    public enum ErrorCode
    {
        /// <summary>
        /// No member is 0, so default(ErrorCode) matches no named code.
        /// </summary>
        FileNotFound = 1,
        FileOpen = 2,
        ndOfficeNotFound = 3,
        FileSizeLimit = 4
    }
}
