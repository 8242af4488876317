/*
 * Deletes one company from companies.xml under AdminFilesPath. It loads the whole file, removes
 * the first company element whose id attribute equals id and saves the file. A missing match
 * throws NotFoundException, with the id in hex.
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
    public class FakeCompanyRepositoryClient_DeleteAsync_ResultAction : WorkflowAction {
        public string AdminFilesPath;
        public int id;

        public override void FromXML(XElement element) {
        }
        public override async Task<object> RunAsync(CancellationToken cancellationToken) {
            return await Task.Run(() => {
                var compFile = Path.Combine(AdminFilesPath, "companies.xml");
                var companiesE = XElement.Load(compFile);
                // The (int?) cast gives null for an element without an id attribute, and null
                // never equals id, so such elements are skipped.
                var itemE = companiesE.Elements("company").FirstOrDefault(e => (int?)e.Attribute("id") == id);
                if(itemE == null)
                    throw new NotFoundException(string.Format(MsgStrings.NotFoundMsg, "0x" + id.ToString("X")));
                itemE.Remove();
                // Cancellation is checked only after the in-memory removal and before Save, so a
                // cancelled run leaves the file unchanged.
                cancellationToken.ThrowIfCancellationRequested();
                companiesE.Save(compFile);
                return (object)null;
            }).ConfigureAwait(false);
        }
    }
}
