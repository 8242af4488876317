/*
 * Replays a stored progress report during a fake workflow. FromXML parses the whole element into a
 * Progress object. RunAsync then passes its Items to the owning workflow's progress sink when one
 * exists, and returns a bare object as its result.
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
    public class ProgressAction : WorkflowAction
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(ProgressAction));


        public ProgressAction()
        {
        }

        /// <summary>
        /// Private setter: only FromXML assigns it, so FromXML must run before RunAsync.
        /// </summary>
        public Progress Progress { get; private set; }

        public override async Task<object> RunAsync(CancellationToken cancellationToken)
        {
            return await Task.Run(() =>
            {
                // With no owner, or an owner with no progress sink, the step reports nothing and
                // still completes.
                if (Owner?.Progress != null)
                {
                    Owner.Progress.Report(this.Progress.Items);
                }
                // A fresh non-null object, not the Progress, is the action's result; it carries no
                // data.
                return new Object();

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


                Progress result = new Progress();
                // The element itself, not a child, is handed to Progress, so its whole layout is
                // read there.
                result.FromXML(element);

                this.Progress = result;

                Log.InfoFormat("{0}.FromXML({1}), done, {2} item(s)", className, GetXElementPath(element), result.Items.Count);
            }
            catch (SubstitutionException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Unlike the repository-info action, the wrapped message is only the inner
                // message, without the element path.
                throw new SubstitutionException(ex.Message, ex);
            }
        }
    }

}
