/*
 * Lists function-block templates by loading every .s4l file directly in S4lSourceDir and
 * converting each one with FBCodedTemplateInfo.Load. The list lives in Result: the constructor
 * creates it once and each run clears it. The returned list is therefore the same instance on
 * every run, and its contents change when the action runs again.
 */
using log4net;
using Elbetix.SiriusCAD.Cloud.Common;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions {
    public class FakeFBCodedTemplateRepositoryClient_EnumMembersAsync_ResultAction : WorkflowAction {
        #region private

        private static readonly ILog Log = LogManager.GetLogger("Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions.FakeFBCodedRepositoryClient_EnumMembersAsync_ResultAction");
        #endregion


        public string S4lSourceDir { get; set; }
        public List<FBCodedTemplateInfo> Result { set; get; }

        public FakeFBCodedTemplateRepositoryClient_EnumMembersAsync_ResultAction() {
            Result = new List<FBCodedTemplateInfo>();
        }

        public override async Task<object> RunAsync(CancellationToken cancellationToken) {
            return await Task.Run(() => {
                // Clearing first keeps entries from an earlier run out of this one.
                Result.Clear();
                foreach (string file in Directory.GetFiles(S4lSourceDir, "*.s4l")) {
                    // The token is checked before each file, so a cancelled run stops with an
                    // exception and Result holds only the files read so far.
                    cancellationToken.ThrowIfCancellationRequested();
                    XElement elem = XElement.Load(file);
                    FBCodedTemplateInfo item = FBCodedTemplateInfo.Load(elem);
                    Result.Add(item);
                }

                return Result;
            }).ConfigureAwait(false);
        }

        // Load action content from XML
        public override void FromXML(XElement element) {
        }

    }
}
