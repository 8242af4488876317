// Stand-in for the SiriusCAD cloud web service, not the real service: CDU repositories (api/cdurepository).
using System;
using System.IO;
using System.Threading.Tasks;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel;
using Elbetix.SiriusCAD.Cloud.Common;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CloudServer
{
    /// <summary>
    /// One CDU repository per CDU repository defined in a company: info, list, manifest / cdu download,
    /// multipart upload (parts "manifest" and "cdu") and delete.
    /// </summary>
    public static class CduRepositoryEndpoints
    {
        public static void Map(WebApplication app, DataStore data, CduRepositoryStore store)
        {
            const string repositoryRoute = "/api/cdurepository/{repositoryId:guid}";

            app.MapGet(repositoryRoute, (Guid repositoryId) => JsonResponses.Run(() =>
                JsonResponses.Json(FindRepository(data, repositoryId))));

            app.MapGet(repositoryRoute + "/items", (Guid repositoryId) => JsonResponses.Run(() =>
            {
                FindRepository(data, repositoryId);
                return JsonResponses.Json(store.GetItems(repositoryId));
            }));

            app.MapGet(repositoryRoute + "/items/{typeId:guid}/{part}", (Guid repositoryId, Guid typeId, string part) => JsonResponses.Run(() =>
            {
                FindRepository(data, repositoryId);
                CduItem item = store.Find(repositoryId, typeId);
                if (item == null || (part != "manifest" && part != "cdu"))
                {
                    return JsonResponses.Error(StatusCodes.Status404NotFound, $"Code unit {typeId} / {part} not found");
                }
                return Results.Bytes(part == "manifest" ? item.Manifest : item.Cdu, "application/octet-stream");
            }));

            app.MapPut(repositoryRoute + "/items", (Guid repositoryId, HttpRequest request) => JsonResponses.RunAsync(async () =>
            {
                FindRepository(data, repositoryId);
                if (!request.HasFormContentType)
                {
                    return JsonResponses.Error(StatusCodes.Status400BadRequest, "multipart/form-data expected");
                }
                IFormCollection form = await request.ReadFormAsync().ConfigureAwait(false);
                IFormFile manifest = form.Files.GetFile("manifest");
                IFormFile cdu = form.Files.GetFile("cdu");
                if (manifest == null || cdu == null)
                {
                    return JsonResponses.Error(StatusCodes.Status400BadRequest, "The parts 'manifest' and 'cdu' are expected");
                }
                store.Put(repositoryId, await ReadAllAsync(manifest).ConfigureAwait(false), await ReadAllAsync(cdu).ConfigureAwait(false));
                return Results.Ok();
            }));

            app.MapDelete(repositoryRoute + "/items/{typeId:guid}", (Guid repositoryId, Guid typeId) => JsonResponses.Run(() =>
            {
                FindRepository(data, repositoryId);
                store.Delete(repositoryId, typeId);
                return Results.Ok();
            }));
        }

        private static AmRepositoryInfo FindRepository(DataStore data, Guid repositoryId)
        {
            AmRepositoryInfo info = data.FindRepository(repositoryId, ReposInterface.CDU);
            if (info == null)
            {
                throw new StoreException(StatusCodes.Status404NotFound, $"CDU repository {repositoryId} not found");
            }
            return info;
        }

        private static async Task<byte[]> ReadAllAsync(IFormFile file)
        {
            using (var stream = new MemoryStream())
            {
                await file.CopyToAsync(stream).ConfigureAwait(false);
                return stream.ToArray();
            }
        }
    }
}
