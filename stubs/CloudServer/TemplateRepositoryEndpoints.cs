// Stand-in for the SiriusCAD cloud web service, not the real service: FB coded and LN template repositories
// (api/fbcodedtemplaterepository, api/lntemplaterepository).
using System;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel;
using Elbetix.SiriusCAD.Cloud.Common;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CloudServer
{
    /// <summary>
    /// Info, list and template XML (text/xml) of the FB coded and LN template repositories defined in the companies.
    /// </summary>
    public static class TemplateRepositoryEndpoints
    {
        public static void Map(WebApplication app, DataStore data, TemplateFolder folder)
        {
            const string fbRoute = "/api/fbcodedtemplaterepository/{repositoryId:guid}";

            app.MapGet(fbRoute, (Guid repositoryId) => JsonResponses.Run(() =>
                JsonResponses.Json(FindRepository(data, repositoryId, ReposInterface.FBCodedTemplate))));

            app.MapGet(fbRoute + "/items", (Guid repositoryId) => JsonResponses.Run(() =>
                JsonResponses.Json(folder.GetFBCodedTemplates(FindRepository(data, repositoryId, ReposInterface.FBCodedTemplate)))));

            app.MapGet(fbRoute + "/items/{id:guid}", (Guid repositoryId, Guid id) => JsonResponses.Run(() =>
            {
                FindRepository(data, repositoryId, ReposInterface.FBCodedTemplate);
                return Template(folder.FindFBCodedTemplate(repositoryId, id), id);
            }));

            const string lnRoute = "/api/lntemplaterepository/{repositoryId:guid}";

            app.MapGet(lnRoute, (Guid repositoryId) => JsonResponses.Run(() =>
                JsonResponses.Json(FindRepository(data, repositoryId, ReposInterface.LNTemplate))));

            app.MapGet(lnRoute + "/items", (Guid repositoryId) => JsonResponses.Run(() =>
                JsonResponses.Json(folder.GetLNTemplates(FindRepository(data, repositoryId, ReposInterface.LNTemplate)))));

            app.MapGet(lnRoute + "/items/{id:guid}", (Guid repositoryId, Guid id) => JsonResponses.Run(() =>
            {
                FindRepository(data, repositoryId, ReposInterface.LNTemplate);
                return Template(folder.FindLNTemplate(repositoryId, id), id);
            }));
        }

        private static AmRepositoryInfo FindRepository(DataStore data, Guid repositoryId, ReposInterface reposInterface)
        {
            AmRepositoryInfo info = data.FindRepository(repositoryId, reposInterface);
            if (info == null)
            {
                throw new StoreException(StatusCodes.Status404NotFound, $"{reposInterface} repository {repositoryId} not found");
            }
            return info;
        }

        private static IResult Template(byte[] content, Guid id)
        {
            if (content == null)
            {
                return JsonResponses.Error(StatusCodes.Status404NotFound, $"Template {id} not found");
            }
            return Results.Bytes(content, "text/xml");
        }
    }
}
