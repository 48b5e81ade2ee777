/*
 * Hosts a Kestrel web server on the loopback address over HTTPS and HTTP/1.1 only, passing every
 * request through OWIN into Nancy. StartServer builds a host with the certificate from
 * Delegates.GetCert. It starts from START_PORT and moves to the next port each time starting
 * throws an IOException. The mHost field is the shared state: StartServer does nothing while it is
 * set, and StopServer and Dispose stop it, dispose it and clear it so a later start can build a
 * new host.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;

using Nancy.Owin;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;

using Serilog;

namespace callaTix
{
    public class Server : IDisposable
    {
        /// <summary>
        /// First port tried; the Kestrel listener for attempt n uses START_PORT + n, so the third
        /// attempt (port = 2) listens on 60502.
        /// </summary>
        public const int START_PORT = 60500;
        IWebHost mHost = null;

        public void StartServer()
        {
            // Guard so a second call does not build another host while one is live.
            if (mHost != null)
                return;

            X509Certificate2 certificate = Delegates.GetCert();
            Boolean Retry = true;
            int port = 0;
            // The loop ends only when Start succeeds; an exception other than IOException from the
            // retry below leaves StartServer.
            do
            {
                mHost = new WebHostBuilder().UseKestrel(ConfigureKestrel(port + START_PORT, certificate))
                                            .UseContentRoot(Directory.GetCurrentDirectory())
                                            .UseStartup<Startup>()
                                            .UseUrls("https://localhost:" + port)
                                            .Build();

                try
                {
                    mHost.Start();
                    Retry = false;
                }
                catch (IOException)
                {
                    // An IOException is treated as the port being taken: the failed host is
                    // disposed and the next port is tried.
                    mHost.Dispose();
                    port++;
                }
                catch (Exception ex)
                {
                    // Other start errors are logged and the same host is started once more; an
                    // IOException from that retry moves on to the next port.
                    Log.Error("Port running error - " + ex.ToString());
                    
                    try
                    {
                        mHost.Start();
                        Retry = false;
                    }
                    catch (IOException)
                    {
                        mHost.Dispose();
                        port++;
                    }
                }
            } while (Retry);

            Log.Information("mileVio is running on port " + (port + START_PORT));
        }

        public void StopServer()
        {
            if (mHost != null)
            {
                // Blocks until the host has stopped, then clears the field so StartServer can run
                // again.
                mHost.StopAsync().Wait();
                mHost.Dispose();
                mHost = null;
            }
        }

        private class Startup
        {
            public void Configure(IApplicationBuilder app)
            {
                app.UseOwin(x => x.UseNancy());
            }
        }
        private static Action<KestrelServerOptions> ConfigureKestrel(int port, X509Certificate2 certificate)
        {
            return options =>
            {
                options.Limits.MaxConcurrentConnections = 100;
                options.Limits.MaxConcurrentUpgradedConnections = 100;
                // Listens on the loopback address only, so only the local machine can connect,
                // using HTTPS with the given certificate.
                options.Listen(IPAddress.Loopback, port, ListenOptions =>
                { ListenOptions.Protocols = HttpProtocols.Http1; ListenOptions.UseHttps(certificate); });
            };
        }

        public void Dispose()
        {
            if (mHost != null)
                StopServer();
        }
    }
}
