namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using Common;
    using FileSysRepositories;
    using log4net;

    public class FakeLNTemplateRepositoryClient_EnumMembersAsync_ResultAction : WorkflowAction
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FakeLNTemplateRepositoryClient_EnumMembersAsync_ResultAction));

        public FakeLNTemplateRepositoryClient_EnumMembersAsync_ResultAction() { }

        public string LNTSourceDir { get; set; }

        async public override Task<object> RunAsync(CancellationToken cancellationToken)
        {
            return await Task.Run(async () =>
                {
                    var rep = new FileSysLNTemplateRepository(this.LNTSourceDir);
                    return await rep.EnumMembersAsync(cancellationToken);
                })
                .ConfigureAwait(false);
        }

        public override void FromXML(XElement element)
        {
        }
    }
}
