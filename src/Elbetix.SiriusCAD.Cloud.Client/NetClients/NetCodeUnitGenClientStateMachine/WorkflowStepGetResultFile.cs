/*
 * Downloads one result file per run into Env.ResultDir and returns itself until every entry of
 * Env.Result.resultData has been fetched. Each run takes the entry at Env.ResultDataLoadingIndex
 * and advances that shared index. It then checks that the target path resolves inside the result
 * directory and streams the response body to disk. While the step waits for the response, a timer
 * reports the transfer percentage taken from the service provider.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Elbetix.SiriusCAD.Cloud.Common;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.NetCodeUnitGenClientStateMachine
{
    public class WorkflowStepGetResultFile : WorkflowStepAbstract
    {
        public WorkflowStepGetResultFile(StateMachineEnv env)
            : base(env)
        {
        }

        public override async Task<WorkflowStepAbstract> ExecuteAsync(CancellationToken cancellationToken)
        {
            Env.Log.Debug("Шаг WorkflowStepGetProgress: запрос файла результата");
            var pauseTask = Task.Delay(1000, cancellationToken);

            // The post-increment gives idx the entry for this run, while the index already points
            // at the next one. With 3 entries, the runs use 0, 1 and 2 and leave the index at 3.
            int idx = Env.ResultDataLoadingIndex++;
            int id = Env.Result.resultData[idx].id;
            string fileName = Env.Result.resultData[idx].fileName;
            string fileDir = string.Empty;
            if (!string.IsNullOrEmpty(Env.Result.resultData[idx].fileDir))
            {
                // Server folders use '/', which is replaced with the local separator so that
                // Path.Combine builds nested folders.
                fileDir = Env.Result.resultData[idx].fileDir.Replace('/', Path.DirectorySeparatorChar);
            }

            if (Env.Progress != null)
            {
                Env.Progress.Report(new() { string.Format(MsgStrings.GetFile, fileName) });
            }

            HttpRequestMessage request = new(HttpMethod.Get, string.Format("api/cdugenerator/{0}/result/{1}", Env.TaskId, id));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
            string reqStr = string.Format("{0}: {1}", request.Method, request.RequestUri);

            // A null or empty ResultDir means the current directory is used as the base.
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(Env.ResultDir) ? "." : Env.ResultDir);
            string targetDir = Path.GetFullPath(Path.Combine(Env.ResultDir, fileDir));
            string filePath = Path.GetFullPath(Path.Combine(targetDir, fileName));
            // If the folder or file name resolves outside the base, for example a fileDir of
            // '../x', the step fails here with a bad-format error before any request is sent. The
            // target folder may equal the base, but the file must lie strictly below it.
            if (!IsWithinDir(baseDir, targetDir, true) || !IsWithinDir(baseDir, filePath, false))
            {
                throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
            }

            Env.Log.DebugFormat("Запрос {0}", reqStr);

            HttpResponseMessage response;
            int lastPercentage = -1;
            Timer progressTimer = null;
            try
            {
                if (Env.Progress != null)
                {
                    // The timer first fires after 2 s and then every 2 s, and it reports only when
                    // the percentage differs from the last one reported. lastPercentage is shared
                    // with the callback through the closure.
                    progressTimer = new Timer(state =>
                    {
                        int percentage = Env.ServiceProvider.TransferProgressPercentage;
                        if (percentage != lastPercentage)
                        {
                            lastPercentage = percentage;
                            Env.Progress.Report(new() { string.Format(MsgStrings.ReceivedPercent, percentage) });
                        }
                    }, null, 2000, 2000);
                }
                response = await Env.HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // The timer is stopped and disposed whether SendAsync returns or throws, so no new
                // ticks are scheduled after the request ends.
                if (progressTimer != null)
                {
                    progressTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    progressTimer.Dispose();
                }
            }

            Env.Log.DebugFormat("Ответ: {0}", response.StatusCode);
            await Env.ServiceProvider.HandleResponseStatusCodeError(Env.HttpClient, request, response).ConfigureAwait(false);

            if (response.Content == null)
            {
                throw new CloudOperationException(string.Format(MsgStrings.ResponseContentNull, reqStr));
            }

            if (Env.Progress != null)
            {
                Env.Progress.Report(new() { MsgStrings.FileLoaded });
            }

            // Folder creation and the copy run on the thread pool. The folder is created only if
            // it is missing.
            await Task.Run(async () =>
            {
                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }
                var stream = await response.Content.ReadAsStreamAsync();
                // FileMode.Create overwrites any existing file with the same name.
                using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                byte[] buffer = new byte[32768];
                int n = 0;
                int fileSize = 0;
                // Copies in 32 KB chunks until Read returns 0 at the end of the stream.
                do
                {
                    n = stream.Read(buffer, 0, buffer.Length);
                    fileSize += n;
                    if (n > 0)
                    {
                        fileStream.Write(buffer, 0, n);
                    }
                }
                while (n > 0);

            }).ConfigureAwait(false);

            // While entries remain, the step returns itself after the one-second pause. After the
            // last file it returns null without waiting.
            if (Env.ResultDataLoadingIndex < Env.Result.resultData.Count)
            {
                await pauseTask.ConfigureAwait(false);
                return this;
            }

            return null;
        }

        /// <summary>
        /// Case-insensitive prefix test on full paths. Trailing separators are trimmed from the
        /// base and exactly one is appended, so base 'out' matches 'out/a.txt' but not
        /// 'outside/a.txt'. With allowSame set, the base itself also passes.
        /// </summary>
        private static bool IsWithinDir(string baseDir, string fullPath, bool allowSame)
        {
            string trimmedBase = baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string trimmedPath = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (allowSame && string.Equals(trimmedBase, trimmedPath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return fullPath.StartsWith(trimmedBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}
