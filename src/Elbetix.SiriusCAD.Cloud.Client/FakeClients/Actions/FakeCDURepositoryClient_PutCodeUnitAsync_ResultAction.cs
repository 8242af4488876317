/*
 * Stores a code unit in a folder-based repository rather than through a remote call. RunAsync
 * builds the repository folder from RepositoriesDir and RepositoryId, opens a FileSysCDURepository
 * there and awaits PutCodeUnitAsync with Id and SrcDir. FromXML leaves every property untouched,
 * so all four properties must be assigned before RunAsync.
 */
using Elbetix.SiriusCAD.Cloud.Client.Substitution;
using Elbetix.SiriusCAD.Cloud.FileSysRepositories;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using log4net;
using Elbetix.SiriusCAD.Cloud.Common;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions {
    // Fake implementation of ICDURepositoryClient.PutCodeUnitAsync
    public class FakeCDURepositoryClient_PutCodeUnitAsync_ResultAction : WorkflowAction {
        #region private
        private static readonly ILog Log = LogManager.GetLogger(typeof(FakeCDURepositoryClient_PutCodeUnitAsync_ResultAction));
        #endregion

        public FakeCDURepositoryClient_PutCodeUnitAsync_ResultAction() {
        }

        // Directory containing repositories
        public string RepositoriesDir { get; set; }

        // Repository identifier
        public Guid RepositoryId { get; set; }

        /// Code unit identifier
        public Guid Id { get; set; }

        // Source directory containing code unit collection 
        public string SrcDir { get; set; }

        /// <summary>
        /// Run action
        /// </summary>
        /// <returns></returns>
        public override async Task<object> RunAsync(CancellationToken cancellationToken) {
            return await Task.Run(async () => {
                var cduRepositoryDir = Path.Combine(RepositoriesDir, RepositoryId.ToString());
                var repo = new FileSysCDURepository(cduRepositoryDir);
                // The cancellation token is the first argument of this call, ahead of the code
                // unit id and the source folder.
                await repo.PutCodeUnitAsync(cancellationToken, Id, SrcDir);
                // A fresh object signals completion, so awaiting callers always get a non-null
                // result; an exception from the repository instead faults the task.
                return new object();
            }).ConfigureAwait(false);
        }

        // Load action content from XML
        public override void FromXML(XElement element) {
        }

    }

}
