/*
 * Base of the fake web-service clients. FromXML turns a substitution element into a table that
 * maps each method name to the ordered actions of that method's active workflow. Derived clients
 * replay those lists when their methods are called. Each action is created by reflection from its
 * type attribute, given this client as Owner, loaded from its own XML, then reported through
 * ActionLoaded. Every loading failure surfaces as SubstitutionException with a readable element
 * path.
 */
namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Linq;
    using Substitution;
    using log4net;
    using System.Text;

    public class FakeWEBServiceClient : IWEBServiceClient
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FakeWEBServiceClient));

        /// <summary>
        /// Derived clients combine relative file paths with this value. The empty default leaves
        /// those paths as written, relative to the working directory.
        /// </summary>
        public string SubstBaseDir { get; set; } = string.Empty;

        /// <summary>
        /// Filled only by FromXML. Each key maps to the actions of one &lt;method&gt;, kept in file
        /// order.
        /// </summary>
        public IDictionary<string,IList<WorkflowAction>> Actions { get; private set; } = new Dictionary<string, IList<WorkflowAction>>();

        public FakeWEBServiceClient() { }
        public IProgress<List<string>> Progress { get; set; }
        public IAuthHeaderProvider AuthHeaderProvider { get; set; }

        public virtual void FromXML(XElement element)
        {
            if (element == null) throw new ArgumentNullException(@"element");

            try
            {
                var curtype = this.GetType().FullName;
                Log.InfoFormat(@"{0}.FromXML({1}) started...",curtype,GetXElementPath(element));

                // A missing <methods> element is allowed and leaves Actions empty, so any later
                // client method call fails on the dictionary lookup.
                if (element.Element(@"methods") != null)
                {
                    var qm = element.Element(@"methods").Elements(@"method");
                    foreach (var m in qm)
                    {
                        var attr = m.Attribute(@"name");
                        // Expected layout: <methods><method name="LoginAsync"
                        // activeWorkflow="ok"><workflow name="ok"><action
                        // type="..."/></workflow></method></methods>.
                        if (attr == null || string.IsNullOrEmpty(attr.Value)) 
                        {
                            throw new SubstitutionException(string.Format(@"Error substitution file loading: {0} [name] required",
                                GetXElementPath(m)));
                        }
                        var attrworkflow = m.Attribute(@"activeWorkflow");
                        if (attrworkflow == null || string.IsNullOrEmpty(attrworkflow.Value)) 
                        {
                            throw new SubstitutionException(string.Format(@"Error substitution file loading: {0} [activeWorkflow] required",
                                GetXElementPath(m)));
                        }
                        var list = new List<WorkflowAction>();
                        // Dictionary.Add throws on a repeated method name, including on a second
                        // FromXML call on the same instance. The outer catch turns this into
                        // SubstitutionException.
                        this.Actions.Add(attr.Value,list);
                        XElement eact = null;
                        var qw = m.Elements(@"workflow");
                        foreach (var w in qw)
                        {
                            var attrname = w.Attribute(@"name");
                            if (attrname == null) 
                            {
                                throw new SubstitutionException(string.Format(@"Error substitution file loading: {0} [name] required",
                                    GetXElementPath(w)));
                            }
                            // Only the first workflow whose name matches activeWorkflow is used.
                            // Other workflows stay in the file but are never loaded, so their
                            // actions are not validated.
                            if (attrworkflow.Value == attrname.Value) 
                            {
                                eact = w;
                                break;
                            }
                        }
                        if (eact == null)
                        {
                            throw new SubstitutionException(string.Format(@"Error substitution file loading: {0} activeWorkflow not found",
                                GetXElementPath(m)));
                        }

                        Log.InfoFormat(@"method ""{0}"": active workflow=""{1}""",attr.Value,attrworkflow.Value);

                        var qa = eact.Elements(@"action");
                        foreach (var a in qa)
                        {
                            var attrtype = a.Attribute(@"type");
                            if (attrtype == null) 
                            {
                                throw new SubstitutionException(string.Format(@"Error substitution file loading: {0} [type] required",
                                    GetXElementPath(a)));
                            }
                            // Without an assembly-qualified name, Type.GetType looks only in the
                            // calling assembly and the core library.
                            var tp = Type.GetType(attrtype.Value);
                            if (null == tp)
                            {
                                throw new SubstitutionException(string.Format(@"Error substitution file loading: {0}, type ""{1}"" is not valid",
                                    GetXElementPath(a),attrtype.Value));
                            }
                            // The type needs a public parameterless constructor and must derive
                            // from WorkflowAction. Otherwise the reflection error or
                            // InvalidCastException is wrapped below.
                            var act = (WorkflowAction)Activator.CreateInstance(tp);
                            // Owner is assigned before the action loads its XML, so the action can
                            // already reach this client during its FromXML.
                            act.Owner = this;
                            act.FromXML(a);
                            list.Add(act);
                            ActionLoaded(attr.Value,act);
                        }
                    }
                }

                Log.InfoFormat(@"{0}.FromXML({1}), done",curtype,GetXElementPath(element));
            }
            catch (SubstitutionException ex)
            {
                throw ;
            }
            catch (Exception ex)
            {
                throw new SubstitutionException(ex.Message,ex);
            }
        }
        /// <summary>
        /// Called once per action right after it is added, with the name of the method it belongs
        /// to; the base version does nothing.
        /// </summary>
        virtual protected void ActionLoaded(string methodName, WorkflowAction action)
        {
        }
        /// <summary>
        /// Builds a path from the root down to e for error messages. Each element is named with its
        /// name attribute, or its type attribute when name is absent. For example:
        /// &lt;root&gt;.&lt;methods&gt;.&lt;method&gt; [name=LoginAsync].&lt;workflow&gt;
        /// [name=ok].&lt;action&gt; [type=X].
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
