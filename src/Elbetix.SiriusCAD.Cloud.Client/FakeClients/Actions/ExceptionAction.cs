/*
 * Workflow step that makes a fake client call fail on purpose. FromXML builds one exception
 * instance from the <type> and <message> child elements. Each RunAsync rethrows that same instance
 * through a faulted task, so the client method awaiting it stops and its remaining actions are
 * skipped.
 */
namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions
{
    using System;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using log4net;
    using Substitution;

    public class ExceptionAction : WorkflowAction
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ExceptionAction));

        public ExceptionAction() { }

        public Exception Exception {get;set;}

        /// <summary>
        /// SetException faults the task before it is awaited, so the await rethrows Exception
        /// unwrapped. If Exception is still null, SetException itself throws ArgumentNullException.
        /// </summary>
        async public override Task<object> RunAsync(CancellationToken cancellationToken)
        {
            return await Task.Run(async () =>
                {
                    var tcs = new TaskCompletionSource<object>();
                    var tcsTask = tcs.Task;
                    tcs.SetException(this.Exception);
                    return await tcsTask;
                })
                .ConfigureAwait(false);
        }

        public override void FromXML(XElement element)
        {
            if (element == null) throw new ArgumentNullException(@"element");

            try
            {
                string curtype = this.GetType().FullName;
                Log.InfoFormat(@"{0}.FromXML({1}) started...",curtype,GetXElementPath(element));
                var eMes = element.Element(@"message");
                if (eMes == null)
                {
                    throw new SubstitutionException(string.Format(@"Error substitution file loading: {0} <message> required",
                        GetXElementPath(element)));
                }
                var eType = element.Element(@"type");
                if (eType == null)
                {
                    throw new SubstitutionException(string.Format(@"Error substitution file loading: {0} <type> required",
                        GetXElementPath(element)));
                }

                // Type.GetType resolves a plain name such as System.InvalidOperationException only
                // from this assembly or the core library. Types in other assemblies need an
                // assembly-qualified name.
                Type tp = Type.GetType(eType.Value);
                if (null == tp)
                {
                    throw new SubstitutionException(string.Format(@"Error substitution file loading: {0}, type ""{1}"" is not valid",
                        GetXElementPath(eType),eType.Value));
                }
                Exception ex = null;
                // Only Exception or its subclasses are built. Any other type leaves Exception null
                // and falls into the unsupported-type error below.
                if (tp.Equals(typeof(Exception)) || tp.IsSubclassOf(typeof(Exception)))
                {
                    // A constructor taking one string is preferred, so the <message> text becomes
                    // the exception message. Failing that, a parameterless constructor is used and
                    // the message is dropped. With neither, the type counts as unsupported.
                    ConstructorInfo ci = tp.GetConstructor(new Type[]{typeof(string)});
                    if (null != ci)
                    {
                        ex = (Exception)Activator.CreateInstance(tp,new object[]{eMes.Value});
                    }
                    else
                    {
                        ci = tp.GetConstructor(Type.EmptyTypes);
                        if (null != ci)
                        {
                            ex = (Exception)Activator.CreateInstance(tp);
                        }
                    }
                    this.Exception = ex;
                }
                if (this.Exception == null)
                {
                    throw new SubstitutionException(string.Format(@"Error substitution file loading: {0}, unsupported Exception type ""{1}""",
                        GetXElementPath(eType),eType.Value));
                }
                Log.InfoFormat(@"{0}.FromXML({1}), done, Type={2}, Message={3}",curtype,GetXElementPath(element),eType.Value,eMes.Value);
            }
            catch (SubstitutionException ex)
            {
                throw ;
            }
            catch (Exception ex)
            {
                // Errors from reflection, such as a constructor that throws, are rewrapped with
                // the original kept as inner exception.
                throw new SubstitutionException(ex.Message,ex);
            }
        }
    }
}
