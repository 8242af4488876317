/*
 * Stands in for a code-unit repository client by replaying workflow actions configured from an XML
 * substitution file instead of calling a service. FromXML reads the required RepositoriesDir
 * element and then lets the base class load the rest, including the Actions lists. Each interface
 * method runs on the thread pool, takes the action list stored in Actions under its own method
 * name, and awaits the actions one by one in list order. Actions of that method's own
 * result-action type first receive the combined repository folder, RepositoryId and the call's
 * arguments; any other action runs unchanged. Every failure inside the loop is logged and rethrown
 * to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

using Elbetix.SiriusCAD.Cloud.Client.NetClients;
using Elbetix.SiriusCAD.Cloud.Client.Substitution;
using Elbetix.SiriusCAD.Cloud.Common;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients
{
    /// <summary>
    /// Задает фейковый объект ICDURepositoryClient
    /// </summary>
    public class FakeCDURepositoryClient : FakeWEBServiceClient, ICDURepositoryClient
    {
        /// <summary>
        /// One logger for the type, shared by all instances and used for the start, done and error
        /// messages of each operation.
        /// </summary>
        private static readonly  log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Инициализирует новый экземпляр объекта
        /// </summary>
        public FakeCDURepositoryClient()
        {
        }

        /// <summary>
        /// Задает каталог репозитариев участника
        /// </summary>
        public string RepositoriesDir { get; set; }

        /// <summary>
        /// Задает уникальный код репозитария
        /// </summary>
        public Guid RepositoryId { get; set; }

        #region IWSWorkflow
        /// <see cref="IWSWorkflow"/>
        public override void FromXML(XElement element)
        {
            // The null check sits before the try block, so a null element surfaces as
            // ArgumentNullException rather than being wrapped in SubstitutionException.
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }

            try
            {
                // RepositoriesDir is mandatory; a missing element stops loading with a message
                // that includes the element's path from GetXElementPath.
                XElement xeRepositoriesDir = element.Element("RepositoriesDir");
                if(xeRepositoriesDir == null)
                {
                    throw new SubstitutionException($"Error substitution file loading: {GetXElementPath(element)} <RepositoriesDir> required");
                }
                // Assigned before base.FromXML runs, so if the base loading throws,
                // RepositoriesDir still keeps this new value. An empty element gives an empty
                // string, and Path.Combine later yields SubstBaseDir alone.
                RepositoriesDir = xeRepositoriesDir.Value;
                
                
                // The base class reads the remaining settings only after RepositoriesDir has been
                // taken from the element.
                base.FromXML(element);
            }
            catch(SubstitutionException seEx)
            {
                // Already the expected type, so it is rethrown unchanged with its original stack.
                throw;
            }
            catch(Exception ex)
            {
                // Any other failure, including one from base.FromXML, is wrapped so callers only
                // have to catch SubstitutionException; the original exception stays available as
                // InnerException.
                throw new SubstitutionException(ex.Message, ex);
            }
        }
        #endregion //IWSWorkflow

        /// <see cref="ICDURepositoryClient.DeleteCodeUnitAsync"/>
        public async Task DeleteCodeUnitAsync(CancellationToken cancellationToken,
                                              Guid typeId)
        {
            try
            {
                // Task.Run moves the action loop to the thread pool; awaiting it carries any
                // exception from an action out to the catch below, and ConfigureAwait(false)
                // resumes without returning to the caller's context.
                await Task.Run(async () =>
                {
                    Log.Info("FakeCDURepositoryClient.DeleteCodeUnitAsync started...");

                    // The list stored under this method's name drives the whole call; each action
                    // is awaited before the next one starts.
                    IList<WorkflowAction> workflowActions = Actions[nameof(DeleteCodeUnitAsync)];
                    foreach (WorkflowAction workflowAction in workflowActions)
                    {
                        // Тут нужен type cast, потому что нам нужно параметры вручную подоставлять будет, а для них нужен каст
                        if (workflowAction is Actions.FakeCDURepositoryClient_DeleteCodeUnitAsync_ResultAction resultAction)
                        {
                            // Path.Combine joins the substitution base folder with the configured
                            // folder, e.g. "base" and "repos" give "base\repos" on Windows; if
                            // RepositoriesDir is a rooted path, Path.Combine returns it as it is.
                            resultAction.RepositoriesDir = Path.Combine(SubstBaseDir, RepositoriesDir);

                            resultAction.RepositoryId = RepositoryId;

                            // The interface argument typeId reaches the action as its Id.
                            resultAction.Id = typeId;

                            await resultAction.RunAsync(cancellationToken);
                        }
                        else
                        {
                            // Actions of any other type run with no parameters supplied.
                            await workflowAction.RunAsync(cancellationToken);
                        }
                    }

                    Log.Info("FakeCDURepositoryClient.DeleteCodeUnitAsync() done");
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The error is logged with the exception attached, and the bare throw rethrows it
                // with the original stack trace.
                Log.Error($"FakeCDURepositoryClient.DeleteCodeUnitAsync(): {ex.Message}", ex);
                throw;
            }

         }

        /// <see cref="ICDURepositoryClient.EnumCodeUnitsAsync"/>
        public async Task<List<CDUInfo>> EnumCodeUnitsAsync(CancellationToken cancellationToken)
        {
            try
            {
                return await Task.Run(async () =>
                {
                    Log.Info("FakeCDURepositoryClient.EnumMembersAsync started...");
                    // Stays null unless a result action runs; with several result actions in the
                    // list, the value from the last one is returned.
                    List<CDUInfo> result = null;

                    IList<WorkflowAction> workflowActions = Actions[nameof(EnumCodeUnitsAsync)];
                    foreach (WorkflowAction workflowAction in workflowActions)
                    {
                        // тут нужен type cast, потому что нам нужно параметры вручную подоставлять будет, а для них нужен каст
                        if (workflowAction is Actions.FakeCDURepositoryClient_EnumCodeUnitsAsync_ResultAction resultAction)
                        {
                            resultAction.RepositoriesDir = Path.Combine(SubstBaseDir, RepositoriesDir);

                            resultAction.RepositoryId = RepositoryId;

                            // RunAsync returns object, so the result has to be cast to the list
                            // type below.
                            object res = await resultAction.RunAsync(cancellationToken);
                            // The as cast yields null when the action returns anything other than
                            // List<CDUInfo>, so the caller can receive null.
                            result = res as List<CDUInfo>;
                        }
                        else
                        {
                            await workflowAction.RunAsync(cancellationToken);
                        }
                    }

                    Log.Info("FakeCDURepositoryClient.EnumMembersAsync() done");
                    // Returned after all actions have run, so later non-result actions still
                    // execute before the caller gets the list.
                    return result;

                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"FakeCDURepositoryClient.EnumMembersAsync(): {ex.Message}", ex);
                throw;
            }

        }

        /// <see cref="ICDURepositoryClient.GetCodeUnitAsync"/>
        public async Task GetCodeUnitAsync(CancellationToken cancellationToken,
                                           Guid typeId,
                                           string destDir,
                                           bool useExportFileName)
        {
            try
            {
                await Task.Run(async () =>
                {
                    Log.Info("FakeCDURepositoryClient.GetCodeUnitAsync started...");

                    IList<WorkflowAction> workflowActions = Actions[nameof(GetCodeUnitAsync)];
                    foreach (WorkflowAction workflowAction in workflowActions)
                    {
                        // Тут нужен type cast, потому что нам нужно параметры вручную подоставлять будет, а для них нужен каст
                        if (workflowAction is Actions.FakeCDURepositoryClient_GetCodeUnitAsync_ResultAction resultAction)
                        {
                            resultAction.RepositoriesDir = Path.Combine(SubstBaseDir, RepositoriesDir);

                            resultAction.RepositoryId = RepositoryId;

                            resultAction.Id = typeId;

                            // DestDir and UseExportFileName are forwarded unchanged; this method
                            // does not check that destDir exists.
                            resultAction.DestDir = destDir;

                            resultAction.UseExportFileName = useExportFileName;

                            await resultAction.RunAsync(cancellationToken);
                        }
                        else
                        {
                            await workflowAction.RunAsync(cancellationToken);
                        }
                    }

                    Log.Info("FakeCDURepositoryClient.GetCodeUnitAsync() done");
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"FakeCDURepositoryClient.GetCodeUnitAsync(): {ex.Message}", ex);
                throw;
            }

        }

        /// <see cref="ICDURepositoryClient.GetRepositoryInfoAsync"/>
        public async Task<RepositoryInfo> GetRepositoryInfoAsync(CancellationToken cancellationToken)
        {
            try
            {
                return await Task.Run(async () =>
                {
                    Log.Info("FakeCDURepositoryClient.GetRepositoryInfoAsync started...");
                    // As in EnumCodeUnitsAsync, the value stays null without a result action, and
                    // the last result action wins.
                    RepositoryInfo result = null;

                    IList<WorkflowAction> workflowActions = Actions[nameof(GetRepositoryInfoAsync)];
                    foreach (WorkflowAction workflowAction in workflowActions)
                    {
                        // Тут нужен type cast, потому что нам нужно параметры вручную подоставлять будет, а для них нужен каст
                        if (workflowAction is Actions.FakeCDURepositoryClient_GetRepositoryInfoAsync_ResultAction resultAction)
                        {
                            resultAction.RepositoriesDir = Path.Combine(SubstBaseDir, RepositoriesDir);

                            resultAction.RepositoryId = RepositoryId;

                            object res = await resultAction.RunAsync(cancellationToken);
                            // A result that is not a RepositoryInfo becomes null through the as
                            // cast.
                            result = res as RepositoryInfo;
                        }
                        else
                        {
                            await workflowAction.RunAsync(cancellationToken);
                        }
                    }

                    Log.Info("FakeCDURepositoryClient.GetRepositoryInfoAsync() done");
                    return result;
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"FakeCDURepositoryClient.GetRepositoryInfoAsync(): {ex.Message}", ex);
                throw;
            }

        }

        /// <see cref="ICDURepositoryClient.PutCodeUnitAsync"/>
        public async Task PutCodeUnitAsync(CancellationToken cancellationToken,
                                           Guid typeId,
                                           string srcDir)
        {
            try
            {
                await Task.Run(async () =>
                {
                    Log.Info("FakeCDURepositoryClient.PutCodeUnitAsync started...");

                    IList<WorkflowAction> workflowActions = Actions[nameof(PutCodeUnitAsync)];
                    foreach (WorkflowAction workflowAction in workflowActions)
                    {
                        // Тут нужен type cast, потому что нам нужно параметры вручную подоставлять будет, а для них нужен каст
                        if (workflowAction is Actions.FakeCDURepositoryClient_PutCodeUnitAsync_ResultAction resultAction)
                        {
                            resultAction.RepositoriesDir = Path.Combine(SubstBaseDir, RepositoriesDir);

                            resultAction.RepositoryId = RepositoryId;

                            resultAction.Id = typeId;

                            // srcDir is passed through to the action without any check of its
                            // value.
                            resultAction.SrcDir = srcDir;

                            await resultAction.RunAsync(cancellationToken);
                        }
                        else
                        {
                            await workflowAction.RunAsync(cancellationToken);
                        }
                    }

                    Log.Info("FakeCDURepositoryClient.PutCodeUnitAsync() done");
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Logged with the exception attached and rethrown unchanged, like the other
                // operations.
                Log.Error($"FakeCDURepositoryClient.PutCodeUnitAsync(): {ex.Message}", ex);
                throw;
            }

        }
    }
}
