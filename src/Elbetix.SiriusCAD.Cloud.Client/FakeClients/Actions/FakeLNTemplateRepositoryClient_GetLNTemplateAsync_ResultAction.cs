/*
 * Workflow step that answers a template lookup from local files. RunAsync loads the *.lnt files in
 * LNTSourceDir one by one and returns the raw XML of the first one whose parsed Id equals Id, or
 * null when none matches. The owning client sets LNTSourceDir and Id before each run.
 */
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Client;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using log4net;
using System.IO;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions
{
    public class FakeLNTemplateRepositoryClient_GetLNTemplateAsync_ResultAction : WorkflowAction
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(FakeLNTemplateRepositoryClient_GetLNTemplateAsync_ResultAction));

        public FakeLNTemplateRepositoryClient_GetLNTemplateAsync_ResultAction()
        {

        }

        public string LNTSourceDir { get; set; }

        public Guid Id { get; set; }

        public XElement Result { get; set; }

        public override async Task<Object> RunAsync(CancellationToken cancellationToken)
        {
            return await Task.Run(() =>
            {
                // Reset first, so a miss returns null rather than the previous run's match.
                this.Result = null;
                foreach (var lntPath in Directory.GetFiles(LNTSourceDir, "*.lnt"))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var lnt = XElement.Load(lntPath);

                    var ltiResult = LNTemplateInfo.Load(lnt);

                    // Each file is fully parsed before the comparison. A file that fails to load
                    // or parse stops the search with that exception.
                    if (ltiResult.Id == this.Id)
                    {
                        this.Result = lnt;
                        break;
                    }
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
