/*
 * Workflow step that supplies a canned version-info answer for the fake info client. FromXML
 * requires a <content> child, passes it to VersionInfo.FromXML and stores the object in Result.
 * Every RunAsync returns that same instance, or null when FromXML was never called.
 */
using log4net;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using Elbetix.SiriusCAD.Cloud.Client.Substitution;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions
{

    public class FakeInfoClient_GetVersionInfoAsync_ResultAction : WorkflowAction
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(FakeInfoClient_GetVersionInfoAsync_ResultAction));

        public FakeInfoClient_GetVersionInfoAsync_ResultAction()
        {
        }

        public VersionInfo Result { get; set; }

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
                    // A missing <content> fails here with the element path; the layout inside it
                    // is left to VersionInfo.FromXML.
                    throw new SubstitutionException(string.Format("Error substitution file loading: {0} <content> required", GetXElementPath(element)));
                }

                VersionInfo result = new VersionInfo();
                result.FromXML(content);

                // Result is set only after parsing succeeds, so a failed load leaves any earlier
                // Result unchanged.
                this.Result = result;

                Log.InfoFormat("{0}.FromXML({1}), done", className, GetXElementPath(element));
            }
            catch (SubstitutionException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other error is rewrapped as SubstitutionException prefixed with the element
                // path, with the original kept as inner exception.
                throw new SubstitutionException(string.Format("Error substitution file loading: {0} - {1}", GetXElementPath(element), ex.Message), ex);
            }
        }
    }
}
