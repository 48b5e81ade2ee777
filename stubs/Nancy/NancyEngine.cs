// Stand-in for Nancy written for this project: UseNancy and the request engine (hooks, routing, writing the response).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Nancy.Bootstrapper;
using Newtonsoft.Json;

namespace Nancy.Owin
{
    public static class NancyOwinExtensions
    {
        /// <summary>
        /// Adds Nancy as the OWIN middleware. The bootstrapper is the subclass of DefaultNancyBootstrapper found in the
        /// loaded assemblies; the modules are every non-abstract NancyModule subclass found there.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Action<Func<Func<IDictionary<string, object>, Task>, Func<IDictionary<string, object>, Task>>> UseNancy(
            this Action<Func<Func<IDictionary<string, object>, Task>, Func<IDictionary<string, object>, Task>>> builder)
        {
            var engine = new NancyEngine(Assembly.GetCallingAssembly());
            builder(next => engine.HandleAsync);
            return builder;
        }
    }
}

namespace Nancy
{
    internal sealed class NancyEngine
    {
        private static readonly ConcurrentDictionary<string, Template> Templates = new ConcurrentDictionary<string, Template>();

        private readonly IPipelines pipelines;
        private readonly Type[] moduleTypes;

        public NancyEngine(Assembly callingAssembly)
        {
            Type[] types = AppDomain.CurrentDomain.GetAssemblies()
                .Concat(new[] { Assembly.GetEntryAssembly(), callingAssembly })
                .Where(a => a != null && !a.IsDynamic)
                .Distinct()
                .Where(a => a == typeof(NancyEngine).Assembly || a.GetReferencedAssemblies().Any(r => r.Name == typeof(NancyEngine).Assembly.GetName().Name))
                .SelectMany(LoadableTypes)
                .ToArray();

            Type bootstrapperType = types.FirstOrDefault(t => !t.IsAbstract && t.IsSubclassOf(typeof(DefaultNancyBootstrapper)))
                                    ?? typeof(DefaultNancyBootstrapper);
            pipelines = ((DefaultNancyBootstrapper)Activator.CreateInstance(bootstrapperType, true)).Initialise();
            moduleTypes = types.Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(NancyModule))).ToArray();
        }

        public async Task HandleAsync(IDictionary<string, object> env)
        {
            CancellationToken cancel = env.TryGetValue("owin.CallCancelled", out object token) && token is CancellationToken ct ? ct : CancellationToken.None;
            Response response;
            try
            {
                var context = new NancyContext { Request = await Request.FromOwinAsync(env, cancel) };
                foreach (Func<NancyContext, Response> hook in pipelines.BeforeRequest.Items)
                {
                    context.Response = hook(context);
                    if (context.Response != null)
                        break;
                }
                if (context.Response == null)
                    context.Response = await RouteAsync(context, cancel);
                foreach (Action<NancyContext> hook in pipelines.AfterRequest.Items)
                    hook(context);
                response = context.Response;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Nancy: {env["owin.RequestMethod"]} {env["owin.RequestPath"]} failed: {ex.GetType().FullName}: {ex.Message}");
                // Any exception in hooks or routing gives a bare 500 with no body and skips the
                // AfterRequest hooks; Nancy would run its OnError hooks and answer through its
                // status code handlers instead.
                response = new Response { StatusCode = HttpStatusCode.InternalServerError };
            }

            env["owin.ResponseStatusCode"] = (int)response.StatusCode;
            if (!string.IsNullOrEmpty(response.ReasonPhrase))
                env["owin.ResponseReasonPhrase"] = response.ReasonPhrase;
            var headers = (IDictionary<string, string[]>)env["owin.ResponseHeaders"];
            if (response.ContentType != null)
                headers["Content-Type"] = new[] { response.ContentType };
            foreach (KeyValuePair<string, string> header in response.Headers)
                headers[header.Key] = new[] { header.Value };
            response.Contents?.Invoke((Stream)env["owin.ResponseBody"]);
        }

        /// <summary>
        /// The first route (modules in discovery order, routes in registration order) whose method and path match
        /// and whose condition holds answers. A path not starting with '/' was url-encoded by a BeforeRequest hook
        /// and is decoded back before matching.
        /// </summary>
        private async Task<Response> RouteAsync(NancyContext context, CancellationToken cancel)
        {
            string path = context.Request.Url.Path ?? "/";
            if (!path.StartsWith("/", StringComparison.Ordinal))
                path = HttpUtility.UrlDecode(path);
            string[] segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Replace("%2F", "/").Replace("%2f", "/")) // the server leaves an encoded '/' encoded
                .ToArray();

            // The first matching route wins here; Nancy instead scores all matching routes and
            // picks the most specific one, so a literal segment beats a capture whatever the
            // registration order.
            foreach (Type moduleType in moduleTypes)
            {
                // Modules are made with their parameterless constructor on every request; Nancy
                // resolves them from its container, which can inject constructor arguments.
                var module = (NancyModule)Activator.CreateInstance(moduleType, true);
                module.Context = context;
                foreach (Route route in module.Routes)
                {
                    if (!route.Method.Equals(context.Request.Method, StringComparison.OrdinalIgnoreCase))
                        continue;
                    DynamicDictionary captures = Templates.GetOrAdd(route.Path, p => new Template(p)).Match(segments);
                    if (captures == null || !ConditionHolds(route, context))
                        continue;
                    return ToResponse(await Unwrap(await route.Handler(captures, cancel)));
                }
            }

            return context.Request.Method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase)
                ? new Response { StatusCode = HttpStatusCode.OK, ContentType = null }
                : new Response { StatusCode = HttpStatusCode.NotFound };
        }

        // A condition that throws (e.g. .Trim() on an absent form field) counts as not holding.
        private static bool ConditionHolds(Route route, NancyContext context)
        {
            try
            {
                return route.Condition == null || route.Condition(context);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // A plain Func<dynamic, object> handler may still hand back a Task (e.g. args => SomeAsyncMethod(args)).
        private static async Task<object> Unwrap(object result)
        {
            if (!(result is Task task))
                return result;
            await task;
            for (Type type = task.GetType(); type != null && type != typeof(Task); type = type.BaseType)
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
                    return type.GetGenericArguments()[0].Name == "VoidTaskResult" ? null : type.GetProperty("Result").GetValue(task);
            }
            return null;
        }

        private static Response ToResponse(object result)
        {
            switch (result)
            {
                case Response response:
                    return response;
                case HttpStatusCode statusCode:
                    return statusCode;
                case string text:
                    return text;
                default:
                    // Any other result is written as JSON with Newtonsoft.Json default settings
                    // whatever the Accept header asks; Nancy would negotiate the response format.
                    byte[] json = new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(result));
                    return new Response { ContentType = "application/json; charset=utf-8", Contents = s => s.Write(json, 0, json.Length) };
            }
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }

        /// <summary>A route path such as "/document/{doc}|{num:int}|{ver:int}/isopen", matched segment by segment.</summary>
        private sealed class Template
        {
            private static readonly Regex Capture = new Regex(@"\{(?<name>\w+)(:(?<constraint>\w+))?\}", RegexOptions.Compiled);

            private readonly Regex[] segments;
            private readonly HashSet<string> intCaptures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public Template(string path)
            {
                segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(ToRegex).ToArray();
            }

            private Regex ToRegex(string segment)
            {
                var pattern = new StringBuilder("^");
                int last = 0;
                foreach (Match capture in Capture.Matches(segment))
                {
                    pattern.Append(Regex.Escape(segment.Substring(last, capture.Index - last)));
                    bool isInt = capture.Groups["constraint"].Value.Equals("int", StringComparison.OrdinalIgnoreCase);
                    if (isInt)
                        intCaptures.Add(capture.Groups["name"].Value);
                    pattern.Append("(?<").Append(capture.Groups["name"].Value).Append('>').Append(isInt ? @"-?\d+" : ".+").Append(')');
                    last = capture.Index + capture.Length;
                }
                pattern.Append(Regex.Escape(segment.Substring(last))).Append('$');
                return new Regex(pattern.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }

            /// <summary>The captures when every segment matches, else null.</summary>
            public DynamicDictionary Match(string[] pathSegments)
            {
                if (pathSegments.Length != segments.Length)
                    return null;
                var captures = new DynamicDictionary();
                for (int i = 0; i < segments.Length; i++)
                {
                    Match match = segments[i].Match(pathSegments[i]);
                    if (!match.Success)
                        return null;
                    foreach (Group group in match.Groups.Cast<Group>().Skip(1))
                    {
                        captures[group.Name] = intCaptures.Contains(group.Name)
                                               && int.TryParse(group.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
                            ? number
                            : (object)group.Value;
                    }
                }
                return captures;
            }
        }
    }
}
