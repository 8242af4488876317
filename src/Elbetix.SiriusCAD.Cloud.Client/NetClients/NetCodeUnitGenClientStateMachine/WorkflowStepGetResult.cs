/*
 * Fetches the task's result description after the server reports done and stores it in Env.Result.
 * If the result lists data files, the step resets the shared download index to zero and passes
 * control to WorkflowStepGetResultFile, which downloads one file per step. Otherwise there is no
 * next step.
 */
using Newtonsoft.Json;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel.Task;
using Elbetix.SiriusCAD.Cloud.Common;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.NetCodeUnitGenClientStateMachine
{
    public class WorkflowStepGetResult : WorkflowStepAbstract
    {
        public WorkflowStepGetResult(StateMachineEnv env)
            : base(env)
        {
        }

        public override async Task<WorkflowStepAbstract> ExecuteAsync(CancellationToken cancellationToken)
        {
            Env.Log.Debug("Шаг WorkflowStepGetProgress: запрос результата");
            // The one-second pause is started here, but it is awaited only on the path that goes
            // on to download files.
            var pauseTask = Task.Delay(1000, cancellationToken);

            if (Env.Progress != null)
            {
                Env.Progress.Report(new() { MsgStrings.GetResult });
            }

            HttpRequestMessage request = new(HttpMethod.Get, string.Format("api/cdugenerator/{0}/result", Env.TaskId));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
            string reqStr = string.Format("{0}: {1}", request.Method, request.RequestUri);
            Env.Log.DebugFormat("Запрос {0}", reqStr);
            var response = await Env.HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            Env.Log.DebugFormat("Ответ: {0}", response.StatusCode);
            await Env.ServiceProvider.HandleResponseStatusCodeError(Env.HttpClient, request, response).ConfigureAwait(false);

            if (response.Content == null)
            {
                throw new CloudOperationException(string.Format(MsgStrings.ResponseContentNull, reqStr));
            }

            var s_res = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            byte[] b_res = new byte[s_res.Length];
            s_res.Read(b_res, 0, b_res.Length);
            string str_res = Encoding.UTF8.GetString(b_res, 0, b_res.Length);

            AmResult am = null;
            try
            {
                am = JsonConvert.DeserializeObject<AmResult>(str_res);
            }
            catch (Exception ex)
            {
                throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr), ex);
            }
            if (am == null)
            {
                throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
            }

            // The parsed result is kept on Env so that WorkflowStepGetResultFile can read file
            // ids, names and folders from resultData.
            Env.Result = am;
            if (Env.Result.resultData != null && Env.Result.resultData.Count > 0)
            {
                await pauseTask.ConfigureAwait(false);
                // The index must be 0 before the file step runs, because that step reads it and
                // advances it on every run.
                Env.ResultDataLoadingIndex = 0;
                return new WorkflowStepGetResultFile(Env);
            }

            // Returning null means there is no further step. A result whose resultData is null or
            // empty downloads nothing, and the step returns without waiting out the pause.
            return null;
        }
    }
}
