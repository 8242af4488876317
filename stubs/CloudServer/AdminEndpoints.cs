// Stand-in for the SiriusCAD cloud web service, not the real service: roles areas, companies, users and guard keys.
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CloudServer
{
    /// <summary>
    /// api/rolesarea, api/companyrepository, api/identityrepository, api/exists, api/guardkeyrepository
    /// and api/guardkeyburndatagenerator (always refused: burn data is licence material).
    /// </summary>
    public static class AdminEndpoints
    {
        public static void Map(WebApplication app, DataStore data)
        {
            app.MapGet("/api/rolesarea", () => JsonResponses.Json(data.GetRolesAreas()));

            // компании
            app.MapGet("/api/companyrepository", () => JsonResponses.Json(data.GetCompanies()));

            app.MapPost("/api/companyrepository", (HttpRequest request) => JsonResponses.RunAsync(async () =>
            {
                AmCompany company = await JsonResponses.ReadAsync<AmCompany>(request).ConfigureAwait(false);
                return JsonResponses.Json(data.SaveCompany(company));
            }));

            app.MapDelete("/api/companyrepository/{id:int}", (int id) => JsonResponses.Run(() =>
            {
                data.DeleteCompany(id);
                return Results.Ok();
            }));

            // пользователи
            app.MapGet("/api/identityrepository", () => JsonResponses.Json(data.GetIdentities()));

            app.MapPost("/api/identityrepository", (HttpRequest request) => JsonResponses.RunAsync(async () =>
            {
                AmIdentity identity = await JsonResponses.ReadAsync<AmIdentity>(request).ConfigureAwait(false);
                return JsonResponses.Json(data.SaveIdentity(identity));
            }));

            app.MapDelete("/api/identityrepository/{id:int}", (int id) => JsonResponses.Run(() =>
            {
                data.DeleteIdentity(id);
                return Results.Ok();
            }));

            // 200 - логин занят, 404 - не найден, 422 - пустой логин
            app.MapGet("/api/exists", (string login) =>
            {
                if (string.IsNullOrEmpty(login))
                {
                    return JsonResponses.Error(StatusCodes.Status422UnprocessableEntity, "The login is empty");
                }
                return data.LoginExists(login)
                    ? Results.Ok()
                    : JsonResponses.Error(StatusCodes.Status404NotFound, $"Login '{login}' not found");
            });

            // ключи защиты
            app.MapGet("/api/guardkeyrepository", () => JsonResponses.Json(data.GetGuardKeys()));

            app.MapPost("/api/guardkeyrepository", (HttpRequest request) => JsonResponses.RunAsync(async () =>
            {
                GuardKeyParams keyParams = await JsonResponses.ReadAsync<GuardKeyParams>(request).ConfigureAwait(false);
                return JsonResponses.Json(data.SaveGuardKey(keyParams.Id, keyParams.Login, keyParams.Password));
            }));

            app.MapPost("/api/guardkeyrepository/verify", (HttpRequest request) => JsonResponses.RunAsync(async () =>
            {
                GuardKeyParams keyParams = await JsonResponses.ReadAsync<GuardKeyParams>(request).ConfigureAwait(false);
                bool? valid = data.VerifyGuardKey(keyParams.Id, keyParams.Login, keyParams.Password);
                if (valid == null)
                {
                    return JsonResponses.Error(StatusCodes.Status404NotFound, $"Guard key {keyParams.Id} not found");
                }
                if (!valid.Value)
                {
                    return JsonResponses.Error(StatusCodes.Status403Forbidden, $"Login or password of guard key {keyParams.Id} do not match");
                }
                return JsonResponses.Json(new GuardKeyVerifyResult());
            }));

            app.MapDelete("/api/guardkeyrepository/{id}", (string id) => JsonResponses.Run(() =>
            {
                if (!uint.TryParse(id, out uint keyId))
                {
                    return JsonResponses.Error(StatusCodes.Status404NotFound, $"Guard key {id} not found");
                }
                data.DeleteGuardKey(keyId);
                return Results.Ok();
            }));

            app.MapPost("/api/guardkeyburndatagenerator", () =>
                JsonResponses.Error(StatusCodes.Status403Forbidden, "Burn data is licence material and is not given out"));
        }
    }
}
