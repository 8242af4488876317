using log4net;
using Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients
{
    /// <summary>
    /// Data generator for burning guard keys.
    /// </summary>
    public partial class FakeGuardKeyBurnDataGeneratorClient : FakeWEBServiceClient, IGuardKeyBurnDataGeneratorClient
    {
        #region Private

        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion


        public FakeGuardKeyBurnDataGeneratorClient()
        {
        }
        /// <summary>
        /// Burn data for a guard key. It is licence material: no substitute is made,
        /// the configured actions are run and the request is refused as the server does.
        /// </summary>
        public async Task<GuardKeyBurnData> GetBurnData(CancellationToken cancellationToken, uint id)
        {
            try
            {
                // The explicit type argument is needed because the lambda never returns a value,
                // so the result type cannot be inferred.
                return await Task.Run<GuardKeyBurnData>(async () =>
                    {
                        Log.Info($"FakeGuardKeyBurnDataGeneratorClient.GetBurnData() started...");

                        IList<WorkflowAction> actions = Actions["GetBurnData"];

                        foreach (WorkflowAction action in actions)
                        {
                            // Actions run in configured order; an exception from one of them
                            // replaces the SecurityException below.
                            await action.RunAsync(cancellationToken);
                        }

                        // Reached only after every action completed; the id is never read.
                        throw new SecurityException(MsgStrings.ResponseErrorForbidden);
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Logged and rethrown unchanged, so callers see the SecurityException itself.
                Log.Error($"FakeGuardKeyBurnDataGeneratorClient.GetBurnData(): {ex.Message}", ex);
                throw;
            }
        }
    }
}
