using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elbetix.SiriusCAD.Cloud.Client.Substitution;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Elbetix.SiriusCAD.Cloud.Client.Tests
{
    /// <summary>
    /// The stand-in cloud server, started once in-process for every test class of the collection, with a first
    /// account and a template folder; <see cref="Token"/> is that account's sign-in token.
    /// </summary>
    public sealed class CloudServerFixture : IAsyncLifetime
    {
        public const string Login = "alice";
        public const string Password = "alice-secret";
        public const string ServerVersion = "SiriusCAD cloud 9.0.7-test";

        private WebApplication _app;

        public string TemplateDir { get; } = TempDir.Create();

        /// <summary>Base URI of the server, ending with '/'.</summary>
        public string BaseUri { get; private set; }

        public string Token { get; private set; }

        public async Task InitializeAsync()
        {
            // Port 0 lets the OS pick a free port, so the real address is known only after
            // StartAsync. Log level Warning keeps test output quiet.
            _app = CloudServer.ServerApp.Create(new[]
            {
                "--urls", "http://127.0.0.1:0", "--FirstLogin", Login, "--FirstPassword", Password,
                "--Version", ServerVersion, "--TemplateDir", TemplateDir, "--Logging:LogLevel:Default", "Warning"
            });
            await _app.StartAsync();
            BaseUri = _app.Urls.First().TrimEnd('/') + "/";

            // The sign-in runs with no substitution file, so the factory builds a Net client that
            // reaches this server.
            using (new NoSubstitution())
            {
                Token = await LoginClientFactory.CreateInstance(null, BaseUri).LoginEmployeeAsync(CancellationToken.None, Login, Password, null);
            }
        }

        /// <summary>Sets a Bearer header with the first account's token on a client made by a factory.</summary>
        public T Authorized<T>(T client)
        {
            ((IWEBServiceClient)client).AuthHeaderProvider = new BearerAuthHeaderProvider(Token);
            // The same instance is returned so that the call can wrap a factory call. The cast
            // throws if the client is not an IWEBServiceClient.
            return client;
        }

        public async Task DisposeAsync()
        {
            // The server stops before the template folder it reads from is deleted.
            await _app.StopAsync();
            await _app.DisposeAsync();
            TempDir.Delete(TemplateDir);
        }
    }

    /// <summary>
    /// Every class marked with [Collection(Name)] shares one fixture instance, so the server starts
    /// once and the test classes never run in parallel.
    /// </summary>
    [CollectionDefinition(Name)]
    public sealed class CloudServerCollection : ICollectionFixture<CloudServerFixture>
    {
        public const string Name = "Stand-in cloud server";
    }

    /// <summary>
    /// Base of the test classes that talk to the stand-in server: no substitution file while a test runs,
    /// so that the factories build Net clients.
    /// </summary>
    [Collection(CloudServerCollection.Name)]
    public abstract class CloudServerTests : IDisposable
    {
        protected static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// Field initializers run before the constructor, so the substitution path is redirected
        /// for the whole life of the test.
        /// </summary>
        private readonly NoSubstitution _noSubstitution = new NoSubstitution();
        private readonly List<string> _dirs = new List<string>();

        protected CloudServerTests(CloudServerFixture server)
        {
            Server = server;
        }

        protected CloudServerFixture Server { get; }

        /// <summary>A new empty temp folder, deleted after the test.</summary>
        protected string NewDir()
        {
            string dir = TempDir.Create();
            _dirs.Add(dir);
            return dir;
        }

        public void Dispose()
        {
            _noSubstitution.Dispose();
            _dirs.ForEach(TempDir.Delete);
        }
    }

    /// <summary>Points <see cref="DesignSubst.FilePath"/> at a file that does not exist until disposed.</summary>
    internal sealed class NoSubstitution : IDisposable
    {
        /// <summary>
        /// This is captured in a field initializer, before the constructor body replaces the path.
        /// Nested instances must be disposed in reverse order to restore the right path.
        /// </summary>
        private readonly string _oldPath = DesignSubst.FilePath;

        public NoSubstitution()
        {
            // The random folder is never created, so the file cannot exist, and each instance gets
            // a new name.
            DesignSubst.FilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "DesignSubst.xml");
        }

        public void Dispose() => DesignSubst.FilePath = _oldPath;
    }

    internal static class TempDir
    {
        public static string Create() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public static string Write(string dir, string relativePath, string content)
        {
            // Relative paths are written with '/', e.g. "logic/breaker.st" creates the "logic"
            // folder first.
            string path = Path.Combine(dir, relativePath.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// IOException, which includes DirectoryNotFoundException, is swallowed so that a missing
        /// or locked folder does not fail a test. Other exceptions still propagate.
        /// </summary>
        public static void Delete(string dir)
        {
            try
            {
                Directory.Delete(dir, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// A tiny local HTTP server whose answers a test writes itself, for answers the stand-in server never gives.
    /// </summary>
    internal sealed class LocalListener : IAsyncDisposable
    {
        private readonly WebApplication _app;

        private LocalListener(WebApplication app)
        {
            _app = app;
        }

        public string BaseUri => _app.Urls.First().TrimEnd('/') + "/";

        /// <summary>
        /// Routes are mapped before StartAsync, so they exist before the first request.
        /// </summary>
        public static async Task<LocalListener> StartAsync(Action<WebApplication> map)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            WebApplication app = builder.Build();
            map(app);
            await app.StartAsync();
            return new LocalListener(app);
        }

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }
}
