/*
 * Stands in for the code-generation client: CompileAsync checks its inputs and then replays the
 * workflow actions configured for it in the substitution file. Actions of the compile result type
 * get the source folder, the SCL element and the result folder; actions of the AM result type get
 * the ResultHandler set on this object; any other action runs unchanged. The actions run one after
 * another in list order on the thread pool, and failures are logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel.Task;
using Elbetix.SiriusCAD.Cloud.Client.Substitution;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients
{
    /// <summary>
    /// Задает фейковый объект ICodeUnitGenClient
    /// </summary>
    public class FakeCodeUnitGenClient : FakeWEBServiceClient, ICodeUnitGenClient
    {
        private static readonly  log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Инициализирует новый экземпляр объекта
        /// </summary>
        public FakeCodeUnitGenClient()
        {
        }

        /// <see cref="ICodeUnitGenClient.ResultHandler"/>
        public ICodeGenResultHandler ResultHandler { get; set; }


        #region IWSWorkflow
        /// <see cref="IWSWorkflow"/>
        public override void FromXML(XElement element)
        {
            // No settings of its own are read; all loading, including the Actions lists, is left
            // to the base class.
            base.FromXML(element);
        }

        #endregion //IWSWorkflow

        /// <summary>
        /// Описывает результат генерации кода на устройств.
        /// Факовый объект содержит фикцию работы AM
        /// </summary>
        public AmResult amResult = new AmResult();

        /// <see cref="ICodeUnitGenClient.CompileAsync"/>
        public async Task CompileAsync(CancellationToken cancellationToken,
                                       string sourceDir,
                                       XElement scl,
                                       string resultDir)
        {
            // The checks run before the try block, so invalid arguments fail at once with
            // ArgumentException and are not logged. Both folders must already exist, and scl must
            // not be null.
            if (string.IsNullOrEmpty(sourceDir) || !Directory.Exists(sourceDir))
            {
                throw new ArgumentException(nameof(sourceDir));
            }
            if (scl == null)
            {
                throw new ArgumentException(nameof(scl));
            }
            if (string.IsNullOrEmpty(resultDir) || !Directory.Exists(resultDir))
            {
                throw new ArgumentException(nameof(resultDir));
            }

            try
            {
                await Task.Run(async () =>
                {
                    Log.Info("FakeCodeUnitGenClient.CompileAsync() started...");

                    // The list stored under the method's name decides which steps run and in what
                    // order.
                    IList<WorkflowAction> workflowActions = Actions[nameof(CompileAsync)];
                    foreach (WorkflowAction workflowAction in workflowActions)
                    {
                        if (workflowAction is Actions.FakeCodeUnitGenClient_CompileAsync_ResultAction resultAction)
                        {
                            // Тут нужен type cast, потому что нам нужно параметры вручную подоставлять будет, а для них нужен каст
                            
                            resultAction.SourceDir = sourceDir;

                            resultAction.Scl = scl;

                            resultAction.ResultDir = resultDir;

                            // The action receives the arguments exactly as CompileAsync got them,
                            // after the checks above.
                            await resultAction.RunAsync(cancellationToken);
                        }
                        else if (workflowAction is Actions.FakeCodeUnitGenClient_CompileAsync_GetAmResultAction getAmResultAction)
                        {
                            // Тут нужен type cast, потому что нам нужно параметры вручную подоставлять будет, а для них нужен каст
                            
                            getAmResultAction.ResultHandler = ResultHandler;

                            // ResultHandler is assigned just before each such action runs, so the
                            // action sees the handler set at call time, which is null if none was
                            // assigned.
                            await getAmResultAction.RunAsync(cancellationToken);
                        }
                        else
                        {
                            await workflowAction.RunAsync(cancellationToken);
                        }
                    }

                    Log.Info("FakeCodeUnitGenClient.CompileAsync() done");
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The error is logged with the exception attached and rethrown with its original
                // stack.
                Log.Error($"FakeCodeUnitGenClient.CompileAsync(): {ex.Message}", ex);
                throw;
            }

        }
   }
}
