/*
 * Fake deletion of a guard key from the local file GuardKeys.xml in AdminFilesPath. The caller
 * sets AdminFilesPath and id, and RunAsync loads the file on a pool thread. It finds the first
 * guardKey element whose parsed Id equals id, removes it and saves the file. A missing key throws
 * NotFoundException; success yields null.
 */
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.IO;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions
{
    class FakeGuardKeyRepositoryClient_DeleteAsync_ResultAction : WorkflowAction
    {
        public string AdminFilesPath;
        public uint id;

        public FakeGuardKeyRepositoryClient_DeleteAsync_ResultAction()
        {

        }
        /// <summary>
        /// Nothing is read from the workflow XML; both fields must be assigned directly before
        /// RunAsync.
        /// </summary>
        public override void FromXML(XElement element)
        {

        }

        public override async Task<Object> RunAsync(CancellationToken cancellationToken)
        {
            return await Task.Run(() =>
            {
                var keysFile = Path.Combine(AdminFilesPath, "GuardKeys.xml");
                XElement mainElement = XElement.Load(keysFile);

                XElement keyElement = null;
                foreach (var element in mainElement.Elements("guardKey"))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var guardKey = new GuardKey();
                    guardKey.FromXML(element);
                    if (guardKey.Id == id)
                    {
                        keyElement = element;
                        break;
                    }
                }

                if (keyElement == null)
                {
                    // The id is shown in upper-case hex, so id 255 appears as 0xFF.
                    throw new NotFoundException(string.Format(MsgStrings.NotFoundMsg, "0x" + id.ToString("X")));
                }

                keyElement.Remove();
                // Checked after the in-memory removal but before Save, so a cancellation here
                // leaves the file on disk unchanged.
                cancellationToken.ThrowIfCancellationRequested();
                mainElement.Save(keysFile);

                return (Object)null;
            })
          .ConfigureAwait(false);
        }
    }
}
