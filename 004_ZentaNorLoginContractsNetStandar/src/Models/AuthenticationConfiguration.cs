/*
 * Serializable OAuth settings: login and logout addresses, allowed redirect URIs, a login path and
 * a state value. The OAuth address and the redirect URI each come in a plain and a
 * default-system-browser variant; redirect URIs are strings, the others Uri objects.
 */
using System;
using System.Runtime.Serialization;

namespace ZentaNor.Login.Contracts.Models
{
    [DataContract]
    public class AuthenticationConfiguration
    {
        [DataMember] public Uri OAuthUri { get; set; }
        [DataMember] public Uri OAuthUriForDefaultSystemBrowser { get; set; }
        [DataMember] public string ValidRedirectUriString { get; set; }
        [DataMember] public string ValidRedirectUriForDefaultSystemBrowserString { get; set; }
        [DataMember] public Uri LogoutUri { get; set; }
        [DataMember] public string LoginAbsolutePath { get; set; }
        [DataMember] public string StateValue { get; set; }
    }
}
