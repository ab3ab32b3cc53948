// Stands in for the MelsaTix dispatch web service: the program, and the in-process host that tests start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using MelsaTixServer.Data;

namespace MelsaTixServer
{
    public static class Program
    {
        // dotnet run --project stubs/Server -- --seed <file> --port <n> [--cert <pfx path>]
        public static int Main(string[] args)
        {
            string seed = null;
            string cert = Server.DefaultCertPath;
            int port = 5443;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--seed": seed = args[i + 1]; break;
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--cert": cert = args[i + 1]; break;
                    default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
                }
            }
            if (seed == null)
            {
                Console.Error.WriteLine("usage: --seed <file> --port <n> [--cert <pfx path>]");
                return 2;
            }

            using (var server = Server.Start(seed, port, cert, logRequests: true))
            {
                Console.WriteLine($"MelsaTix server stand-in listening on {server.BaseAddress}");
                Console.WriteLine($"certificate: {server.CertificatePath} (PEM: {server.CrtPath}); seed: {Path.GetFullPath(seed)}");
                Console.WriteLine("Ctrl+C to stop");
                var stop = new ManualResetEventSlim();
                using (PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); }))
                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); }))
                {
                    WaitHandle.WaitAny(new[] { stop.WaitHandle, server.Stopping.WaitHandle });
                }
            }
            return 0;
        }
    }

    /// <summary>Starts the stand-in in this process.</summary>
    public static class Server
    {
        public static string DefaultCertPath => Path.Combine(Path.GetTempPath(), "melsatix-server", "localhost.pfx");

        /// <summary>
        /// Loads the seed, makes or loads the certificate at certPath (PFX; a PEM .crt is written beside it), trusts it
        /// for this user (see <see cref="TrustCertificate"/>), and listens on https://localhost:port (127.0.0.1;
        /// port 0 picks a free one).
        /// </summary>
        public static RunningServer Start(string seedPath, int port, string certPath, bool logRequests = false)
        {
            certPath = Path.GetFullPath(certPath ?? DefaultCertPath);
            var state = State.Load(seedPath);
            var cert = Certificates.LoadOrCreate(certPath);
            Certificates.TrustCertificate(Certificates.CrtPath(certPath));

            var received = new ReceivedLog();
            var endpoints = new Endpoints(state, received, logRequests);
            var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions
            {
                ApplicationName = typeof(Server).Assembly.GetName().Name,
                ContentRootPath = AppContext.BaseDirectory
            });
            builder.WebHost.UseKestrelCore();
            builder.WebHost.UseKestrelHttpsConfiguration();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
            var app = builder.Build();
            app.Run(endpoints.Handle);
            app.StartAsync().GetAwaiter().GetResult();

            var address = app.Urls.First();
            var actualPort = new Uri(address).Port;
            return new RunningServer(app, state, received, actualPort, certPath);
        }

        /// <summary>Adds the PEM certificate to the CurrentUser Root store; see <see cref="Certificates.TrustCertificate"/>.</summary>
        public static bool TrustCertificate(string crtPath) => Certificates.TrustCertificate(crtPath);
    }

    public sealed class RunningServer : IDisposable
    {
        private readonly WebApplication app;
        private readonly ReceivedLog received;

        internal RunningServer(WebApplication app, State state, ReceivedLog received, int port, string certPath)
        {
            this.app = app;
            this.received = received;
            State = state;
            Port = port;
            CertificatePath = certPath;
        }

        /// <summary>https://localhost:{Port}, without a trailing slash; the app's PrimaryUrl.</summary>
        public string BaseAddress => $"https://localhost:{Port}";
        public int Port { get; }
        public State State { get; }
        public string CertificatePath { get; }
        public string CrtPath => Certificates.CrtPath(CertificatePath);

        /// <summary>Cancelled when the host begins to stop.</summary>
        public CancellationToken Stopping => app.Lifetime.ApplicationStopping;

        /// <summary>A copy of every request received so far (except /_received and /_push), oldest first.</summary>
        public IReadOnlyList<ReceivedRequest> Received => received.Snapshot();

        private bool stopped;

        public void Stop()
        {
            if (!stopped)
            {
                stopped = true;
                app.StopAsync().GetAwaiter().GetResult();
            }
        }

        public void Dispose()
        {
            Stop();
            ((IDisposable)app).Dispose();
        }
    }

    public class ReceivedRequest
    {
        public DateTime Time { get; set; }
        public string Method { get; set; }
        public string Path { get; set; }
        public string Query { get; set; }
        public string Body { get; set; }
    }

    internal class ReceivedLog
    {
        private readonly List<ReceivedRequest> items = new List<ReceivedRequest>();

        public void Add(ReceivedRequest r)
        {
            lock (items)
            {
                items.Add(r);
            }
        }

        public List<ReceivedRequest> Snapshot()
        {
            lock (items)
            {
                return items.ToList();
            }
        }
    }
}
