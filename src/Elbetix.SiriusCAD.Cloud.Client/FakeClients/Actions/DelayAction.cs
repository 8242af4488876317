/*
 * Configurable pause step in a fake-client workflow. FromXML reads the required integer delay
 * attribute into Delay, and RunAsync later waits that many milliseconds on a pool thread before
 * returning a placeholder object. Every loading failure surfaces as SubstitutionException.
 */
namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using log4net;
    using Substitution;

    public class DelayAction : WorkflowAction
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DelayAction));

        public DelayAction() { }

        public int Delay { get; set; }

        /// <summary>
        /// Task.Delay treats Delay as milliseconds, so delay="1500" waits 1.5 s. A value of -1
        /// waits until the token is canceled, and other negative values throw. Cancellation ends
        /// the wait with TaskCanceledException.
        /// </summary>
        async public override Task<object> RunAsync(CancellationToken cancellationToken)
        {
            return await Task.Run(async () =>
                {
                    await Task.Delay(this.Delay,cancellationToken);
                    return new object();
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
                var attr = element.Attribute(@"delay");
                int val;
                // A missing attribute and a non-integer value such as "1.5" or "abc" both end
                // here.
                if (attr == null || !int.TryParse(attr.Value,out val)) 
                {
                    throw new SubstitutionException(string.Format(@"Error substitution file loading: {0} [delay] required and must be int",
                        GetXElementPath(element)));
                }
                this.Delay = val;
                Log.InfoFormat(@"{0}.FromXML({1}), done, Delay={2}",curtype,GetXElementPath(element),this.Delay);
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
    }
}
