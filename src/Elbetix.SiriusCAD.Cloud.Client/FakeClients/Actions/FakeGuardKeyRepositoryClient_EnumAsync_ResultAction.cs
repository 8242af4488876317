/*
 * Fake enumeration of guard keys read from GuardKeys.xml under AdminFilesPath. FromXML ignores its
 * element, so the path has to be assigned directly before RunAsync runs. Each run rereads the file
 * and builds a fresh list.
 */
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using Elbetix.SiriusCAD.Cloud.Client;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Collections.Generic;
using System.IO;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions
{
    class FakeGuardKeyRepositoryClient_EnumAsync_ResultAction : WorkflowAction
    {
        /// <summary>
        /// Directory holding GuardKeys.xml; it is combined with the file name on every RunAsync.
        /// </summary>
        public string AdminFilesPath;

        public FakeGuardKeyRepositoryClient_EnumAsync_ResultAction()
        {

        }
        public override void FromXML(XElement element)
        {

        }

        public override async Task<Object> RunAsync(CancellationToken cancellationToken)
        {
            return await Task.Run(() =>
            {
                List<GuardKey> result = new List<GuardKey>();

                XElement mainElement = XElement.Load(Path.Combine(AdminFilesPath, "GuardKeys.xml"));

                // Only direct <guardKey> children of the root are read, in document order; a root
                // with none yields an empty list.
                foreach (var element in mainElement.Elements("guardKey"))
                {
                    // Checked once per element, so a cancellation throws
                    // OperationCanceledException out of the task and the partial list is dropped.
                    cancellationToken.ThrowIfCancellationRequested();

                    var guardKey = new GuardKey();
                    guardKey.FromXML(element);

                    result.Add(guardKey);
                }

                return result;
            })
          .ConfigureAwait(false);
        }
    }
}
