/*
 * Client id and secret pair, plus two constant key strings for third-party client and instance
 * ids.
 */
namespace ZentaNor.Login.Contracts.Models
{
    public class ClientContext
    {
        public const string THIRD_PARTY_CONTEXT_ID = "3dPartyClientId";

        public const string THIRD_PARTY_INSTANCE_ID = "3dPartyInstanceId";

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }
    }
}
