using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using System;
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
                return 0;
            }).ConfigureAwait(false);
        }
    }
}
