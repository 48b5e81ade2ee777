// Stand-in for Nancy written for this project: NancyModule and its route table.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Nancy
{
    /// <summary>
    /// A module registers routes in its constructor. A new instance is made for each request, and its
    /// Context is set before a handler runs.
    /// </summary>
    public abstract class NancyModule
    {
        internal readonly List<Route> Routes = new List<Route>();

        protected NancyModule() : this("")
        {
        }

        protected NancyModule(string modulePath)
        {
            ModulePath = modulePath ?? "";
        }

        public string ModulePath { get; }

        public NancyContext Context { get; set; }

        public Request Request => Context?.Request;

        public ResponseFormatter Response => new ResponseFormatter();

        /// <summary>
        /// The name argument is ignored here and in each other Get, Post and Delete overload,
        /// whereas Nancy keeps it as the route's name.
        /// </summary>
        public void Get(string path, Func<dynamic, object> action, Func<NancyContext, bool> condition = null, string name = null)
            => Add("GET", path, condition, Wrap(action));

        public void Get(string path, Func<dynamic, Task<object>> action, Func<NancyContext, bool> condition = null, string name = null)
            => Add("GET", path, condition, Wrap(action));

        public void Post(string path, Func<dynamic, object> action, Func<NancyContext, bool> condition = null, string name = null)
            => Add("POST", path, condition, Wrap(action));

        public void Post(string path, Func<dynamic, Task<object>> action, Func<NancyContext, bool> condition = null, string name = null)
            => Add("POST", path, condition, Wrap(action));

        public void Delete(string path, Func<dynamic, object> action, Func<NancyContext, bool> condition = null, string name = null)
            => Add("DELETE", path, condition, Wrap(action));

        public void Delete(string path, Func<dynamic, Task<object>> action, Func<NancyContext, bool> condition = null, string name = null)
            => Add("DELETE", path, condition, Wrap(action));

        private static Func<object, CancellationToken, Task<object>> Wrap(Func<object, object> action)
            => (args, cancel) => Task.FromResult(action(args));

        private static Func<object, CancellationToken, Task<object>> Wrap(Func<object, Task<object>> action)
            => (args, cancel) => action(args);

        private void Add(string method, string path, Func<NancyContext, bool> condition, Func<object, CancellationToken, Task<object>> handler)
            => Routes.Add(new Route(method, ModulePath.TrimEnd('/') + "/" + (path ?? "").TrimStart('/'), condition, handler));
    }

    internal sealed class Route
    {
        public Route(string method, string path, Func<NancyContext, bool> condition, Func<object, CancellationToken, Task<object>> handler)
        {
            Method = method;
            Path = path;
            Condition = condition;
            Handler = handler;
        }

        public string Method { get; }

        public string Path { get; }

        public Func<NancyContext, bool> Condition { get; }

        public Func<object, CancellationToken, Task<object>> Handler { get; }
    }
}
