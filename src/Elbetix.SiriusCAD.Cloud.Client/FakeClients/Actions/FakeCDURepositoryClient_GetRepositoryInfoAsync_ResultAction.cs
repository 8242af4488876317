/*
 * Answers a repository-info query from a local folder rather than a remote call. RunAsync joins
 * RepositoriesDir with the text of RepositoryId and opens a FileSysCDURepository on that folder.
 * It then awaits GetRepositoryInfoAsync, stores the answer in Result and also returns it. FromXML
 * reads nothing, so the caller must set RepositoriesDir and RepositoryId before RunAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Xml.Linq;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Client.Substitution;
using Elbetix.SiriusCAD.Cloud.FileSysRepositories;
using log4net;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions {

    // Fake implementation of ICDURepositoryClient.GetRepositoryInfoAsync
    public class FakeCDURepositoryClient_GetRepositoryInfoAsync_ResultAction : WorkflowAction {
        #region private

        private static readonly ILog Log = LogManager.GetLogger(typeof(FakeCDURepositoryClient_GetRepositoryInfoAsync_ResultAction));
        #endregion

        public FakeCDURepositoryClient_GetRepositoryInfoAsync_ResultAction() {
        }

        // Directory containing repositories
        public string RepositoriesDir { get; set; }

        // Repository identifier
        public Guid RepositoryId { get; set; }

        /// <summary>
        /// Result information of the query
        /// </summary>
        public RepositoryInfo Result { set; get; }

        /// <summary>
        /// Run action
        /// </summary>
        /// <returns></returns>
        public override async Task<object> RunAsync(CancellationToken cancellationToken) {
            return await Task.Run(async () => {
                // Guid.ToString() gives the hyphenated 32-hex-digit form, so each repository
                // folder under RepositoriesDir must carry that exact name.
                var repoDir = Path.Combine(RepositoriesDir, RepositoryId.ToString());
                var repo = new FileSysCDURepository(repoDir);
                // Result keeps the last answer after the run, so it can be read from the action
                // later as well as from the returned object.
                Result = await repo.GetRepositoryInfoAsync(cancellationToken);
                return Result;
            }).ConfigureAwait(false);
        }

        // Load content from XML
        public override void FromXML(XElement element) {
        }
    }
}
