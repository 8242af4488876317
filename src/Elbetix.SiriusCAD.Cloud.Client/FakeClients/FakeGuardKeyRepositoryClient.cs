/*
 * Stands in for the guard key repository: each of its calls runs the workflow actions configured
 * under the method's name on a thread-pool task. The action of the method's own result type
 * receives AdminFilesPath, set by FromXML from SubstBaseDir, and the key id where there is one.
 * Its return value, cast to the expected type, becomes the result. Other actions run in list order
 * for side effects. Failures are logged and rethrown unchanged.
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
    /// Repository for guard keys.
    /// </summary>
    public partial class FakeGuardKeyRepositoryClient : FakeWEBServiceClient, IGuardKeyRepositoryClient
    {
        #region Private

        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        /// <summary>
        /// Folder AdminFiles under SubstBaseDir, set by FromXML. Calls read it when they run, so
        /// FromXML must come before the first call.
        /// </summary>
        public string AdminFilesPath;

        public FakeGuardKeyRepositoryClient()
        {
        }

        public override void FromXML(XElement element)
        {
            // Derived from SubstBaseDir before the base class parses the element.
            AdminFilesPath = Path.Combine(SubstBaseDir, "AdminFiles");
            base.FromXML(element);
        }
        /// <summary>
        /// Enumerates guard keys.
        /// </summary>
        public async Task<List<GuardKey>> EnumAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Task.Run moves the loop to the thread pool; ConfigureAwait(false) avoids
                // resuming on the caller's context.
                return await Task.Run(async () =>
                    {
                        Log.Info($"FakeGuardKeyRepositoryClient.EnumAsync() started...");

                        List<GuardKey> result = null;

                        IList<WorkflowAction> actions = Actions["EnumAsync"];

                        foreach (WorkflowAction action in actions)
                        {
                            // The last matching result action decides the list; none configured,
                            // or a return that is not a list, gives null.
                            if (action is FakeGuardKeyRepositoryClient_EnumAsync_ResultAction)
                            {
                                (action as FakeGuardKeyRepositoryClient_EnumAsync_ResultAction).AdminFilesPath = AdminFilesPath;
                                object o = await action.RunAsync(cancellationToken);
                                result = o as List<GuardKey>;
                            }
                            else
                            {
                                await action.RunAsync(cancellationToken);
                            }
                        }

                        Log.Info($"FakeGuardKeyRepositoryClient.EnumAsync() done");
                        return result;
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"FakeGuardKeyRepositoryClient.EnumAsync(): {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Saves the parameters of a guard key.
        /// </summary>
        public async Task<GuardKey> SaveParamsAsync(CancellationToken cancellationToken, uint id, string login, string password)
        {
            // Exceptions from any action stop the loop, are logged with the method name and are
            // rethrown unchanged.
            try
            {
                return await Task.Run(async () =>
                    {
                        Log.Info($"FakeGuardKeyRepositoryClient.SaveParamsAsync() started...");

                        GuardKey result = null;

                        IList<WorkflowAction> actions = Actions["SaveParamsAsync"];

                        foreach (WorkflowAction action in actions)
                        {
                            // The result action gets AdminFilesPath and the key id before running.
                            // Its return, cast with as, becomes the result, or null when it is not
                            // a GuardKey.
                            if (action is FakeGuardKeyRepositoryClient_SaveParamsAsync_ResultAction)
                            {
                                (action as FakeGuardKeyRepositoryClient_SaveParamsAsync_ResultAction).AdminFilesPath = AdminFilesPath;
                                (action as FakeGuardKeyRepositoryClient_SaveParamsAsync_ResultAction).id = id;
                                object o = await action.RunAsync(cancellationToken);
                                result = o as GuardKey;
                            }
                            else
                            {
                                await action.RunAsync(cancellationToken);
                            }
                        }

                        Log.Info($"FakeGuardKeyRepositoryClient.SaveParamsAsync() done");
                        return result;
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"FakeGuardKeyRepositoryClient.SaveParamsAsync(): {ex.Message}", ex);
                throw;
            }
        }
        /// <summary>
        /// Verifies the parameters of a guard key (null when the key is unknown).
        /// </summary>
        public async Task<GuardKeyVerifyResult> VerifyParamsAsync(CancellationToken cancellationToken, uint id, string login, string password)
        {
            try
            {
                return await Task.Run(async () =>
                    {
                        Log.Info($"FakeGuardKeyRepositoryClient.VerifyParamsAsync() started...");

                        // Stays null unless a result action returns a GuardKeyVerifyResult.
                        GuardKeyVerifyResult result = null;

                        IList<WorkflowAction> actions = Actions["VerifyParamsAsync"];

                        foreach (WorkflowAction action in actions)
                        {
                            // The id is written onto the shared action object itself, so it stays
                            // set there after the call and is overwritten by the next one.
                            if (action is FakeGuardKeyRepositoryClient_VerifyParamsAsync_ResultAction)
                            {
                                (action as FakeGuardKeyRepositoryClient_VerifyParamsAsync_ResultAction).AdminFilesPath = AdminFilesPath;
                                (action as FakeGuardKeyRepositoryClient_VerifyParamsAsync_ResultAction).id = id;
                                object o = await action.RunAsync(cancellationToken);
                                result = o as GuardKeyVerifyResult;
                            }
                            else
                            {
                                await action.RunAsync(cancellationToken);
                            }
                        }

                        Log.Info($"FakeGuardKeyRepositoryClient.VerifyParamsAsync() done");
                        return result;
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"FakeGuardKeyRepositoryClient.VerifyParamsAsync(): {ex.Message}", ex);
                throw;
            }
        }
        /// <summary>
        /// Deletes a guard key.
        /// </summary>
        public async Task DeleteAsync(CancellationToken cancellationToken, uint id)
        {
            try
            {
                // Awaits the task without a result; an exception in any action skips the remaining
                // ones.
                await Task.Run(async () =>
                    {
                        Log.Info($"FakeGuardKeyRepositoryClient.DeleteAsync() started...");

                        IList<WorkflowAction> actions = Actions["DeleteAsync"];

                        foreach (WorkflowAction action in actions)
                        {
                            // Here the parameters are set inside the if, and a single RunAsync
                            // call below serves every action.
                            if (action is FakeGuardKeyRepositoryClient_DeleteAsync_ResultAction)
                            {
                                (action as FakeGuardKeyRepositoryClient_DeleteAsync_ResultAction).AdminFilesPath = AdminFilesPath;
                                (action as FakeGuardKeyRepositoryClient_DeleteAsync_ResultAction).id = id;
                            }
                            // Each action is awaited before the next one starts, and no return
                            // value is kept.
                            await action.RunAsync(cancellationToken);
                        }

                        Log.Info($"FakeGuardKeyRepositoryClient.DeleteAsync() done");
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"FakeGuardKeyRepositoryClient.DeleteAsync(): {ex.Message}", ex);
                throw;
            }
        }
    }
}
