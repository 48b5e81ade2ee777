/*
 * Holds a value with registered rules; Validate sets IsValid and ValidationError, the result can
 * be cleared, and validation can be switched off.
 */
namespace ZentaNor.MileVio.Client.Common.Interfaces
{
    public interface IValidatableObject<T>
    {
        bool IsValidationEnabled { get; set; }

        T Value { get; set; }

        string ValidationError { get; }

        bool IsValid { get; }

        bool Validate();
        void RegisterValidationRule(IValidationRule<T> validationRule);
        void ClearValidationResult();
    }
}
