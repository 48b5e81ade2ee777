/*
 * Logout event arguments naming client id, secret and host, each null until set.
 */
using System;

namespace ZentaNor.Login.Contracts.Models
{
    /// <inheritdoc />
    public class OnLogoutEventArgs : EventArgs
    {
        public OnLogoutEventArgs()
        {
        }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string Host { get; set; }
    }
}
