// Stand-in for the SiriusCAD cloud web service, not the real service: builds the stand-in web application.
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CloudServer
{
    /// <summary>
    /// The stand-in server: in-memory stores and the endpoints of the cloud web service that the Net clients call.
    /// Listens on 127.0.0.1 only. A test can start it in-process:
    /// <c>var app = ServerApp.Create(new[] { "--urls", "http://127.0.0.1:0", "--FirstLogin", "user", "--FirstPassword", "pass" });
    /// await app.StartAsync();</c> and read the bound address from <c>app.Urls</c>.
    /// </summary>
    public static class ServerApp
    {
        private const string IdentityIdItem = "CloudServer.IdentityId";

        /// <param name="args">Command line: --urls, --FirstLogin, --FirstPassword, --Version, --TemplateDir.</param>
        public static WebApplication Create(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory
            });

            ServerSettings settings = ServerSettings.Load(builder.Configuration);
            builder.WebHost.UseUrls(settings.Urls);

            var data = new DataStore();
            int? firstIdentityId = FirstAccount.Create(data, settings.FirstLogin, settings.FirstPassword);

            WebApplication app = builder.Build();
            if (firstIdentityId.HasValue)
            {
                app.Logger.LogInformation("First account '{Login}' created (user {Id}).", settings.FirstLogin, firstIdentityId.Value);
            }

            // api/* только с Bearer-токеном или Basic login:password учётной записи
            app.Use(async (context, next) =>
            {
                if (context.Request.Path.StartsWithSegments("/api"))
                {
                    int? identityId = data.Authenticate(context.Request.Headers.Authorization.ToString());
                    if (identityId == null)
                    {
                        await JsonResponses.Error(StatusCodes.Status401Unauthorized, "Not signed in").ExecuteAsync(context).ConfigureAwait(false);
                        return;
                    }
                    context.Items[IdentityIdItem] = identityId.Value;
                }
                await next(context).ConfigureAwait(false);
            });

            LoginEndpoints.Map(app, data);
            InfoEndpoints.Map(app, data, settings);
            AdminEndpoints.Map(app, data);
            CduRepositoryEndpoints.Map(app, data, new CduRepositoryStore());
            TemplateRepositoryEndpoints.Map(app, data, new TemplateFolder(settings.TemplateDir));
            GeneratorEndpoints.Map(app, "/api/iedgenerator", new GeneratorTaskStore("IED code generator"));
            GeneratorEndpoints.Map(app, "/api/cdugenerator", new GeneratorTaskStore("Code unit generator"));
            DaidEndpoints.Map(app);

            return app;
        }

        /// <summary>
        /// Id of the identity that signed the request in.
        /// </summary>
        public static int CallerId(HttpContext context)
        {
            return (int)context.Items[IdentityIdItem];
        }
    }
}
