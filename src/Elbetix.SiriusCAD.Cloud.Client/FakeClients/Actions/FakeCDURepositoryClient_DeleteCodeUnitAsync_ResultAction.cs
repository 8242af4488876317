/*
 * Workflow step that performs a real code-unit delete against a file-system repository in place of
 * a web service. RunAsync opens the folder RepositoriesDir combined with RepositoryId and deletes
 * unit Id. FromXML reads nothing, so the caller must set all three properties before each run.
 */
namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using FileSysRepositories;
    using log4net;

    public class FakeCDURepositoryClient_DeleteCodeUnitAsync_ResultAction : WorkflowAction
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FakeCDURepositoryClient_DeleteCodeUnitAsync_ResultAction));

        public FakeCDURepositoryClient_DeleteCodeUnitAsync_ResultAction() { }

        public string RepositoriesDir { get; set;}

        public Guid RepositoryId { get; set; }

        public Guid Id { get; set; }

        async public override Task<object> RunAsync(CancellationToken cancellationToken)
        {
            return await Task.Run(async () =>
                {
                    // With RepositoriesDir C:\repos, the folder is C:\repos\ followed by the GUID
                    // in its default hyphenated form. A null RepositoriesDir makes Path.Combine
                    // throw.
                    var cdu = new FileSysCDURepository(System.IO.Path.Combine(this.RepositoriesDir,this.RepositoryId.ToString()));
                    await cdu.DeleteCodeUnitAsync(cancellationToken,this.Id);
                    return new object();
                })
                .ConfigureAwait(false);
        }

        public override void FromXML(XElement element)
        {
        }
    }
}
