/*
 * Declares one method for writing debug messages.
 */
namespace ZentaNor.MileVio.Contracts.Interfaces
{
    public interface IMileVioLogger
    {
        void Debug(string message);
    }
}
