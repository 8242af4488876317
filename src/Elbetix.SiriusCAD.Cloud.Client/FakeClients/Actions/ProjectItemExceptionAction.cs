/*
 * Makes a fake workflow step fail with a ProjectItemException. FromXML builds the exception from
 * the required <message> and <itemName> child elements. RunAsync later throws that same stored
 * instance, so each run fails the same way.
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

    public class ProjectItemExceptionAction : WorkflowAction
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(ProjectItemExceptionAction));


        public ProjectItemExceptionAction()
        {
        }

        /// <summary>
        /// Thrown by RunAsync; it must be set, by FromXML or directly, before RunAsync runs.
        /// </summary>
        public ProjectItemException Exception { get; set; }

        public override async Task<object> RunAsync(CancellationToken cancellationToken)
        {
            return await Task.Run(async () =>
            {
                // A TaskCompletionSource is faulted with the stored exception and then awaited.
                // The await rethrows the ProjectItemException itself rather than an
                // AggregateException, and the outer await passes it on to the caller of RunAsync.
                var tcs = new TaskCompletionSource<object>();
                var t = tcs.Task;
                tcs.SetException(Exception);
                return await t;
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

                var messageElement = element.Element("message");

                if (messageElement == null)
                {
                    throw new SubstitutionException(string.Format("Error substitution file loading: {0} <message> required", GetXElementPath(element)));
                }

                // Both children are checked before anything is built, so a missing one leaves
                // Exception unchanged.
                var itemNameElement = element.Element("itemName");

                if (itemNameElement == null)
                {
                    throw new SubstitutionException(string.Format("Error substitution file loading: {0} <itemName> required", GetXElementPath(element)));
                }

                // Element text is taken as it stands; an empty element is accepted and gives an
                // empty string.
                this.Exception = new ProjectItemException(messageElement.Value, itemNameElement.Value);

                Log.InfoFormat("{0}.FromXML({1}), done, Message={2}, ItemName={3}", className, GetXElementPath(element), messageElement.Value, itemNameElement.Value);
            }
            catch (SubstitutionException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The wrapped message is only the inner message, without the element path.
                throw new SubstitutionException(ex.Message, ex);
            }
        }
    }
}
