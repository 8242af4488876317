/*
 * First step of the code-unit generation workflow: it opens a task on the server with a POST and
 * hands control to WorkflowStepPostInput. The task id and the verify question returned by the
 * server are stored in the shared StateMachineEnv. Later steps read them from there to build their
 * URLs and the answer field. The step fails with CloudOperationException if the body is missing or
 * cannot be parsed, or if the state is anything other than waitForInputData.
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
    public class WorkflowStepCreateTask : WorkflowStepAbstract
    {
        public WorkflowStepCreateTask(StateMachineEnv env)
            : base(env)
        {
        }

        public async override Task<WorkflowStepAbstract> ExecuteAsync(CancellationToken cancellationToken)
        {
            Env.Log.Debug("Шаг WorkflowStepCreateTask: создание задачи на сервере");
            // The one-second delay starts before the request and is awaited at the end. The
            // request time therefore counts toward it, and the step lasts at least about a second.
            // Cancelling the token makes that await throw.
            var pauseTask = Task.Delay(1000, cancellationToken);

            if (Env.Progress != null)
            {
                Env.Progress.Report(new() { MsgStrings.SendRequest });
            }

            HttpRequestMessage request = new(HttpMethod.Post, "api/cdugenerator");
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
            // The POST carries an empty string body.
            request.Content = new StringContent(string.Empty);
            string reqStr = string.Format("{0}: {1}", request.Method, request.RequestUri);
            Env.Log.DebugFormat("Запрос {0}", reqStr);
            var response = await Env.HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

            Env.Log.DebugFormat("Ответ: {0}", response.StatusCode);
            await Env.ServiceProvider.HandleResponseStatusCodeError(Env.HttpClient, request, response).ConfigureAwait(false);

            if (response.Content == null)
            {
                throw new CloudOperationException(string.Format(MsgStrings.ResponseContentNull, reqStr));
            }

            // The whole body is read into a buffer sized from the stream length and decoded as
            // UTF-8 before parsing.
            Stream s_res = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            byte[] b_res = new byte[s_res.Length];
            s_res.Read(b_res, 0, b_res.Length);
            string str_res = Encoding.UTF8.GetString(b_res, 0, b_res.Length);

            AmCreateResult amCreateResult = null;
            try
            {
                // Any parse error is wrapped together with the request text. A JSON literal null
                // deserializes to null without throwing, so it is caught separately below and
                // raises the same error.
                amCreateResult = JsonConvert.DeserializeObject<AmCreateResult>(str_res);
            }
            catch (Exception ex)
            {
                throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr), ex);
            }
            if (amCreateResult == null)
            {
                throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
            }
            // TaskId and Ask are stored before the state check, so they are already set in Env
            // even when the check throws.
            Env.TaskId = amCreateResult.id;
            Env.Ask = amCreateResult.verifyClientAsk;
            // Any state other than waitForInputData is rejected, because the next step uploads
            // input.
            if (AmState.waitForInputData != amCreateResult.state)
            {
                throw new CloudOperationException(string.Format(MsgStrings.UnexpectedTaskState, reqStr));
            }
            await pauseTask.ConfigureAwait(false);
            return new WorkflowStepPostInput(Env);
        }
    }
}
