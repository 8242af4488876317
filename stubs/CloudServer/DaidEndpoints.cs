// Stand-in for the SiriusCAD cloud web service, not the real service: DAID collection (api/daidcollection).
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CloudServer
{
    /// <summary>
    /// POST api/daidcollection: multipart part "cid" (the SCL file) → List&lt;AmDAIDCollectionItem&gt; as JSON.
    /// </summary>
    public static class DaidEndpoints
    {
        public static void Map(WebApplication app)
        {
            app.MapPost("/api/daidcollection", (HttpRequest request) => JsonResponses.RunAsync(async () =>
            {
                if (!request.HasFormContentType)
                {
                    return JsonResponses.Error(StatusCodes.Status400BadRequest, "multipart/form-data expected");
                }
                IFormCollection form = await request.ReadFormAsync().ConfigureAwait(false);
                IFormFile cid = form.Files.GetFile("cid");
                if (cid == null)
                {
                    return JsonResponses.Error(StatusCodes.Status400BadRequest, "The part 'cid' is expected");
                }

                XDocument document;
                try
                {
                    using (var stream = cid.OpenReadStream())
                    {
                        document = XDocument.Load(stream);
                    }
                }
                catch (XmlException ex)
                {
                    return JsonResponses.Error(StatusCodes.Status400BadRequest, $"{cid.FileName} is not an SCL file: {ex.Message}");
                }
                return JsonResponses.Json(DaidCollector.Collect(document));
            }));
        }
    }
}
