/*
 * Workflow step that lists code units from a file-system repository in place of a web service.
 * RunAsync opens the folder RepositoriesDir\RepositoryId, stores the listing in Result and returns
 * it. FromXML reads nothing, so the caller must set both location properties first.
 */
namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using Common;
    using FileSysRepositories;
    using log4net;

    public class FakeCDURepositoryClient_EnumCodeUnitsAsync_ResultAction : WorkflowAction
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FakeCDURepositoryClient_EnumCodeUnitsAsync_ResultAction));

        public FakeCDURepositoryClient_EnumCodeUnitsAsync_ResultAction() 
        {
            this.Result = new List<CDUInfo>();
        }

        public string RepositoriesDir { get; set;}

        public Guid RepositoryId { get; set; }

        public List<CDUInfo> Result { get; set; }

        async public override Task<object> RunAsync(CancellationToken cancellationToken)
        {
            return await Task.Run(async () =>
                {
                    var cdu = new FileSysCDURepository(System.IO.Path.Combine(this.RepositoriesDir,this.RepositoryId.ToString()));
                    // Result is replaced on each run, so the empty list created by the constructor
                    // is only what a caller sees before the first run.
                    this.Result = await cdu.EnumCodeUnitsAsync(cancellationToken);
                    return this.Result;
                })
                .ConfigureAwait(false);
        }

        public override void FromXML(XElement element)
        {
        }
    }
}
