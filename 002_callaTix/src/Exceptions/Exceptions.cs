using System;

namespace callaTix.Exceptions
{
    /// <summary>
    /// The local user's session is locked: requests are refused until it is unlocked.
    /// </summary>
    public class SessionLockedByLocalUser : Exception
    {
        public SessionLockedByLocalUser(string message) : base(message) { }
    }

    /// <summary>
    /// ndOffice is needed but not installed; MessageShown tells whether the user was told so.
    /// </summary>
    public class NdOfficeNotinstalledException : Exception
    {
        /// <summary>
        /// ndOfficeExtensionsModule passes true when the form asked to skip the message, and
        /// otherwise passes what ShowCustomErrorMessage returned.
        /// </summary>
        public NdOfficeNotinstalledException(bool messageShown) : base("ndOffice is not installed.") => MessageShown = messageShown;
        public bool MessageShown { get; }
    }

    /// <summary>
    /// The web user is not the ndOffice user.
    /// </summary>
    public class InvalidNdOfficeUser : Exception
    {
        public InvalidNdOfficeUser(string message) : base(message) { }
    }
}
