/*
 * Workflow step that fetches a code unit from a file-system repository in place of a web service.
 * RunAsync opens the folder RepositoriesDir\RepositoryId and asks it to write unit Id into
 * DestDir, passing UseExportFileName through. FromXML reads nothing, so the caller sets every
 * property before running.
 */
namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using FileSysRepositories;
    using log4net;

    public class FakeCDURepositoryClient_GetCodeUnitAsync_ResultAction : WorkflowAction
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FakeCDURepositoryClient_GetCodeUnitAsync_ResultAction));

        public FakeCDURepositoryClient_GetCodeUnitAsync_ResultAction() { }

        public string RepositoriesDir { get; set;}

        public Guid RepositoryId { get; set; }

        public Guid Id { get; set; }

        public string DestDir { get; set; }

        public bool UseExportFileName { get; set; }

        async public override Task<object> RunAsync(CancellationToken cancellationToken)
        {
            return await Task.Run(async () =>
                {
                    var cdu = new FileSysCDURepository(System.IO.Path.Combine(this.RepositoriesDir,this.RepositoryId.ToString()));
                    await cdu.GetCodeUnitAsync(cancellationToken,this.Id,this.DestDir,this.UseExportFileName);
                    // The returned object is only a placeholder; the fetched unit exists only as
                    // files in DestDir.
                    return new object();
                })
                .ConfigureAwait(false);
        }

        public override void FromXML(XElement element)
        {
        }
    }
}
