/*
 * Inserts or updates an identity in Identities.xml under AdminFilesPath. An identity whose Id is
 * null or absent from the file gets the root's companyId attribute plus one as its Id and is
 * appended, and the attribute is raised to that value. An identity whose Id is present replaces
 * the element carrying that id attribute. The same instance is returned, with its Id set after an
 * insert.
 */
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions {
    public class FakeIdentityRepositoryClient_SaveAsync_ResultAction : WorkflowAction {
        public string AdminFilesPath;
        public Identity identity;

        public override void FromXML(XElement element) {
        }

        public override async Task<object> RunAsync(CancellationToken cancellationToken) {
            return await Task.Run(() => {
                if(identity == null)
                    throw new ArgumentNullException("identity is null");
                var idFile = Path.Combine(AdminFilesPath, "Identities.xml");
                var identitiesE = XElement.Load(idFile);
                var items = new List<Identity>();
                foreach(var itemE in identitiesE.Elements("identity")) {
                    cancellationToken.ThrowIfCancellationRequested();
                    var item = new Identity();
                    item.FromXML(itemE);
                    items.Add(item);
                }
                // The root's companyId attribute holds the highest identity id issued; for
                // example, with companyId 12 a new identity gets 13, and 13 is written back.
                var maxId = int.Parse(identitiesE.Attribute("companyId").Value);
                var hasId = false;
                if(identity.Id.HasValue) {
                    // Existing identities are parsed only for this test, and any Id that is not
                    // found leads to the insert path, where it is overwritten.
                    if(items.Any(item => item.Id == identity.Id))
                        hasId = true;
                }
                if(!hasId) {
                    var identityE = new XElement("identity");
                    maxId++;
                    identity.Id = maxId;
                    identity.ToXML(identityE);
                    identitiesE.Add(identityE);
                    identitiesE.Attribute("companyId").Value = maxId.ToString();
                    cancellationToken.ThrowIfCancellationRequested();
                    identitiesE.Save(idFile);
                }
                else {
                    var identityE = new XElement("identity");
                    identity.ToXML(identityE);
                    identitiesE.Elements("identity").First(e => (int?)e.Attribute("id") == identity.Id).ReplaceWith(identityE);
                    // As in the insert path, cancellation is checked only just before Save, so a
                    // cancelled run leaves the file unchanged.
                    cancellationToken.ThrowIfCancellationRequested();
                    identitiesE.Save(idFile);
                }

                return identity;
            }).ConfigureAwait(false);
        }
    }
}
