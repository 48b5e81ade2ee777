using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses;
using System.Security;
using System.Security.Principal;
using Serilog;
using System.Net.Http;
using Newtonsoft.Json;
using Nancy.Security;

namespace callaTix
{
    public sealed partial class DocumentModule : NancyModule
    {
    }
}
