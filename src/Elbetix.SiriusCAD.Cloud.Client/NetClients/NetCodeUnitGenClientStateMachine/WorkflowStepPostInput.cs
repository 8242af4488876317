/*
 * Uploads the task's input to the server in batches and picks the next step from the task state
 * the server returns. Each run builds one multipart request. It contains the verify answer when a
 * question was given, the Scl document on the first run only, and up to five input files taken
 * from the front of Env.InputFiles, which shrinks as files are sent. Depending on the server's
 * state, the workflow then repeats this step for the next batch, switches to progress polling, or
 * goes straight to fetching the result.
 */
using Newtonsoft.Json;
using Elbetix.SiriusCAD.Cloud.Client.Guardant;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel.Task;
using Elbetix.SiriusCAD.Cloud.Common;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.NetCodeUnitGenClientStateMachine
{
    public class WorkflowStepPostInput : WorkflowStepAbstract
    {
        public WorkflowStepPostInput(StateMachineEnv env)
            : base(env)
        {
        }

        public override async Task<WorkflowStepAbstract> ExecuteAsync(CancellationToken cancellationToken)
        {
            Env.Log.Debug("Шаг WorkflowStepPostInput: отправка файлов на сервер");
            var pauseTask = Task.Delay(1000, cancellationToken);

            // Like the progress poll, this request passes the count of messages already reported
            // as progressSkip.
            HttpRequestMessage request = new(HttpMethod.Post, string.Format("api/cdugenerator/{0}/input?progressSkip={1}", Env.TaskId, Env.TotalProgressItemsCount));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
            string reqStr = string.Format("{0}: {1}", request.Method, request.RequestUri);
            Env.Log.DebugFormat("Запрос {0}", reqStr);

            using (var mpfdContent = new MultipartFormDataContent())
            {
                // The answer is computed from Env.Ask by GuardKeyHelper. Ask is not cleared, so
                // every batch carries an answer.
                if (!string.IsNullOrEmpty(Env.Ask))
                {
                    string answer = GuardKeyHelper.Instance.GetAnswer(Env.Ask);
                    var askContent = new StringContent(answer);
                    mpfdContent.Add(askContent, "answer");
                }

                // The document is saved without formatting into a memory stream. The stream is
                // rewound to the start so StreamContent reads it from the beginning.
                if (Env.Scl != null)
                {
                    MemoryStream ms = new MemoryStream();
                    Env.Scl.Save(ms, SaveOptions.DisableFormatting);
                    ms.Seek(0, SeekOrigin.Begin);
                    var sclContent = new StreamContent(ms);
                    mpfdContent.Add(sclContent, "scl");
                    // Clearing Env.Scl keeps later batches from sending the document again.
                    Env.Scl = null;
                }

                // The done flag goes on the batch that will empty the list. With 12 files, the
                // batches carry 5, 5 and 2 files, and only the third has dataLoadingDone. With 5
                // files or fewer, including none, the first batch has it.
                if (Env.InputFiles.Count <= 5)
                {
                    var finalContent = new StringContent("true");
                    mpfdContent.Add(finalContent, "dataLoadingDone");
                }

                // Each file part is named by GetName of its item and carries the file's own name.
                // Removing index 0 after each add keeps the loop on the next unsent file.
                int i = 5;
                while (i > 0 && Env.InputFiles.Count > 0)
                {
                    // The file is opened for reading here and its contents are read when the
                    // request is sent.
                    var fileContent = new StreamContent(File.OpenRead(Env.InputFiles[0].FilePath));
                    fileContent.Headers.Add("Content-Type", "application/octet-stream");
                    mpfdContent.Add(fileContent, Env.InputFiles[0].GetName(), Path.GetFileName(Env.InputFiles[0].FilePath));
                    Env.InputFiles.RemoveAt(0);
                    i--;
                }

                request.Content = mpfdContent;

                HttpResponseMessage response;
                int lastPercentage = -1;
                Timer progressTimer = null;
                try
                {
                    if (Env.Progress != null)
                    {
                        // Same 2-second timer as the one used for downloads, but it reports the
                        // percentage sent.
                        progressTimer = new Timer(state =>
                        {
                            int percentage = Env.ServiceProvider.TransferProgressPercentage;
                            if (percentage != lastPercentage)
                            {
                                lastPercentage = percentage;
                                Env.Progress.Report(new() { string.Format(MsgStrings.SendedPercent, percentage) });
                            }
                        }, null, 2000, 2000);
                    }
                    response = await Env.HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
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

                var s_res = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                byte[] b_res = new byte[s_res.Length];
                s_res.Read(b_res, 0, b_res.Length);
                string str_res = System.Text.Encoding.UTF8.GetString(b_res, 0, b_res.Length);

                AmProgress jsonRes;
                try
                {
                    jsonRes = JsonConvert.DeserializeObject<AmProgress>(str_res);
                }
                catch (Exception ex)
                {
                    throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr), ex);
                }
                if (jsonRes == null)
                {
                    throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                }
                // Progress messages returned with the upload are reported and counted the same way
                // as in WorkflowStepGetProgress, which raises the next progressSkip.
                if (Env.Progress != null && jsonRes.messages.Count > 0)
                {
                    Env.Progress.Report(jsonRes.messages);
                    Env.TotalProgressItemsCount += jsonRes.messages.Count;
                }

                await pauseTask.ConfigureAwait(false);

                WorkflowStepAbstract next = null;
                switch (jsonRes.state)
                {
                    // waitForInputData means the server expects more input, so this step runs
                    // again with the next batch.
                    case AmState.waitForInputData:
                        next = this;
                        break;
                    // Processing has started or is queued, so the workflow moves on to polling
                    // progress.
                    case AmState.inProgress:
                    case AmState.pending:
                        next = new WorkflowStepGetProgress(Env);
                        break;
                    // The task can finish during the upload, in which case the result is fetched
                    // directly.
                    case AmState.done:
                        next = new WorkflowStepGetResult(Env);
                        break;
                    // Any other state throws UnexpectedTaskState.
                    default:
                        throw new CloudOperationException(string.Format(MsgStrings.UnexpectedTaskState, reqStr));
                }

                return next;
            }
        }
    }
}
