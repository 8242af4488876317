/*
 * Stands in for the service that posts a DAID collection. postDAIDCollection runs the actions
 * configured under that name on a thread-pool task and returns what the matching result action
 * yields. That action gets the caller's cidPath and FakeCollectionJsonPath, which FromXML must set
 * beforehand. Errors are logged and rethrown.
 */
using log4net;
using Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel;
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
    /// Client for DAID collection items
    /// </summary>
    public class FakeDAIDCollectionItemClient : FakeWEBServiceClient, IDAIDCollectionItemClient
    {
        #region Private

        /// <summary>
        /// The logger name is a fixed string, not taken from the type by reflection.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger("Elbetix.SiriusCAD.Cloud.Client.FakeClients.FakeDAIDCollectionItemClient");
        #endregion
        #region Properties

        /// <summary>
        /// Set only by FromXML, to a folder named FakeDAIDCollectionItemClientPath under
        /// SubstBaseDir.
        /// </summary>
        public string FakeCollectionJsonPath { get; set; }

        #endregion

        public FakeDAIDCollectionItemClient()
        {
        }

        public override void FromXML(XElement element)
        {
            FakeCollectionJsonPath = Path.Combine(SubstBaseDir, @"FakeDAIDCollectionItemClientPath");
            base.FromXML(element);
        }

        /// <summary>
        /// Posts DAID collection
        /// </summary>
        public async Task<List<AmDAIDCollectionItem>> postDAIDCollection(CancellationToken cancellationToken, string cidPath)
        {
            try
            {
                return await Task.Run(async () =>
                    {
                        Log.Info($"FakeDAIDCollectionItemClient.postDAIDCollection started...");

                        List<AmDAIDCollectionItem> result = null;

                        // The action list is keyed by the method name exactly as written, with a
                        // lower-case p.
                        IList<WorkflowAction> actions = Actions["postDAIDCollection"];

                        foreach (WorkflowAction action in actions)
                        {
                            // cidPath is passed through untouched. The last matching result action
                            // decides the list, and null is returned when none is configured or it
                            // returns another type.
                            if (action is FakeDAIDCollectionItemClient_postDAIDCollection_ResultAction)
                            {
                                (action as FakeDAIDCollectionItemClient_postDAIDCollection_ResultAction).cidPath = cidPath;
                                (action as FakeDAIDCollectionItemClient_postDAIDCollection_ResultAction).FakeCollectionJsonPath = FakeCollectionJsonPath;
                                object o = await action.RunAsync(cancellationToken);
                                result = o as List<AmDAIDCollectionItem>;
                            }
                            else
                            {
                                await action.RunAsync(cancellationToken);
                            }
                        }

                        Log.Info($"FakeDAIDCollectionItemClient.postDAIDCollection() done");
                        return result;
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Logs the exception message, then rethrows the original exception.
                Log.Error($"FakeDAIDCollectionItemClient.postDAIDCollection(): {ex.Message}", ex);
                throw;
            }
        }
    }
}
