/*
 * Stands in for the company repository web service: each call runs the workflow actions configured
 * under the method's name instead of reaching a server. The actions run in list order on a
 * thread-pool task. The action of the method's own result type gets AdminFilesPath and the call's
 * arguments, and its return value becomes the call's result. Other actions run only for their side
 * effects. FromXML sets AdminFilesPath, which calls then pass on. Failures are logged and rethrown
 * unchanged.
 */
using log4net;
using Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients
{
    /// <summary>
    /// Repository of companies
    /// </summary>
    public class FakeCompanyRepositoryClient : FakeWEBServiceClient, ICompanyRepositoryClient
    {
        #region Private

        /// <summary>
        /// Logger named after the declaring type, which reflection finds when the type is
        /// initialized.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        /// <summary>
        /// Folder named AdminFiles under SubstBaseDir. It is a public field, so it can be
        /// reassigned after FromXML, and each call copies its current value into the result action.
        /// </summary>
        public string AdminFilesPath;

        public FakeCompanyRepositoryClient()
        {
        }

        public override void FromXML(XElement element)
        {
            // Uses SubstBaseDir as it stands when FromXML is entered, before the base class reads
            // the element; a base directory subst gives subst\AdminFiles.
            AdminFilesPath = Path.Combine(SubstBaseDir, "AdminFiles");
            base.FromXML(element);
        }

        /// <summary>
        /// Enumerates companies
        /// </summary>
        public async Task<List<Company>> EnumAsync(CancellationToken cancellationToken)
        {
            // Any exception thrown by an action's RunAsync is logged and rethrown with throw, so
            // the caller sees the original exception and stack trace.
            try
            {
                // The action loop runs on the thread pool, and ConfigureAwait(false) lets the
                // method resume without returning to the caller's synchronization context.
                return await Task.Run(async () =>
                    {
                        Log.Info("FakeCompanyRepositoryClient.EnumAsync() started...");

                        List<Common.WebServiceModel.Company> result = null;

                        // Actions are looked up by method name, so the substitution configuration
                        // must list them under EnumAsync.
                        IList<WorkflowAction> actions = Actions["EnumAsync"];

                        foreach (WorkflowAction action in actions)
                        {
                            // Only an action of the matching result type produces the returned
                            // list. If several are configured the last one wins, and if none is,
                            // the method returns null.
                            if (action is FakeCompanyRepositoryClient_EnumAsync_ResultAction)
                            {
                                (action as FakeCompanyRepositoryClient_EnumAsync_ResultAction).AdminFilesPath = AdminFilesPath;
                                object o = await action.RunAsync(cancellationToken);
                                // The as cast yields null rather than throwing when the action
                                // returns some other type.
                                result = o as List<Common.WebServiceModel.Company>;
                            }
                            else
                            {
                                await action.RunAsync(cancellationToken);
                            }
                        }

                        Log.Info($"FakeCompanyRepositoryClient.EnumAsync() done");
                        return result;
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"FakeCompanyRepositoryClient.EnumAsync(): {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// The result action receives the company to save before it runs. Its returned object, cast
        /// with as, becomes the result, so a wrong type or no result action gives null.
        /// </summary>
        public async Task<Company> SaveAsync(CancellationToken cancellationToken, Company company)
        {
            try
            {
                return await Task.Run(async () =>
                    {
                        Log.Info("FakeCompanyRepositoryClient.SaveAsync() started...");

                        Company result = null;

                        IList<WorkflowAction> actions = Actions["SaveAsync"];

                        foreach (WorkflowAction action in actions)
                        {
                            if (action is FakeCompanyRepositoryClient_SaveAsync_ResultAction)
                            {
                                (action as FakeCompanyRepositoryClient_SaveAsync_ResultAction).AdminFilesPath = AdminFilesPath;
                                (action as FakeCompanyRepositoryClient_SaveAsync_ResultAction).company = company;
                                object o = await action.RunAsync(cancellationToken);
                                result = o as Company;
                            }
                            else
                            {
                                await action.RunAsync(cancellationToken);
                            }
                        }

                        Log.Info($"FakeCompanyRepositoryClient.SaveAsync() done");
                        return result;
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"FakeCompanyRepositoryClient.SaveAsync(): {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Runs the DeleteAsync actions in order and returns nothing. The result action gets the id
        /// before it runs, and both branches await RunAsync in the same way.
        /// </summary>
        public async Task DeleteAsync(CancellationToken cancellationToken, int id)
        {
            try
            {
                await Task.Run(async () =>
                    {
                        Log.Info("FakeCompanyRepositoryClient.DeleteAsync() started...");

                        IList<WorkflowAction> actions = Actions["DeleteAsync"];

                        foreach (WorkflowAction action in actions)
                        {
                            if (action is FakeCompanyRepositoryClient_DeleteAsync_ResultAction)
                            {
                                (action as FakeCompanyRepositoryClient_DeleteAsync_ResultAction).AdminFilesPath = AdminFilesPath;
                                (action as FakeCompanyRepositoryClient_DeleteAsync_ResultAction).id = id;
                                await action.RunAsync(cancellationToken);
                            }
                            else
                            {
                                await action.RunAsync(cancellationToken);
                            }
                        }

                        Log.Info($"FakeCompanyRepositoryClient.DeleteAsync() done");
                        return;
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"FakeCompanyRepositoryClient.DeleteAsync(): {ex.Message}", ex);
                throw;
            }
        }
    }
}
