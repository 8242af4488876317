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

        public string AdminFilesPath;

        public FakeGuardKeyRepositoryClient()
        {
        }

        public override void FromXML(XElement element)
        {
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
                return await Task.Run(async () =>
                    {
                        Log.Info($"FakeGuardKeyRepositoryClient.EnumAsync() started...");

                        List<GuardKey> result = null;

                        IList<WorkflowAction> actions = Actions["EnumAsync"];

                        foreach (WorkflowAction action in actions)
                        {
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
    }
}
