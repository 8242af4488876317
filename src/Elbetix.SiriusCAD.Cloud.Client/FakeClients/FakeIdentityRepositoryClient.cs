/*
 * Stands in for the user repository by running, for each call, the workflow actions configured
 * under that method's name on a thread-pool task. FromXML sets AdminFilesPath, which each result
 * action receives along with the call's own argument, such as the identity to save, the login or
 * the id. Values returned by result actions become the call's result. The login check also lets
 * other actions supply a boolean through their text form. Exceptions are logged and rethrown
 * unchanged.
 */
using log4net;
using Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions;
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
    /// Repository for users
    /// </summary>
    public class FakeIdentityRepositoryClient : FakeWEBServiceClient, IIdentityRepositoryClient
    {
        #region Private

        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        /// <summary>
        /// Path of the AdminFiles folder under SubstBaseDir, assigned by FromXML and copied into
        /// each result action at call time.
        /// </summary>
        public string AdminFilesPath;

        /// <summary>
        /// Constructor
        /// </summary>
        public FakeIdentityRepositoryClient()
        {
        }

        public override void FromXML(XElement element)
        {
            // Uses SubstBaseDir as it stands when FromXML is entered, before the base class reads
            // the element.
            AdminFilesPath = Path.Combine(SubstBaseDir, "AdminFiles");
            base.FromXML(element);
        }
        /// <summary>
        /// Enumerates users.
        /// </summary>
        public async Task<List<Identity>> EnumAsync(CancellationToken cancellationToken)
        {
            try
            {
                return await Task.Run(async () =>
                    {
                        Log.Info("FakeIdentityRepositoryClient.EnumAsync() started...");

                        List<Identity> result = null;

                        IList<WorkflowAction> actions = Actions["EnumAsync"];

                        foreach (WorkflowAction action in actions)
                        {
                            // A matching result action supplies the list. The last one wins, and
                            // no such action, or a return that is not a list, leaves null.
                            if (action is FakeIdentityRepositoryClient_EnumAsync_ResultAction)
                            {
                                (action as FakeIdentityRepositoryClient_EnumAsync_ResultAction).AdminFilesPath = AdminFilesPath;
                                object o = await action.RunAsync(cancellationToken);
                                result = o as List<Identity>;
                            }
                            else
                            {
                                await action.RunAsync(cancellationToken);
                            }
                        }

                        Log.Info($"FakeIdentityRepositoryClient.EnumAsync() done");
                        return result;
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"FakeIdentityRepositoryClient.EnumAsync(): {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Runs the SaveAsync actions. The result action gets the identity to save, and whatever
        /// Identity it returns becomes the result; any other type gives null through the as cast.
        /// </summary>
        public async Task<Identity> SaveAsync(CancellationToken cancellationToken, Identity identity)
        {
            try
            {
                return await Task.Run(async () =>
                    {
                        Log.Info("FakeIdentityRepositoryClient.SaveAsync() started...");

                        Identity result = null;

                        IList<WorkflowAction> actions = Actions["SaveAsync"];

                        foreach (WorkflowAction action in actions)
                        {
                            if (action is FakeIdentityRepositoryClient_SaveAsync_ResultAction)
                            {
                                (action as FakeIdentityRepositoryClient_SaveAsync_ResultAction).AdminFilesPath = AdminFilesPath;
                                (action as FakeIdentityRepositoryClient_SaveAsync_ResultAction).identity = identity;
                                object o = await action.RunAsync(cancellationToken);
                                result = o as Identity;
                            }
                            else
                            {
                                await action.RunAsync(cancellationToken);
                            }
                        }

                        Log.Info($"FakeIdentityRepositoryClient.SaveAsync() done");
                        return result;
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"FakeIdentityRepositoryClient.SaveAsync(): {ex.Message}", ex);
                throw;
            }
        }

        public async Task<bool> CheckLoginExistsAsync(CancellationToken cancellationToken, string login)
        {
            try
            {
                return await Task.Run(async () =>
                    {
                        Log.Info("FakeIdentityRepositoryClient.CheckLoginExistsAsync() started...");

                        // Starts false, and each action may overwrite it, so the last action that
                        // yields a boolean decides; with no actions the answer is false.
                        bool result = false;

                        IList<WorkflowAction> actions = Actions["CheckLoginExistsAsync"];

                        foreach (WorkflowAction action in actions)
                        {
                            if (action is FakeIdentityRepositoryClient_CheckLoginExistsAsync_ResultAction)
                            {
                                (action as FakeIdentityRepositoryClient_CheckLoginExistsAsync_ResultAction).AdminFilesPath = AdminFilesPath;
                                (action as FakeIdentityRepositoryClient_CheckLoginExistsAsync_ResultAction).login = login;
                                // The result action's return is unboxed with a direct cast, so it
                                // must return a bool; a null or another type throws, and the
                                // exception is logged and rethrown.
                                result = (bool)await action.RunAsync(cancellationToken);
                            }
                            else
                            {
                                bool b;
                                // Other actions count only if the ToString of their return value
                                // parses as a boolean, ignoring case. A return of True or false
                                // sets the result, while text like yes leaves it unchanged.
                                // ToString is called directly, so such an action must return a
                                // non-null object.
                                if (Boolean.TryParse((await action.RunAsync(cancellationToken)).ToString(), out b))
                                {
                                    result = b;
                                }
                            }
                        }

                        Log.Info($"FakeIdentityRepositoryClient.CheckLoginExistsAsync() done");
                        return result;
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"FakeIdentityRepositoryClient.CheckLoginExistsAsync(): {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Runs the DeleteAsync actions in order. The result action gets the id first, and nothing
        /// is returned.
        /// </summary>
        public async Task DeleteAsync(CancellationToken cancellationToken, int id)
        {
            try
            {
                // An exception from any action skips the rest of the list and reaches the catch
                // below.
                await Task.Run(async () =>
                    {
                        Log.Info("FakeIdentityRepositoryClient.DeleteAsync() started...");

                        IList<WorkflowAction> actions = Actions["DeleteAsync"];

                        foreach (WorkflowAction action in actions)
                        {
                            if (action is FakeIdentityRepositoryClient_DeleteAsync_ResultAction)
                            {
                                (action as FakeIdentityRepositoryClient_DeleteAsync_ResultAction).AdminFilesPath = AdminFilesPath;
                                (action as FakeIdentityRepositoryClient_DeleteAsync_ResultAction).id = id;
                                await action.RunAsync(cancellationToken);
                            }
                            else
                            {
                                await action.RunAsync(cancellationToken);
                            }
                        }

                        Log.Info($"FakeIdentityRepositoryClient.DeleteAsync() done");
                        return;
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"FakeIdentityRepositoryClient.DeleteAsync(): {ex.Message}", ex);
                throw;
            }
        }
    }
}
