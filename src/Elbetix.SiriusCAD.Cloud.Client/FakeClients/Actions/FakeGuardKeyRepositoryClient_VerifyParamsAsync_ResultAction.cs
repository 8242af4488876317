/*
 * Fake check of guard key parameters against GuardKeys.xml in AdminFilesPath, run on a pool thread
 * without writing anything. It parses each guardKey element in turn. It returns an empty
 * GuardKeyVerifyResult for the first element whose Id equals id, or null when none matches.
 */
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.IO;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions
{
    class FakeGuardKeyRepositoryClient_VerifyParamsAsync_ResultAction : WorkflowAction
    {
        public string AdminFilesPath;
        public uint id;

        public FakeGuardKeyRepositoryClient_VerifyParamsAsync_ResultAction()
        {

        }
        /// <summary>
        /// The workflow XML is ignored; callers assign AdminFilesPath and id directly.
        /// </summary>
        public override void FromXML(XElement element)
        {

        }

        public override async Task<Object> RunAsync(CancellationToken cancellationToken)
        {
            return await Task.Run(() =>
            {
                XElement mainElement = XElement.Load(Path.Combine(AdminFilesPath, "GuardKeys.xml"));

                foreach (var element in mainElement.Elements("guardKey"))
                {
                    // Cancellation is checked once per element, so a long key list can be
                    // abandoned partway through the scan.
                    cancellationToken.ThrowIfCancellationRequested();

                    var guardKey = new GuardKey();
                    guardKey.FromXML(element);
                    if (guardKey.Id == id)
                    {
                        return new GuardKeyVerifyResult();
                    }
                }

                // ключ не найден (как 404 у сервера)
                return (GuardKeyVerifyResult)null;
            })
          .ConfigureAwait(false);
        }
    }
}
