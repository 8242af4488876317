// Stand-in for the SiriusCAD cloud web service, not the real service: available resources and version info.
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CloudServer
{
    /// <summary>
    /// api/info/availableresources (computed from the caller's identity) and api/info/versioninfo (a setting).
    /// </summary>
    public static class InfoEndpoints
    {
        public static void Map(WebApplication app, DataStore data, ServerSettings settings)
        {
            app.MapGet("/api/info/availableresources", (HttpContext context) =>
                JsonResponses.Run(() => JsonResponses.Json(data.GetAvailableResources(ServerApp.CallerId(context)))));

            app.MapGet("/api/info/versioninfo", () =>
                JsonResponses.Json(new AmVersionInfo { CADLibVersion = settings.Version }));
        }
    }
}
