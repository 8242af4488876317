/*
 * Deletes one identity from Identities.xml under AdminFilesPath. It loads the file, removes the
 * first identity element whose id attribute equals id and saves the file again. A missing match
 * throws NotFoundException.
 */
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions {
    public class FakeIdentityRepositoryClient_DeleteAsync_ResultAction : WorkflowAction {
        public string AdminFilesPath;
        public int id;

        public override void FromXML(XElement element) {
        }

        public override async Task<object> RunAsync(CancellationToken cancellationToken) {
            return await Task.Run(() => {
                var idFile = Path.Combine(AdminFilesPath, "Identities.xml");
                var identitiesE = XElement.Load(idFile);
                // Elements without an id attribute cast to null and never match.
                var itemE = identitiesE.Elements("identity").FirstOrDefault(e => (int?)e.Attribute("id") == id);
                // The message shows the id in hex; for example, id 255 appears as 0xFF.
                if(itemE == null)
                    throw new NotFoundException(string.Format(MsgStrings.NotFoundMsg, "0x" + id.ToString("X")));
                itemE.Remove();
                // The token is checked only after the in-memory removal and before Save, so a
                // cancelled run leaves the file untouched.
                cancellationToken.ThrowIfCancellationRequested();
                identitiesE.Save(idFile);
                return (object)null;
            }).ConfigureAwait(false);
        }
    }
}
