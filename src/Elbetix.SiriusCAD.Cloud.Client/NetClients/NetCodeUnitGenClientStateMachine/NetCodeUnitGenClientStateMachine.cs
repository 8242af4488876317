/*
 * Holds the state shared by the steps of a code-unit generation workflow: source and result
 * folders, the Scl element, the server task id, the Ask value, the result, a download index and
 * the pending input files. Each WorkflowStepAbstract gets the same StateMachineEnv, and its
 * ExecuteAsync returns the step to run next.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel.Task;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Client.Guardant;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.NetCodeUnitGenClientStateMachine
{
    public class StateMachineEnv : NetWEBServiceClientEnvironment
    {
        public string SourceDir { get; set; }
        public XElement Scl { get; set; }
        public string ResultDir { get; set; }
        public int TaskId { get; set; }
        public string Ask { get; set; }    
        public AmResult Result { get; set; }
        public int ResultDataLoadingIndex { get; set; }
        /// <summary>
        /// Created once with a private setter, so callers fill this list in place rather than
        /// replacing it.
        /// </summary>
        public List<InputFileDescr> InputFiles { get; private set; } = new List<InputFileDescr>();

    }

    public abstract class WorkflowStepAbstract
    {
        public abstract Task<WorkflowStepAbstract> ExecuteAsync(CancellationToken cancellationToken);

        public WorkflowStepAbstract(StateMachineEnv env)
        {
            Env = env;
        }
        public StateMachineEnv Env { get; private set; }
    }

 
}
