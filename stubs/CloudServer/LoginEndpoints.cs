// Stand-in for the SiriusCAD cloud web service, not the real service: sign-in (POST login).
using System.Text;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CloudServer
{
    /// <summary>
    /// POST login: AmCredentials of an account → a token as plain text; wrong or unknown credentials → 401.
    /// </summary>
    public static class LoginEndpoints
    {
        public static void Map(WebApplication app, DataStore data)
        {
            app.MapPost("/login", (HttpRequest request) => JsonResponses.RunAsync(async () =>
            {
                AmCredentials credentials = await JsonResponses.ReadAsync<AmCredentials>(request).ConfigureAwait(false);
                string token = data.SignIn(credentials.login, credentials.password, credentials.duration);
                if (token == null)
                {
                    return JsonResponses.Error(StatusCodes.Status401Unauthorized, "Wrong login or password");
                }
                return Results.Text(token, "text/plain", Encoding.UTF8);
            }));
        }
    }
}
