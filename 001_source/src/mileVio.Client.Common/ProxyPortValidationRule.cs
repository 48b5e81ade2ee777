/*
 * Accepts any port from 0 through 65535 inclusive, so 0 passes while -1 and 65536 fail with the
 * localized message.
 */
using ZentaNor.MileVio.Client.Common.Interfaces;
using ZentaNor.MileVio.Client.Resources.Texts;

namespace ZentaNor.MileVio.Client.Common
{
    public class ProxyPortValidationRule : IValidationRule<int>
    {
        private const int MaxPortNumber = 65535;

        public string ValidationErrorMessage => Resources.Texts.Resources.ProxyPortIsInvalidErrorMessage;

        public bool Validate(int value) => value >= 0 && value <= MaxPortNumber;
    }
}
