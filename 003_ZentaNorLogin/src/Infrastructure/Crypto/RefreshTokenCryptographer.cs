/*
 * Sets the inherited entropyKey field to the user SID and version joined by an underscore, SID
 * first, though the parameters arrive version first.
 */
using ZentaNor.Login.BusinessLogic;

namespace ZentaNor.Login.Infrastructure.Crypto
{
    public class RefreshTokenCryptographer : BaseCryptographer
    {
        private const string ENTROPY_KEY_FORMAT = "{0}_{1}";

        public void InitializeEntropyData(string ndOfficeVersion, string userSid)
        {
            entropyKey = string.Format(ENTROPY_KEY_FORMAT, userSid, ndOfficeVersion);
        }
    }
}
