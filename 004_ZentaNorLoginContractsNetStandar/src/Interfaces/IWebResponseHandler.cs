/*
 * Callback that receives an HttpResponseMessage to act on.
 */
using System.Net.Http;

namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IWebResponseHandler
    {
        void Handle(HttpResponseMessage message);
    }
}
