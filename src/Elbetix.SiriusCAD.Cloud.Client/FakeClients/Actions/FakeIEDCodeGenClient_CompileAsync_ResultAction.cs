namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using log4net;

    public class FakeIEDCodeGenClient_CompileAsync_ResultAction : WorkflowAction
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FakeIEDCodeGenClient_CompileAsync_ResultAction));

        public FakeIEDCodeGenClient_CompileAsync_ResultAction() { }

        public string SourceDir { get; set; }

        public string ResultDir { get; set; }

        async public override Task<object> RunAsync(CancellationToken cancellationToken)
        {
            return await Task.Run(async () =>
                {
                    var iec61131Client = this.Owner as FakeIEDCodeGenClient;
                    if (null == iec61131Client.ResultHandler)
                    {
                        throw new Exception(@"ResultHandler not defined!");
                    }

                    iec61131Client.ResultHandler.SourceDir = this.SourceDir;
                    iec61131Client.ResultHandler.ResultDir = this.ResultDir;

                    return await iec61131Client.ResultHandler.OnResult(cancellationToken);
                })
                .ConfigureAwait(false);
        }

        public override void FromXML(XElement element)
        {
        }
    }
}
