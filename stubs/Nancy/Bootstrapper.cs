// Stand-in for Nancy written for this project: bootstrapper, pipelines and the TinyIoC container.
using System;
using System.Collections.Generic;
using Nancy.Bootstrapper;
using Nancy.TinyIoc;

namespace Nancy
{
    /// <summary>The one subclass found in the loaded assemblies (or this class) is used at startup.</summary>
    public class DefaultNancyBootstrapper
    {
        protected virtual void ConfigureApplicationContainer(TinyIoCContainer container)
        {
        }

        protected virtual void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
        }

        internal IPipelines Initialise()
        {
            var container = new TinyIoCContainer();
            ConfigureApplicationContainer(container);
            var pipelines = new Pipelines();
            ApplicationStartup(container, pipelines);
            return pipelines;
        }
    }

    /// <summary>Hooks run before routing; the first one returning a Response answers the request instead of a route.</summary>
    public class BeforePipeline
    {
        internal readonly List<Func<NancyContext, Response>> Items = new List<Func<NancyContext, Response>>();

        public void AddItemToStartOfPipeline(Func<NancyContext, Response> item) => Items.Insert(0, item);
    }

    /// <summary>Hooks run after the response is made (also after a BeforeRequest short-circuit), in order.</summary>
    public class AfterPipeline
    {
        internal readonly List<Action<NancyContext>> Items = new List<Action<NancyContext>>();

        public void AddItemToEndOfPipeline(Action<NancyContext> item) => Items.Add(item);
    }
}

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
        BeforePipeline BeforeRequest { get; }

        AfterPipeline AfterRequest { get; }
    }

    internal sealed class Pipelines : IPipelines
    {
        public BeforePipeline BeforeRequest { get; } = new BeforePipeline();

        public AfterPipeline AfterRequest { get; } = new AfterPipeline();
    }
}

namespace Nancy.TinyIoc
{
    /// <summary>Registering does nothing; nothing is resolved from it.</summary>
    public sealed class TinyIoCContainer
    {
        public void Register<RegisterType>() where RegisterType : class
        {
        }
    }
}
