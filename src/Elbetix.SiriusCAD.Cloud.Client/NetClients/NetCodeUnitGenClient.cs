/*
 * Sends a project folder and an SCL description to the code-generation service and handles the
 * outcome. CompileAsync checks its arguments, creates one HttpClient and collects every file under
 * the source folder into a shared environment. It then runs workflow steps in turn, and each step
 * returns the next one until a step returns null. At the end it turns the error and warning lists
 * of the environment's result into one summary line, reports it, hands the result to the result
 * handler, and throws when errors were found.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Threading;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;
using System.Xml.Linq;
using log4net;
using Elbetix.SiriusCAD.Cloud.Common;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients
{
    /// <summary>
    /// Progress and Uri come from NetWEBServiceClient. The instance itself is passed to the
    /// workflow steps as their ServiceProvider.
    /// </summary>
    public class NetCodeUnitGenClient : NetWEBServiceClient, ICodeUnitGenClient
    {
        private static readonly ILog Log = LogManager.GetLogger("Elbetix.SiriusCAD.Cloud.Client.NetClients.NetCodeUnitGenClient");

        public NetCodeUnitGenClient(IProgress<List<string>> progress, Uri uri, ICodeGenResultHandler resultHandler)
            : base(progress, uri)
        {
            ResultHandler = resultHandler;
        }

        /// <summary>
        /// May be null or replaced at any time. It is read only once, after the workflow ends, and
        /// a null handler just skips that hand-off.
        /// </summary>
        public ICodeGenResultHandler ResultHandler { get; set; }

        /// <summary>
        /// Генерация единицы по проекту sourceDir и описанию scl на сервере.
        /// </summary>
        /// <param name="cancellationToken">Токен отмены.</param>
        /// <param name="sourceDir">Директория с файлами проекта.</param>
        /// <param name="scl">SCL-описание, передаваемое на сервер.</param>
        /// <param name="resultDir">Директоря для полученных файлов.</param>
        /// <returns>Task</returns>
        public async Task CompileAsync(CancellationToken cancellationToken, string sourceDir, XElement scl, string resultDir)
        {
            // Both folders must already exist. A null, empty or missing path raises
            // ArgumentException before the try block, so it reaches the caller unwrapped and
            // before any HTTP work.
            if (string.IsNullOrEmpty(sourceDir) || !Directory.Exists(sourceDir))
            {
                throw new ArgumentException("sourceDir");
            }
            if (scl == null)
            {
                throw new ArgumentException("scl");
            }
            if (string.IsNullOrEmpty(resultDir) || !Directory.Exists(resultDir))
            {
                throw new ArgumentException("resultDir");
            }
            // Declared outside the try so that finally can dispose it. It stays null if
            // CreateClient throws, and the null check there covers that case.
            HttpClient httpClient = null;
            try
            {
                httpClient = CreateClient(Uri);
                Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);
                Log.DebugFormat("sourceDir={0}, resultDir={1}", sourceDir, resultDir);
                // This is the state the steps share: the HTTP client, the paths, the SCL, the
                // input file list and, after the run, the Result that is read below.
                var env = new NetCodeUnitGenClientStateMachine.StateMachineEnv
                {
                    ServiceProvider = this,
                    Log = Log,
                    Progress = this.Progress,
                    HttpClient = httpClient,
                    TotalProgressItemsCount = 0,
                    SourceDir = sourceDir,
                    Scl = scl,
                    ResultDir = resultDir,
                    TaskId = 0,
                    Ask = null
                };
                var fileEnumerator = new FileEnumerator();
                // Files are listed before the first step runs, so the steps see the complete list.
                // Each descriptor keeps sourceDir so that its name is sent as a relative path with
                // '/' separators: for example, C:\p\a\b.xml under C:\p gives "a/b.xml".
                foreach (string file in fileEnumerator.GetFilePaths(sourceDir))
                {
                    var inputFileDescr = new InputFileDescr(sourceDir, file);
                    env.InputFiles.Add(inputFileDescr);
                }
                NetCodeUnitGenClientStateMachine.WorkflowStepAbstract step = new NetCodeUnitGenClientStateMachine.WorkflowStepCreateTask(env);
                // Each step does its part and returns the next step, and null ends the workflow.
                // Cancellation and step failures come out of this loop as exceptions.
                while (step != null)
                {
                    step = await step.ExecuteAsync(cancellationToken).ConfigureAwait(false);
                }

                bool hasErrors = env.Result.errorMessages.Count > 0;
                bool hasWarnings = env.Result.warningMessages.Count > 0;
                // Exactly one suffix is appended after a space: errors and warnings, errors only,
                // warnings only, or success. For example, two errors and no warnings give
                // Result_Finished + " " + Result_HasErrors.
                StringBuilder sbResult = new StringBuilder(MsgStrings.Result_Finished);
                if ((hasErrors) && (hasWarnings))
                {
                    sbResult.Append(" ");
                    sbResult.Append(MsgStrings.Result_HasErrorsAndWarnings);
                }
                else if ((hasErrors) && (!hasWarnings))
                {
                    sbResult.Append(" ");
                    sbResult.Append(MsgStrings.Result_HasErrors);
                }
                else if ((!hasErrors) && (hasWarnings))
                {
                    sbResult.Append(" ");
                    sbResult.Append(MsgStrings.Result_HasWarnings);
                }
                else
                {
                    sbResult.Append(" ");
                    sbResult.Append(MsgStrings.Result_Success);
                }
                Log.Debug(sbResult.ToString());
                if (Progress != null) Progress.Report(new List<string>() { sbResult.ToString() });
                // The handler receives the result even when there are errors, because this runs
                // before the throw below. Warnings alone never cause a throw.
                if (ResultHandler != null)
                {
                    ResultHandler.HandleResult(env.Result);
                }
                if (hasErrors)
                {
                    throw new CloudOperationException(sbResult.ToString());
                }
            }
            catch (OperationCanceledException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (SecurityException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (CloudOperationException ex)
            {
                // The CloudOperationException thrown above for errors lands here and is logged and
                // rethrown unchanged, so it is not wrapped a second time.
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (ProjectItemException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and wrapped with the same message. As a result,
                // failures after the argument checks reach the caller only as
                // OperationCanceledException, SecurityException, CloudOperationException or
                // ProjectItemException.
                Log.Error(ex.Message, ex);
                throw new CloudOperationException(ex.Message, ex);
            }
            finally
            {
                // Runs on success and on every failure, so the client created for this call is
                // always disposed.
                if (httpClient != null)
                    httpClient.Dispose();
            }
        }
    }
}
