/*
 * User lookups returning OperationResult: the current user's id or info, another user's info by
 * id, and saving current user data from an NdUserInfo.
 */
using ZentaNor.Login.Contracts.Models;
using ZentaNor.Login.Contracts.Models.Rest;
namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IUserAdapter
    {
        OperationResult<string> GetCurrentUserId();
        OperationResult<UserInfo> GetCurrentUserInfo();

        OperationResult<UserInfo> GetUserInfo(string id);
        /// <summary>
        /// Saves Current user DisplayName only
        /// </summary>
        OperationResult<bool> SaveCurrentUserData(NdUserInfo userInfo);
    }
}
