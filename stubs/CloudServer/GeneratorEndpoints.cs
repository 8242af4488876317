// Stand-in for the SiriusCAD cloud web service, not the real service: code generator tasks
// (api/iedgenerator, api/cdugenerator).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CloudServer
{
    /// <summary>
    /// POST {prefix} creates a task; POST {prefix}/{taskId}/input takes a multipart batch (input files named by
    /// their path relative to the source folder, "scl", "dataLoadingDone"); GET {prefix}/{taskId}/progress,
    /// {prefix}/{taskId}/result and {prefix}/{taskId}/result/{fileId}.
    /// </summary>
    public static class GeneratorEndpoints
    {
        public static void Map(WebApplication app, string prefix, GeneratorTaskStore store)
        {
            app.MapPost(prefix, () => JsonResponses.Json(store.Create()));

            app.MapPost(prefix + "/{taskId:int}/input", (int taskId, int? progressSkip, HttpRequest request) => JsonResponses.RunAsync(async () =>
            {
                if (!request.HasFormContentType)
                {
                    return JsonResponses.Error(StatusCodes.Status400BadRequest, "multipart/form-data expected");
                }
                IFormCollection form = await request.ReadFormAsync().ConfigureAwait(false);

                var files = new List<GeneratorInputFile>();
                foreach (IFormFile file in form.Files)
                {
                    using (var stream = new MemoryStream())
                    {
                        await file.CopyToAsync(stream).ConfigureAwait(false);
                        files.Add(new GeneratorInputFile(DecodePartName(file.Name), stream.ToArray()));
                    }
                }
                string scl = form["scl"];
                bool dataLoadingDone = string.Equals(form["dataLoadingDone"], "true", StringComparison.OrdinalIgnoreCase);

                return JsonResponses.Json(store.PostInput(taskId, files, scl, dataLoadingDone, progressSkip ?? 0));
            }));

            app.MapGet(prefix + "/{taskId:int}/progress", (int taskId, int? progressSkip) => JsonResponses.Run(() =>
                JsonResponses.Json(store.GetProgress(taskId, progressSkip ?? 0))));

            app.MapGet(prefix + "/{taskId:int}/result", (int taskId) => JsonResponses.Run(() =>
                JsonResponses.Json(store.GetResult(taskId))));

            app.MapGet(prefix + "/{taskId:int}/result/{fileId:int}", (int taskId, int fileId) => JsonResponses.Run(() =>
                Results.Bytes(store.GetResultFile(taskId, fileId), "application/octet-stream")));
        }

        // имя части с не-ASCII символами приходит в виде =?utf-8?B?...?=
        private static string DecodePartName(string name)
        {
            const string prefix = "=?utf-8?B?";
            const string suffix = "?=";
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && name.EndsWith(suffix, StringComparison.Ordinal))
            {
                string base64 = name.Substring(prefix.Length, name.Length - prefix.Length - suffix.Length);
                return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
            }
            return name;
        }
    }
}
