/*
 * Looks up one function-block template by Id. It loads each .s4l file in S4lSourceDir, reads its
 * FBCodedTemplateInfo and, at the first file whose Id matches, keeps that file's whole XML element
 * as Result. If no file matches, both Result and the return value are null.
 */
using log4net;
using Elbetix.SiriusCAD.Cloud.Common;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions {
    public class FakeFBCodedTemplateRepositoryClient_GetFBTemplateAsync_ResultAction : WorkflowAction {
        #region private

        private static readonly ILog Log = LogManager.GetLogger("Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions.FakeFBCodedRepositoryClient_GetFBTemplateAsync_ResultAction");
        #endregion

        public string S4lSourceDir { get; set; }
        public Guid Id { get; set; }
        public XElement Result { set; get; }

        public FakeFBCodedTemplateRepositoryClient_GetFBTemplateAsync_ResultAction() {
        }

        public override async Task<object> RunAsync(CancellationToken cancellationToken) {
            return await Task.Run(() => {
                // Resetting first means a match from a previous run is not returned when this run
                // finds none.
                Result = null;
                foreach (string file in Directory.GetFiles(S4lSourceDir, "*.s4l")) {
                    cancellationToken.ThrowIfCancellationRequested();
                    XElement elem = XElement.Load(file);
                    FBCodedTemplateInfo item = FBCodedTemplateInfo.Load(elem);
                    if (item.Id == Id) {
                        Result = elem;
                        // Stopping at the first match means that when two files share an Id, the
                        // one GetFiles lists first wins.
                        break;
                    }
                }

                return Result;
            }).ConfigureAwait(false);
        }


        // Load action content from XML
        public override void FromXML(XElement element) {
        }

    }
}
