// Stand-in for the SiriusCAD cloud web service, not the real service: settings of the stand-in server.
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;

namespace CloudServer
{
    /// <summary>
    /// Settings of the stand-in server, from appsettings.json or the command line
    /// (--urls, --FirstLogin, --FirstPassword, --Version, --TemplateDir).
    /// </summary>
    public class ServerSettings
    {
        public const string DefaultUrls = "http://127.0.0.1:5080";

        /// <summary>Addresses to listen on, separated by ';'; only 127.0.0.1 is allowed.</summary>
        public string Urls { get; private set; }

        /// <summary>Login of the first account created at start (none when empty).</summary>
        public string FirstLogin { get; private set; }

        /// <summary>Password of the first account.</summary>
        public string FirstPassword { get; private set; }

        /// <summary>Version text answered by api/info/versioninfo.</summary>
        public string Version { get; private set; }

        /// <summary>Folder of the template repositories: &lt;folder&gt;/&lt;repositoryId&gt;/*.s4l | *.lnt.</summary>
        public string TemplateDir { get; private set; }

        public static ServerSettings Load(IConfiguration configuration)
        {
            var settings = new ServerSettings
            {
                Urls = configuration["urls"],
                FirstLogin = configuration["FirstLogin"] ?? string.Empty,
                FirstPassword = configuration["FirstPassword"] ?? string.Empty,
                Version = configuration["Version"] ?? string.Empty,
                TemplateDir = configuration["TemplateDir"] ?? string.Empty
            };

            if (string.IsNullOrWhiteSpace(settings.Urls))
            {
                settings.Urls = DefaultUrls;
            }

            foreach (string url in settings.Urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || uri.Host != "127.0.0.1")
                {
                    throw new ArgumentException($"The stand-in server listens on 127.0.0.1 only, not on '{url}'.");
                }
            }

            return settings;
        }
    }
}
