namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using log4net;
    using Substitution;

    public class FakeLoginClient_LoginAsync_ResultAction : WorkflowAction
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FakeLoginClient_LoginAsync_ResultAction));

        public FakeLoginClient_LoginAsync_ResultAction() { }

        public string Result {get;set;}

        async public override Task<object> RunAsync(CancellationToken cancellationToken)
        {
            return await Task.Run(async () =>
                {
                    return this.Result;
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
                var eRes = element.Element(@"result");
                if (eRes == null)
                {
                    throw new SubstitutionException(string.Format(@"Error substitution file loading: {0} <result> required",
                        GetXElementPath(element)));
                }
                Result = eRes.Value;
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
    }
}
