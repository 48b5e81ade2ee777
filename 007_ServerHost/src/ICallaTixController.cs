using ZentaNor.Login.Contracts.Models;
using System;

namespace ZentaNor.MileVio.ServerHost
{
    /// <summary>
    /// One controller serves the whole host. It starts the background server and signs in to and
    /// out of the document service, and LoginStateChanged reports each outcome.
    /// </summary>
    public interface ICallaTixController : IDisposable
    {
        /// <summary>
        /// raised when login state is changed
        /// true - logged in, false - logged out / login failed
        /// </summary>
        event EventHandler<bool> LoginStateChanged;

        /// <summary>
        /// tries to set up / start background server
        /// </summary>
        void StartServer();
        /// <summary>
        /// tries to login to the document service
        /// </summary>
        void LoginToZentaNor(bool allowLoginFormSuspending);
        /// <summary>
        /// tries to logout from the document service
        /// </summary>
        void LogoutFromZentaNor();

        UserInfo GetServerUserInfo();
    }
}
