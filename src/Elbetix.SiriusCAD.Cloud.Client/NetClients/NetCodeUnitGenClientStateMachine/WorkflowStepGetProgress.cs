/*
 * Polling step that asks the server for new progress messages of the current task and picks the
 * next step from the returned state. It reuses the task id from Env along with the running count
 * of messages already shown, and it increases that count as messages arrive. By returning itself,
 * the step makes the workflow poll again about once a second. When the task reports done, control
 * moves to WorkflowStepGetResult.
 */
using Newtonsoft.Json;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel.Task;
using Elbetix.SiriusCAD.Cloud.Common;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.NetCodeUnitGenClientStateMachine
{
    public class WorkflowStepGetProgress : WorkflowStepAbstract
    {
        public WorkflowStepGetProgress(StateMachineEnv env)
            : base(env)
        {
        }

        public override async Task<WorkflowStepAbstract> ExecuteAsync(CancellationToken cancellationToken)
        {
            Env.Log.Debug("Шаг WorkflowStepGetProgress: запрос прогресса задачи");
            var pauseTask = Task.Delay(1000, cancellationToken);

            // progressSkip is the number of messages already reported. For example, after 7
            // messages the URL ends with progressSkip=7, and the count received in this step is
            // then added to it.
            HttpRequestMessage request = new(HttpMethod.Get, string.Format("api/cdugenerator/{0}/progress?progressSkip={1}", Env.TaskId, Env.TotalProgressItemsCount));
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

            Stream s_res = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            byte[] b_res = new byte[s_res.Length];
            s_res.Read(b_res, 0, b_res.Length);
            string str_res = Encoding.UTF8.GetString(b_res, 0, b_res.Length);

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

            // The count advances only when a progress sink is attached. With Env.Progress null,
            // every poll sends the same progressSkip value.
            if (Env.Progress != null && jsonRes.messages.Count > 0)
            {
                Env.Progress.Report(jsonRes.messages);
                Env.TotalProgressItemsCount += jsonRes.messages.Count;
            }

            // Waits out the rest of the one-second pause, so repeated polls are spaced at least a
            // second apart.
            await pauseTask.ConfigureAwait(false);

            WorkflowStepAbstract next = null;
            switch (jsonRes.state)
            {
                // Work not yet finished: returning this same instance repeats the poll.
                case AmState.inProgress:
                case AmState.pending:
                    next = this;
                    break;
                case AmState.done:
                    next = new WorkflowStepGetResult(Env);
                    break;
                // Any other state, including waitForInputData or an unknown value, ends the
                // workflow with UnexpectedTaskState.
                default:
                    throw new CloudOperationException(string.Format(MsgStrings.UnexpectedTaskState, reqStr));
            }

            return next;
        }
    }
}
