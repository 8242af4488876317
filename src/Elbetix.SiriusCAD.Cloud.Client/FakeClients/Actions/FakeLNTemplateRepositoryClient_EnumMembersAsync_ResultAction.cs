/*
 * Workflow step that answers the template-listing call from local files. RunAsync parses every
 * *.lnt file in LNTSourceDir into an LNTemplateInfo and returns the list. The owning client sets
 * LNTSourceDir before each run; FromXML reads nothing.
 */
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Client;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using log4net;
using System.IO;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions
{
    public class FakeLNTemplateRepositoryClient_EnumMembersAsync_ResultAction : WorkflowAction
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(FakeLNTemplateRepositoryClient_EnumMembersAsync_ResultAction));

        public FakeLNTemplateRepositoryClient_EnumMembersAsync_ResultAction()
        {
            this.Result = new List<LNTemplateInfo>();
        }

        public string LNTSourceDir { get; set; }

        public List<LNTemplateInfo> Result { get; set; }


        public override async Task<Object> RunAsync(CancellationToken cancellationToken)
        {
            return await Task.Run(() =>
            {
                // Result is cleared and refilled in place, and that same instance is returned. A
                // list a caller received from an earlier run therefore changes on the next run.
                this.Result.Clear();
                foreach (var lntPath in Directory.GetFiles(LNTSourceDir, "*.lnt"))
                {
                    // Cancellation is checked only between files.
                    cancellationToken.ThrowIfCancellationRequested();

                    var lnt = XElement.Load(lntPath);
                                       

                    var ltiResult = LNTemplateInfo.Load(lnt);

                    this.Result.Add(ltiResult);
                }

                return Result;
            })
          .ConfigureAwait(false);
        }

        public override void FromXML(XElement element)
        {
        }
    }
}
