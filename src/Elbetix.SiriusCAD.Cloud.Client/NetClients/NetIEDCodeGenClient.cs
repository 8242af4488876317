/*
 * Compiles a configuration project held in a local directory by running a chain of workflow steps
 * against the code-generation web service. CompileAsync checks both directories, opens an
 * HttpClient from the base class, fills a shared environment with the input file list, and then
 * drives the steps until one of them returns null. When the chain ends, it summarises the
 * collected errors and warnings, reports that text through progress, and passes the raw result to
 * the optional handler. The call fails if any error was collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.IO;
using Newtonsoft.Json;
using log4net;
using Elbetix.SiriusCAD.Cloud.Common;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients
{
  public class NetIEDCodeGenClient : NetWEBServiceClient, IIEDCodeGenClient
  {
    private static readonly ILog Log = LogManager.GetLogger("Elbetix.SiriusCAD.Cloud.Client.NetClients.NetIEDCodeGenClient");

    /// <summary>
    /// The handler may be null; the result is then only summarised and reported, not passed on.
    /// </summary>
    public NetIEDCodeGenClient(IProgress<List<string>> progress, Uri uri, ICodeGenResultHandler resulthandler)
      : base(progress, uri)
    {
      ResultHandler = resulthandler;
    }

    public ICodeGenResultHandler ResultHandler { get; set; }

    /// <summary>
    /// Компиляция рабочего конфигурационного проекта sourceDir на сервере.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <param name="sourceDir">Xml проект для компиляции.</param>
    /// <param name="resultDir">Директоря для полученных файлов.</param>
    /// <returns>Task</returns>
    public async Task CompileAsync(CancellationToken cancellationToken, string sourceDir, string resultDir)
    {
      // Both directories must already exist; this check runs before the try, so the
      // ArgumentException reaches the caller unwrapped and no HttpClient is created.
      if (string.IsNullOrEmpty(sourceDir) || !Directory.Exists(sourceDir))
      {
        throw new ArgumentException("sourceDir");
      }
      if (string.IsNullOrEmpty(resultDir) || !Directory.Exists(resultDir))
      {
        throw new ArgumentException("resultDir");
      }
      HttpClient httpClient = null;
      try
      {
        httpClient = CreateClient(Uri);
        Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);
        Log.DebugFormat("sourceDir={0}, resultDir={1}", sourceDir, resultDir);
        // Every workflow step receives this one environment object, which carries the client, the
        // directories and the input list between steps; TaskId, Ask and TotalProgressItemsCount
        // start at zero or null here.
        var env = new NetIEDCodeGenClientStateMachine.StateMachineEnv
        {
          ServiceProvider = this,
          Log = Log,
          Progress = this.Progress,
          HttpClient = httpClient,
          TotalProgressItemsCount = 0,
          SourceDir = sourceDir,
          ResultDir = resultDir,
          TaskId = 0,
          Ask = null
        };
        var fileEnumerator = new FileEnumerator();
        foreach (string file in fileEnumerator.GetFilePaths(sourceDir))
        {
          var inputFileDescr = new InputFileDescr(sourceDir, file);
          env.InputFiles.Add(inputFileDescr);
        }
        // The chain always starts with task creation; each ExecuteAsync returns the next step and
        // null ends the loop, so the cancellation token is used only inside the steps.
        NetIEDCodeGenClientStateMachine.WorkflowStepAbstract step = new NetIEDCodeGenClientStateMachine.WorkflowStepCreateTask(env);
        while (step != null)
        {
          step = await step.ExecuteAsync(cancellationToken).ConfigureAwait(false);
        }

        bool hasErrors = env.Result.errorMessages.Count > 0;
        bool hasWarnings = env.Result.warningMessages.Count > 0;
        StringBuilder sbResult = new StringBuilder(MsgStrings.Result_Finished);
        // Exactly one suffix is appended after a space: for example, 0 errors and 2 warnings gives
        // the finished text followed by the warnings-only message.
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
        // The handler runs before the error check below, so it receives the result even when the
        // call then fails.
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
        // Any exception type not listed above is logged and wrapped, keeping the original as the
        // inner exception.
        Log.Error(ex.Message, ex);
        throw new CloudOperationException(ex.Message, ex);
      }
      finally
      {
        // The client is created per call and disposed here whether the steps finished, failed or
        // were cancelled.
        if (httpClient != null)
          httpClient.Dispose();
      }
    }
  }
}
