/*
 * Runs a server-side IED generation task over HTTP as a chain of steps. Each ExecuteAsync sends
 * one request and returns the step to run next, the same step to repeat, or null to end. The order
 * is: WorkflowStepCreateTask creates the task, then WorkflowStepPostInput uploads input files in
 * batches. WorkflowStepGetProgress polls until the task is done, WorkflowStepGetResult fetches the
 * result list, and WorkflowStepGetResultFile downloads one listed file per call into ResultDir.
 * All steps share one StateMachineEnv, reading and updating its TaskId, Ask, InputFiles queue,
 * TotalProgressItemsCount, Result and ResultDataLoadingIndex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel.Task;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Client.Guardant;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.NetIEDCodeGenClientStateMachine
{
    public class StateMachineEnv : NetWEBServiceClientEnvironment
    {
        public string SourceDir { get; set; }
        public string ResultDir { get; set; }
        /// <summary>
        /// Set by WorkflowStepCreateTask from the server's reply and used in the URL of every later
        /// request.
        /// </summary>
        public int TaskId { get; set; }
        /// <summary>
        /// Taken from verifyClientAsk at task creation; when it is non-empty, each upload sends
        /// GuardKeyHelper's answer to it in the "answer" form field.
        /// </summary>
        public string Ask { get; set; }    
        public AmResult Result { get; set; }
        /// <summary>
        /// Index of the next resultData entry to download; WorkflowStepGetResult resets it to 0 and
        /// each WorkflowStepGetResultFile call post-increments it.
        /// </summary>
        public int ResultDataLoadingIndex { get; set; }
        /// <summary>
        /// Consumed from the front by WorkflowStepPostInput, up to five files per request, so it
        /// must be filled before the upload step first runs.
        /// </summary>
        public List<InputFileDescr> InputFiles { get; private set; } = new List<InputFileDescr>();

    }

    /// <summary>
    /// One state of the workflow; all state lives in Env, so a step can return itself to run again
    /// with updated Env values.
    /// </summary>
    public abstract class WorkflowStepAbstract
    {
        public abstract Task<WorkflowStepAbstract> ExecuteAsync(CancellationToken cancellationToken);

        public WorkflowStepAbstract(StateMachineEnv env)
        {
            Env = env;
        }
        public StateMachineEnv Env { get; private set; }
    }

    public class WorkflowStepCreateTask : WorkflowStepAbstract
    {
        public WorkflowStepCreateTask(StateMachineEnv env) : base(env) {}

        public override async Task<WorkflowStepAbstract> ExecuteAsync(CancellationToken cancellationToken)
        {
            Env.Log.Debug("Шаг WorkflowStepCreateTask: создание задачи на сервере");

            // The one-second delay is started before the request so the request's own duration
            // counts toward it; awaiting it before returning spaces consecutive requests at least
            // one second apart, and cancelling the token makes that await throw.
            var pauseTask = Task.Delay(1000, cancellationToken);

            if (Env.Progress != null) Env.Progress.Report(new List<string>() { MsgStrings.SendRequest });
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, $"api/iedgenerator");
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
            // The POST carries an empty body; the server reply alone defines the new task.
            request.Content = new StringContent(string.Empty);
            string reqStr = $"{request.Method}: {request.RequestUri}"; 
            Env.Log.DebugFormat("Запрос {0}", reqStr); 
            var responce = await Env.HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            Env.Log.DebugFormat("Ответ: {0}", responce.StatusCode);

            // Any non-success status throws here, so the body below is only read for successful
            // replies.
            await Env.ServiceProvider.HandleResponseStatusCodeError(Env.HttpClient, request, responce).ConfigureAwait(false);

            if (responce.Content == null) { throw new CloudOperationException(string.Format(MsgStrings.ResponseContentNull, reqStr)); }

            // SendAsync with the default completion option has already buffered the body, so the
            // stream's Length is known and the whole reply is read into one array and decoded as
            // UTF-8.
            var stream = await responce.Content.ReadAsStreamAsync().ConfigureAwait(false);
            byte[] b = new byte[stream.Length];
            stream.Read(b, 0, b.Length);
            string jsonStr = System.Text.Encoding.UTF8.GetString(b, 0, b.Length);

            AmCreateResult jsonRes = null;
            // A parse failure is rethrown as CloudOperationException with the JSON error as inner
            // exception; a body that deserializes to null, such as an empty one, gets the same
            // message.
            try { jsonRes = JsonConvert.DeserializeObject<AmCreateResult>(jsonStr); }
            catch (Exception ex) { throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr), ex); }
            if (jsonRes == null) { throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr)); }

            // Id and Ask are stored before the state check, so they are set even when the state
            // check below throws.
            Env.TaskId = jsonRes.id;
            Env.Ask = jsonRes.verifyClientAsk;

            // A new task must be waiting for input; any other state stops the workflow with an
            // exception.
            if (AmState.waitForInputData != jsonRes.state)
            {
                throw new CloudOperationException(string.Format(MsgStrings.UnexpectedTaskState, reqStr));
            }

            await pauseTask.ConfigureAwait(false);
            return new WorkflowStepPostInput(Env);

        }
     }

    public class WorkflowStepGetProgress : WorkflowStepAbstract
    {
        public WorkflowStepGetProgress(StateMachineEnv env)
            : base(env) { }

        public override async Task<WorkflowStepAbstract> ExecuteAsync(CancellationToken cancellationToken)
        {
            Env.Log.Debug("Шаг WorkflowStepGetProgress: запрос прогресса задачи");

            var pauseTask = Task.Delay(1000, cancellationToken);

            // progressSkip sends the number of progress messages already reported, so each poll
            // asks only for messages after those.
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, $"api/iedgenerator/{Env.TaskId}/progress?progressSkip={Env.TotalProgressItemsCount}");
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
            string reqStr = $"{request.Method}: {request.RequestUri}";
            Env.Log.DebugFormat("Запрос {0}", reqStr);
            var responce = await Env.HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            Env.Log.DebugFormat("Ответ: {0}", responce.StatusCode);
            await Env.ServiceProvider.HandleResponseStatusCodeError(Env.HttpClient, request, responce).ConfigureAwait(false);
            if (responce.Content == null) { throw new CloudOperationException(string.Format(MsgStrings.ResponseContentNull, reqStr)); }

            var stream = await responce.Content.ReadAsStreamAsync().ConfigureAwait(false);
            byte[] b = new byte[stream.Length];
            stream.Read(b, 0, b.Length);
            string jsonStr = System.Text.Encoding.UTF8.GetString(b, 0, b.Length);

            AmProgress jsonRes = null;
            try { jsonRes = JsonConvert.DeserializeObject<AmProgress>(jsonStr); }
            catch (Exception ex) { throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr), ex); }
            if (jsonRes == null) { throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr)); }

            // The count grows only when a Progress sink exists; e.g. replies with 3 and then 2
            // messages make the following requests use progressSkip=3 and then 5, while with no
            // sink it stays at 0.
            if (Env.Progress != null && jsonRes.messages.Count > 0)
            {
                Env.Progress.Report(jsonRes.messages);
                Env.TotalProgressItemsCount += jsonRes.messages.Count;
            }

            await pauseTask.ConfigureAwait(false);
            WorkflowStepAbstract result = null;
            // pending and inProgress return this same instance to poll again, done moves on to
            // fetching the result, and every other state, waitForInputData included, throws.
            switch (jsonRes.state)
            {
                case AmState.pending:
                case AmState.inProgress:
                    result = this;
                    break;
                case AmState.done:
                    result = new WorkflowStepGetResult(Env);
                    break;
                default:
                    throw new CloudOperationException(string.Format(MsgStrings.UnexpectedTaskState, reqStr));
            }
            return result;
        }
    }

    public class WorkflowStepGetResult : WorkflowStepAbstract
    {
        public WorkflowStepGetResult(StateMachineEnv env)
            : base(env) { }

        public override async Task<WorkflowStepAbstract> ExecuteAsync(CancellationToken cancellationToken)
        {
            Env.Log.Debug("Шаг WorkflowStepGetProgress: запрос результата");

            var pauseTask = Task.Delay(1000, cancellationToken);

            if (Env.Progress != null) Env.Progress.Report(new List<string>() { MsgStrings.GetResult });
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, $"api/iedgenerator/{Env.TaskId}/result");
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
            string reqStr = $"{request.Method}: {request.RequestUri}";
            Env.Log.DebugFormat("Запрос {0}", reqStr);
            var responce = await Env.HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            Env.Log.DebugFormat("Ответ: {0}", responce.StatusCode);
            await Env.ServiceProvider.HandleResponseStatusCodeError(Env.HttpClient, request, responce).ConfigureAwait(false);
            if (responce.Content == null) { throw new CloudOperationException(string.Format(MsgStrings.ResponseContentNull, reqStr)); }

            var stream = await responce.Content.ReadAsStreamAsync().ConfigureAwait(false);
            byte[] b = new byte[stream.Length];
            stream.Read(b, 0, b.Length);
            string jsonStr = System.Text.Encoding.UTF8.GetString(b, 0, b.Length);

            AmResult jsonRes = null;
            try { jsonRes = JsonConvert.DeserializeObject<AmResult>(jsonStr); }
            catch (Exception ex) { throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr), ex); }
            if (jsonRes == null) { throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr)); }

            // Stored so that WorkflowStepGetResultFile can read the resultData list from Env.
            Env.Result = jsonRes;

            // With files listed, the download index restarts at 0 and the first file is fetched
            // next; with a null or empty list the workflow ends right away without waiting for the
            // pause.
            if (Env.Result.resultData != null && Env.Result.resultData.Count > 0)
            {
                await pauseTask.ConfigureAwait(false);
                Env.ResultDataLoadingIndex = 0;
                return new WorkflowStepGetResultFile(Env);
            }

            return null;
        }
    }

    public class WorkflowStepGetResultFile : WorkflowStepAbstract
    {
        public WorkflowStepGetResultFile(StateMachineEnv env)
            : base(env) { }

        public override async Task<WorkflowStepAbstract> ExecuteAsync(CancellationToken cancellationToken)
        {
            Env.Log.Debug("Шаг WorkflowStepGetProgress: запрос файла результата");

            var pauseTask = Task.Delay(1000, cancellationToken);

            // Post-increment uses the current entry and advances the shared index for the next
            // call; e.g. with 3 entries the calls use 0, 1 and 2, leaving the index at 3.
            int curIndex = Env.ResultDataLoadingIndex++;
            int fileId = Env.Result.resultData[curIndex].id;
            string fileName = Env.Result.resultData[curIndex].fileName;
            string fileDir = string.Empty;
            // Server folders use '/' and are converted to the local separator; a null or empty
            // folder keeps the file directly in ResultDir.
            if (!string.IsNullOrEmpty(Env.Result.resultData[curIndex].fileDir))
            {
                fileDir = Env.Result.resultData[curIndex].fileDir.Replace('/', Path.DirectorySeparatorChar);
            }
            
            if (Env.Progress != null) Env.Progress.Report(new List<string>() { string.Format(MsgStrings.GetFile, fileName) });
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, $"api/iedgenerator/{Env.TaskId}/result/{fileId}");
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
            string reqStr = $"{request.Method}: {request.RequestUri}";
            Env.Log.DebugFormat("Запрос {0}", reqStr);

            // The timer fires first after 2 s and then every 2 s on a thread-pool thread,
            // reporting the shared transfer percentage only when it differs from the last value it
            // reported; lastPercentage is captured by the callback.
            int lastPercentage = -1;
            var progressTimer = Env.Progress == null ? null :
                new Timer((state) =>
                {
                    int n = Env.ServiceProvider.TransferProgressPercentage;
                    if (n != lastPercentage)
                    {
                        lastPercentage = n;
                        Env.Progress.Report(new List<string>() { string.Format(MsgStrings.ReceivedPercent, n) });
                    }
                }, null, 2000, 2000);
            HttpResponseMessage responce;
            // With the default completion option SendAsync returns only after the whole body is
            // received, so the timer covers the download; the finally block stops and disposes it
            // even if the send throws or is cancelled.
            try
            {     
                responce = await Env.HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                if (progressTimer != null)
                {
                    progressTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    progressTimer.Dispose();
                }
            }

            Env.Log.DebugFormat("Ответ: {0}", responce.StatusCode);
            await Env.ServiceProvider.HandleResponseStatusCodeError(Env.HttpClient, request, responce).ConfigureAwait(false);
            if (responce.Content == null) { throw new CloudOperationException(string.Format(MsgStrings.ResponseContentNull, reqStr)); }

            if (Env.Progress != null) Env.Progress.Report(new List<string>() { MsgStrings.FileLoaded });

            // Combining with "." and calling GetFullPath gives an absolute, normalized base; the
            // two paths below are normalized the same way so ".." segments are resolved before the
            // comparison.
            string baseDir = Path.GetFullPath(Path.Combine(Env.ResultDir, "."));
            string dirPath = Path.GetFullPath(Path.Combine(baseDir, fileDir));
            string filePath = Path.GetFullPath(Path.Combine(dirPath, fileName));
            // Entries whose resolved folder or file lies outside ResultDir, or whose file path is
            // ResultDir itself, are rejected; e.g. with ResultDir C:\out, folder "a/b" and name
            // "f.txt" give C:\out\a\b\f.txt and pass, while folder "../x" resolves to C:\x and
            // throws.
            if (!IsInsideDir(baseDir, dirPath) || !IsInsideDir(baseDir, filePath)
                || string.Equals(filePath, baseDir.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
            }

            // Folder creation and the file copy run on the thread pool; FileMode.Create overwrites
            // a file of the same name.
            await Task.Run(async () =>
                {
                    if (!Directory.Exists(dirPath))
                    {
                        Directory.CreateDirectory(dirPath);
                    }

                    var stream = await responce.Content.ReadAsStreamAsync();
                    using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                    {
                        byte[] buffer = new byte[32768];
                        int n = 0;
                        int fileSize = 0;
                        // Copies in 32 KB chunks until Read returns 0 at the end of the body.
                        do
                        {
                            n = stream.Read(buffer, 0, buffer.Length);
                            fileSize += n;
                            if (n > 0)
                            {
                                fs.Write(buffer, 0, n);
                            }
                        } while (n > 0);
                    }
                }).ConfigureAwait(false);

            // While entries remain, the same step runs again after the pause; after the last file
            // the workflow ends with null.
            if (Env.ResultDataLoadingIndex < Env.Result.resultData.Count)
            {
                await pauseTask.ConfigureAwait(false);
                return this;
            }

            return null;
        }

        /// <summary>
        /// True when path equals baseDir or starts with baseDir plus a separator, ignoring case and
        /// trailing separators; the added separator keeps C:\out2\f from counting as inside C:\out.
        /// </summary>
        private static bool IsInsideDir(string baseDir, string path)
        {
            string root = baseDir.TrimEnd(Path.DirectorySeparatorChar);
            return string.Equals(path.TrimEnd(Path.DirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class WorkflowStepPostInput : WorkflowStepAbstract
    {
        public WorkflowStepPostInput(StateMachineEnv env) 
            : base(env) {}

        public override async Task<WorkflowStepAbstract> ExecuteAsync(CancellationToken cancellationToken)
        {
            Env.Log.Debug("Шаг WorkflowStepPostInput: отправка файлов на сервер");

            var pauseTask = Task.Delay(1000, cancellationToken);

            // progressSkip carries the count of progress messages already reported, as in the
            // progress poll.
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, $"api/iedgenerator/{Env.TaskId}/input?progressSkip={Env.TotalProgressItemsCount}");
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
            string reqStr = $"{request.Method}: {request.RequestUri}";

            Env.Log.DebugFormat("Запрос {0}", reqStr);
            HttpResponseMessage responce;
            // Disposing the multipart content at the end of this block also disposes its parts and
            // so closes the opened input files.
            using (var mpfdContent = new MultipartFormDataContent())
            {               
                if (!string.IsNullOrEmpty(Env.Ask))
                {
                    string ans = Elbetix.SiriusCAD.Cloud.Client.Guardant.GuardKeyHelper.Instance.GetAnswer(Env.Ask);
                    mpfdContent.Add(new StringContent(ans), "answer");
                }

                // The completion flag goes only with the batch that takes the remaining files;
                // e.g. 12 files are sent as 5, 5 and 2, and only the third request carries it;
                // with no files left the request holds the flag and, if Ask is set, the answer.
                if (Env.InputFiles.Count <= 5) {
                    mpfdContent.Add(new StringContent("true"), "dataLoadingDone");               
                }   

                // Takes at most five files from the front of the queue, removing each one so the
                // next call continues with the rest; the form field name comes from GetName and
                // the file name from the path.
                for (int n = 5; n > 0 && Env.InputFiles.Count > 0; n--)
                {
                    var content = new StreamContent(File.OpenRead(Env.InputFiles[0].FilePath));
                    
                    content.Headers.Add("Content-Type", "application/octet-stream");
                    mpfdContent.Add(content, Env.InputFiles[0].GetName(), Path.GetFileName(Env.InputFiles[0].FilePath));
                    Env.InputFiles.RemoveAt(0);
                }

                request.Content = mpfdContent;

                // Same two-second percentage reporting as the download step, but for the upload.
                int lastPercentage = -1;
                var progressTimer = Env.Progress == null ? null : 
                    new Timer((state) =>
                    {
                        int n = Env.ServiceProvider.TransferProgressPercentage;
                        if (n != lastPercentage)
                        {
                            lastPercentage = n;
                            Env.Progress.Report(new List<string>() { string.Format(MsgStrings.SendedPercent, n) });
                        }
                    }, null, 2000, 2000);

                try
                {
                    responce = await Env.HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    if (progressTimer != null)
                    {
                        progressTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        progressTimer.Dispose();
                    }
                }
            }

            Env.Log.DebugFormat("Ответ: {0}", responce.StatusCode);
            await Env.ServiceProvider.HandleResponseStatusCodeError(Env.HttpClient, request, responce).ConfigureAwait(false);
            if (responce.Content == null) { throw new CloudOperationException(string.Format(MsgStrings.ResponseContentNull, reqStr)); }

            var stream = await responce.Content.ReadAsStreamAsync().ConfigureAwait(false);
            byte[] b = new byte[stream.Length];
            stream.Read(b, 0, b.Length);
            string jsonStr = System.Text.Encoding.UTF8.GetString(b, 0, b.Length);

            AmProgress jsonRes = null;
            try { jsonRes = JsonConvert.DeserializeObject<AmProgress>(jsonStr); }
            catch (Exception ex) { throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr), ex); }
            if (jsonRes == null) { throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr)); }

            if (Env.Progress != null && jsonRes.messages.Count > 0)
            {
                Env.Progress.Report(jsonRes.messages);
                Env.TotalProgressItemsCount += jsonRes.messages.Count;
            }

            await pauseTask.ConfigureAwait(false);

            WorkflowStepAbstract result = null;
            // waitForInputData repeats this step for the next batch, pending and inProgress switch
            // to polling, done goes straight to the result, and any other state throws.
            switch (jsonRes.state)
            {
                case AmState.waitForInputData:
                    result = this;
                    break;
                case AmState.pending:
                case AmState.inProgress:
                    result = new WorkflowStepGetProgress(Env);
                    break;
                case AmState.done:
                    result = new WorkflowStepGetResult(Env);
                    break;
                default:
                    throw new CloudOperationException(string.Format(MsgStrings.UnexpectedTaskState, reqStr));

            }
            return result;
        }
    }
}
