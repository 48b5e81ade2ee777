/*
 * One check on a value, with the message to show when it fails.
 */
namespace ZentaNor.MileVio.Client.Common.Interfaces
{
    public interface IValidationRule<T>
    {
        string ValidationErrorMessage { get; }

        bool Validate(T value);
    }
}
