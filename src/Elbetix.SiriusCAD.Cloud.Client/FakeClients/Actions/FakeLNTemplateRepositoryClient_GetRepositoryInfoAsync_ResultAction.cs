/*
 * Workflow step that supplies a canned repository description for the fake template repository
 * client. FromXML requires <content> with a nested <repositoryInfo> element and builds the
 * RepositoryInfo once through RepositoryInfo.Load. RunAsync returns that stored instance on every
 * call, or null if loading never happened.
 */
using log4net;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Client.Substitution;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions
{

    public class FakeLNTemplateRepositoryClient_GetRepositoryInfoAsync_ResultAction : WorkflowAction
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(FakeLNTemplateRepositoryClient_GetRepositoryInfoAsync_ResultAction));

        public FakeLNTemplateRepositoryClient_GetRepositoryInfoAsync_ResultAction()
        {
        }

        public RepositoryInfo Result { get; set; }

        public override async Task<Object> RunAsync(CancellationToken cancellationToken)
        {
            return await Task.Run(() =>
            {
                return Result;
            })
          .ConfigureAwait(false);
        }

        public override void FromXML(XElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }

            try
            {
                string className = GetType().FullName;
                Log.InfoFormat("{0}.FromXML({1}) started...", className, GetXElementPath(element));

                var content = element.Element("content");

                if (content == null)
                {
                    throw new SubstitutionException(string.Format("Error substitution file loading: {0} <content> required", GetXElementPath(element)));
                }

                // The expected shape is <action
                // type="..."><content><repositoryInfo>...</repositoryInfo></content></action>.
                // Only the first <repositoryInfo> child is read.
                var repositoryInfoElement = content.Element("repositoryInfo");

                if (repositoryInfoElement == null)
                {
                    // This error reports the path of <content>, not of the action, so the message
                    // points at the element that lacks the child.
                    throw new SubstitutionException(string.Format("Error substitution file loading: {0} <repositoryInfo> required", GetXElementPath(content)));
                }

                this.Result = RepositoryInfo.Load(repositoryInfoElement);

                Log.InfoFormat("{0}.FromXML({1}), done", className, GetXElementPath(element));
            }
            catch (SubstitutionException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Errors from RepositoryInfo.Load and any others are rewrapped with the action's
                // path, and the original is kept as inner exception.
                throw new SubstitutionException(string.Format("Error substitution file loading: {0} - {1}", GetXElementPath(element), ex.Message), ex);
            }
        }
    }
}
