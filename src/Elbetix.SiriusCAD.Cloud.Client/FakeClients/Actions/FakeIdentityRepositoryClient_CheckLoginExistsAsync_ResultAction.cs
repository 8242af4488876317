/*
 * Reports whether any identity in Identities.xml under AdminFilesPath has an account element whose
 * login attribute equals login. The bool result is returned boxed as object.
 */
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions {
    public class FakeIdentityRepositoryClient_CheckLoginExistsAsync_ResultAction : WorkflowAction {
        public string AdminFilesPath;
        public string login;

        public override void FromXML(XElement element) {
        }

        public override async Task<object> RunAsync(CancellationToken cancellationToken) {
            return await Task.Run(() => {
                var identitiesE = XElement.Load(Path.Combine(AdminFilesPath, "Identities.xml"));
                // The ?. and the string cast turn an identity without an account or a login into
                // null, so such an identity matches only when login itself is null.
                return identitiesE.Elements("identity").Any(e => (string)e.Element("account")?.Attribute("login") == login);
            }).ConfigureAwait(false);
        }
    }
}
