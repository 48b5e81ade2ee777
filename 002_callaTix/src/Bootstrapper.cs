/*
 * Sets up the Nancy host by registering the Json.NET body deserializer and serializer in the
 * container and enabling CORS on the pipelines at startup.
 */
using Nancy;
using Nancy.Serialization.JsonNet;
using Serilog;

namespace callaTix
{
    public class Bootstrapper : DefaultNancyBootstrapper
    {
        protected override void ConfigureApplicationContainer(Nancy.TinyIoc.TinyIoCContainer container)
        {
            base.ConfigureApplicationContainer(container);
            container.Register<JsonNetBodyDeserializer>();
            container.Register<JsonNetSerializer>();
        }

        protected override void ApplicationStartup(Nancy.TinyIoc.TinyIoCContainer container, Nancy.Bootstrapper.IPipelines pipelines)
        {
            base.ApplicationStartup(container, pipelines);
            // Runs after the base startup has configured the pipelines.
            pipelines.EnableCORS();
        }
    }
}
