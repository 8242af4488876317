/*
 * Abstract base for one step of a fake client's workflow. FromXML configures the step from its
 * <action> element during loading. RunAsync performs the step when the owning client replays the
 * method, returning the step's result or a placeholder.
 */
namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using System.Text;
    using Substitution;

    public abstract class WorkflowAction
    {
        public abstract Task<object> RunAsync(CancellationToken cancellationToken);
        public abstract void FromXML(XElement element);

        public WorkflowAction() { }

        /// <summary>
        /// Set by FakeWEBServiceClient just before FromXML is called.
        /// </summary>
        public FakeWEBServiceClient Owner { get; set; }

        /// <summary>
        /// Same path format as FakeWEBServiceClient.GetXElementPath, recursing through parents, so
        /// action errors read like client errors. A null element gives an empty string.
        /// </summary>
        protected string GetXElementPath(XElement e)
        {
            if (e == null) return string.Empty;
            var result = new StringBuilder();
            if (e.Parent != null)
            {
                result.Append(this.GetXElementPath(e.Parent));
                result.Append(@".");
            }
            result.Append(@"<");
            result.Append(e.Name);
            result.Append(@">");
            var attr = e.Attribute(@"name");
            if (attr != null)
            {
                result.Append(@" [name=");
                result.Append(attr.Value);
                result.Append(@"]");
            }
            else
            {
                attr = e.Attribute(@"type");
                if (attr != null)
                {
                    result.Append(@" [type=");
                    result.Append(attr.Value);
                    result.Append(@"]");
                }
            }
            return result.ToString();
        }
    }
}
