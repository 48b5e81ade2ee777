/*
 * Holds a value together with validation rules and reports the outcome through observable
 * properties for binding. Every change to Value runs Validate, which checks the rules in
 * registration order and stores whether all passed and the message of the first failure.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaNor.MileVio.Client.Common.Interfaces;
using System.Collections.Generic;
using System.Linq;

namespace ZentaNor.MileVio.Client.Common
{
    public partial class ValidatableObject<T> : ObservableObject, IValidatableObject<T>
    {
        private IList<IValidationRule<T>> validationRules;

        [ObservableProperty]
        private string validationError;

        [ObservableProperty]
        private bool isValid;

        [ObservableProperty]
        private T value;

        public bool IsValidationEnabled { get; set; }

        public ValidatableObject()
        {
            IsValidationEnabled = true;
            Value = default;
            IsValid = true;
            ValidationError = string.Empty;
            // Created last; the null-conditional access in Validate would tolerate a run before
            // this list exists.
            validationRules = new List<IValidationRule<T>>();
        }

        public void RegisterValidationRule(IValidationRule<T> validationRule)
        {
            validationRules.Add(validationRule);
        }

        /// <summary>
        /// Resets the result without running any rule; the next change to Value validates again.
        /// </summary>
        public void ClearValidationResult()
        {
            IsValid = true;
            ValidationError = string.Empty;
        }

        public bool Validate()
        {
            // When validation is disabled, the previous result is returned unchanged and no rule
            // runs.
            if (IsValidationEnabled)
            {
                // The query is lazy: Any and FirstOrDefault each run the rules from the start up
                // to the first failure. Example: if A passes and B and C fail, IsValid becomes
                // false with B's message; with no rules the value is valid and the message is
                // empty.
                var failedValidationRules = validationRules?.Where(v => !v.Validate(Value));
                IsValid = failedValidationRules?.Any() is not true;
                ValidationError = failedValidationRules?.Select(i => i.ValidationErrorMessage).FirstOrDefault() ?? string.Empty;
            }

            return IsValid;
        }

        partial void OnValueChanged(T value)
        {
            Validate();
        }
    }
}
