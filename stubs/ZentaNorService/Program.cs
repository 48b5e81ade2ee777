// Stand-in for the ZentaNor sign-in service and REST API, written for this project.
// Program: builds the one Kestrel app that answers both https://localhost/ (sign-in page) and
// https://api.localhost/ (REST API). Address, port, certificate and data file come from
// ZentaNorService.settings.json, overridable on the command line (--urls ..., --ZentaNor:DataFile ...).
// Tests start it in-process with Program.Start(args) / Program.BuildApp(args) and stop it with StopAsync.

using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration.Json;

namespace ZentaNorService;

public static partial class Program
{
    /// <summary>Name of the settings file beside the program (lowest-priority configuration).</summary>
    public const string SettingsFileName = "ZentaNorService.settings.json";

    public static async Task Main(string[] args)
    {
        var app = BuildApp(args);
        await app.RunAsync();
    }

    /// <summary>Builds and starts the service; stop it with <c>await app.StopAsync()</c> and <c>DisposeAsync()</c>.</summary>
    public static WebApplication Start(params string[] args)
    {
        var app = BuildApp(args);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    /// <summary>
    /// Builds the service without starting it; it serves the data file named by ZentaNor:DataFile.
    /// After start, <c>app.Urls</c> holds the addresses it listens on (useful with --urls https://127.0.0.1:0).
    /// </summary>
    public static WebApplication BuildApp(string[] args)
    {
        var contentRoot = AppContext.BaseDirectory;
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args ?? Array.Empty<string>(),
            ContentRootPath = contentRoot,
            ApplicationName = typeof(Program).Assembly.GetName().Name
        });

        // Defaults beside the program, below every other source (environment, command line).
        var settings = new JsonConfigurationSource { Path = Path.Combine(contentRoot, SettingsFileName), Optional = true };
        settings.ResolveFileProvider();
        builder.Configuration.Sources.Insert(0, settings);

        var dataFile = builder.Configuration["ZentaNor:DataFile"] ?? "zentanor.json";
        var state = ServiceState.Load(Path.IsPathRooted(dataFile) ? dataFile : Path.Combine(contentRoot, dataFile));

        builder.Services.AddSingleton(state);

        var app = builder.Build();
        var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("ZentaNorService");

        // The program joins "https://api.localhost/" and "/v1/OAuth" into "//v1/OAuth"; read such paths as a server would.
        app.Use((context, next) =>
        {
            var path = context.Request.Path.Value;
            if (path != null && path.Contains("//", StringComparison.Ordinal))
            {
                context.Request.Path = new PathString(Regex.Replace(path, "/{2,}", "/"));
            }

            return next(context);
        });

        app.Use(async (context, next) =>
        {
            await next(context);
            log.LogInformation("{Method} {Host}{Path} -> {Status}", context.Request.Method, context.Request.Host, context.Request.Path, context.Response.StatusCode);
        });

        app.UseRouting();

        app.MapSignIn();
        app.MapUsers();
        MapMoreEndpoints(app);

        return app;
    }

    /// <summary>
    /// Hook for endpoints in files of their own: e.g. Documents.cs implements
    /// <c>static partial void MapMoreEndpoints(WebApplication app) => app.MapDocuments();</c>
    /// inside <c>public static partial class Program</c>.
    /// </summary>
    static partial void MapMoreEndpoints(WebApplication app);
}
