/*
 * Lists companies by loading companies.xml from AdminFilesPath and turning each company element
 * into a Company through Company.FromXML. The list is returned in file order. The caller must set
 * AdminFilesPath, because FromXML reads nothing.
 */
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions {
    class FakeCompanyRepositoryClient_EnumAsync_ResultAction : WorkflowAction {
        public string AdminFilesPath;

        public override void FromXML(XElement element) {
        }
        public override async Task<object> RunAsync(CancellationToken cancellationToken) {
            return await Task.Run(() => {

                var outlist = new List<Company>();

                var compFile = Path.Combine(AdminFilesPath, "companies.xml");
                var companiesE = XElement.Load(compFile);
                foreach(var itemE in companiesE.Elements("company")) {
                    // The token is checked before each element, so a cancellation ends the run
                    // with OperationCanceledException and no partial list.
                    cancellationToken.ThrowIfCancellationRequested();
                    var item = new Company();
                    item.FromXML(itemE);
                    outlist.Add(item);
                }

                return outlist;
            }).ConfigureAwait(false);
        }
    }
}
