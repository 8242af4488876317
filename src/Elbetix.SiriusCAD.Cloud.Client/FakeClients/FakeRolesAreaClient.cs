/*
 * Stands in for the roles area service. EnumAsync runs the actions configured under EnumAsync on a
 * thread-pool task and returns the list produced by the matching result action. That action gets
 * AdminFilesPath, which FromXML sets from SubstBaseDir. Other actions run only for their side
 * effects, and any failure is logged and rethrown.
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
    /// Client for roles areas.
    /// </summary>
    public class FakeRolesAreaClient : FakeWEBServiceClient, IRolesAreaClient
    {
        #region Private

        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        /// <summary>
        /// Folder AdminFiles under SubstBaseDir. It is public, so it can be replaced after FromXML,
        /// and the next call passes the new value on.
        /// </summary>
        public string AdminFilesPath;

        public FakeRolesAreaClient()
        {
        }

        public override void FromXML(XElement element)
        {
            AdminFilesPath = Path.Combine(SubstBaseDir, "AdminFiles");
            base.FromXML(element);
        }

        /// <summary>
        /// Ennumerate roles.
        /// </summary>
        public async Task<List<RolesArea>> EnumAsync(CancellationToken cancellationToken)
        {
            try
            {
                // ConfigureAwait(false) lets the continuation run without the caller's
                // synchronization context.
                return  await Task.Run(async () =>
                    {
                        Log.Info("FakeRolesAreaClient.EnumAsync() started...");

                        List<RolesArea> result = null;

                        IList<WorkflowAction> actions = Actions["EnumAsync"];

                        foreach (WorkflowAction action in actions)
                        {
                            // The last matching result action decides the list; with none
                            // configured, or a return of another type, the method returns null.
                            if (action is FakeRolesAreaClient_EnumAsync_ResultAction)
                            {
                                (action as FakeRolesAreaClient_EnumAsync_ResultAction).AdminFilesPath = AdminFilesPath;
                                object o = await action.RunAsync(cancellationToken);
                                result = o as List<RolesArea>;
                            }
                            else
                            {
                                await action.RunAsync(cancellationToken);
                            }
                        }

                        Log.Info($"FakeRolesAreaClient.EnumAsync() done");
                        return result;
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The original exception is rethrown after logging, keeping its stack trace.
                Log.Error($"FakeRolesAreaClient.EnumAsync(): {ex.Message}", ex);
                throw;
            }
        }
    }
}
