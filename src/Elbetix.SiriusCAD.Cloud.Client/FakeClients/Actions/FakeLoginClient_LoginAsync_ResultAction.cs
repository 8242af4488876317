/*
 * Workflow step that supplies a canned login token string. FromXML stores the trimmed text of the
 * required <content> child in Result, and RunAsync returns that string. Both login methods of the
 * fake login client take this step as their result source.
 */
using log4net;
using Elbetix.SiriusCAD.Cloud.Client.Substitution;
using System;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions
{

    public class FakeLoginClient_LoginAsync_ResultAction : WorkflowAction
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(FakeLoginClient_LoginAsync_ResultAction));

        public FakeLoginClient_LoginAsync_ResultAction()
        {
        }

        public string Result { get; set; }

        public override async System.Threading.Tasks.Task<Object> RunAsync(System.Threading.CancellationToken cancellationToken)
        {
            return await System.Threading.Tasks.Task.Run(() =>
            {
                return this.Result;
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

                // Value joins the text of all descendants, so nested markup is flattened.
                // Surrounding whitespace is trimmed, so <content> with "  abc " on its own line
                // yields "abc", and an empty element yields an empty string.
                this.Result = content.Value.Trim();

                Log.InfoFormat("{0}.FromXML({1}), done", className, GetXElementPath(element));
            }
            catch (SubstitutionException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Other failures are rewrapped with the element path, with the original kept as
                // inner exception.
                throw new SubstitutionException(string.Format("Error substitution file loading: {0} - {1}", GetXElementPath(element), ex.Message), ex);
            }
        }

    }
}
