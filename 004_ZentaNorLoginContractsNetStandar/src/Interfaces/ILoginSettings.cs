/*
 * Login settings: a repository id and whether refresh tokens are stored.
 */
namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface ILoginSettings
    {
        string LoginRepoID { get; set; }

        bool StoreRefreshToken { get; set; }
    }
}
