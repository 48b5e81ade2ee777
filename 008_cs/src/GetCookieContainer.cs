using System.Net;

namespace VallaRel
{
    /// <summary>
    /// Supplies the cookie container used for a request (see API.getCookieContainer).
    /// </summary>
    public delegate CookieContainer GetCookieContainer();
}
