/*
 * Keeps an access token inside a SecureString that is created lazily, exposes the token as a plain
 * string property, and stores its optional expiry date alongside it.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Security;

namespace ZentaNor.Login.Contracts.Models
{
    public class AccessTokenInfo
    {
        private Lazy<SecureString> accessTokenSecureString = new Lazy<SecureString>(() => new SecureString());

        public string AccessToken
        {
            get
            {
                IntPtr ptr = IntPtr.Zero;
                try
                {
                    // The characters are copied to an unmanaged buffer and a managed string is
                    // built from it; the finally block then zeroes and frees that buffer.
                    ptr = Marshal.SecureStringToGlobalAllocUnicode(this.accessTokenSecureString.Value);
                    return Marshal.PtrToStringUni(ptr);
                }
                finally
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(ptr);
                }
            }
            set
            {
                // Clears the old characters first; setting null appends nothing, so the getter
                // then returns an empty string, not null.
                if (this.accessTokenSecureString.IsValueCreated)
                {
                    this.accessTokenSecureString.Value.Clear();
                }

                value?.ToList().ForEach(i => this.accessTokenSecureString.Value.AppendChar(i));
            }
        }

        public DateTime? AccessTokenExpirationDate { get; set; }
    }
}
