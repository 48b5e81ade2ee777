using System.Threading;
using System.Threading.Tasks;
using ZentaNor.MileVio.Rest.Models;
using ZentaNor.Rest.Contracts.Enums.V2;
using ZentaNor.Rest.Contracts.Models;
using ZentaNor.Rest.Contracts.Models.V1;
using ZentaNor.Rest.Contracts.Models.V2;

namespace ZentaNor.MileVio.Rest.Contracts
{
    public interface IRestClient
    {
        /// <summary>
        /// This API returns specified user information with detailed information including CustID, TcID, NetDocsID, and EmailAddress.
        /// </summary>
        /// <param name="emailOrGuid">requested user's email or GUID</param>
        Task<NdUserInfo> GetUserInfoAsync(string emailOrGuid, CancellationToken cancellationToken);

        /// <summary>
        /// This API builds a tree of the primary and member libraries and organizational units (if any), including the cabinets immediately
        /// within any of those returned structures. Each repository and OU (if any requested) will also be returned as specific resource at /membership/{id}
        /// </summary>
        /// <param name="membership">control flags to include additional information into result</param>
        /// <param name="flags">flags to exclude/include library/cabinets info from results (OptionalAttributes.Folders not used)</param>
        /// <param name="cancellationToken">canceling token</param>
        Task<MembershipModel> GetUserMembershipAsync(MembershipModelControlFlags membership,
            OptionalAttributes flags = OptionalAttributes.None, CancellationToken cancellationToken = default);
    }
}
