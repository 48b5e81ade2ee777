using System.Threading;
using System.Threading.Tasks;
using ZentaNor.Login.Contracts.Models.Rest;

namespace ZentaNor.MileVio.Rest.Contracts
{
    /// <summary>
    /// User lookups. RestClient treats a null or blank emailOrGuid as the signed-in user.
    /// </summary>
    public interface IRestClient
    {
        /// <summary>
        /// This API returns specified user information with detailed information including CustID, TcID, NetDocsID, and EmailAddress.
        /// </summary>
        /// <param name="emailOrGuid">requested user's email or GUID</param>
        Task<NdUserInfo> GetUserInfoAsync(string emailOrGuid, CancellationToken cancellationToken);
    }
}
