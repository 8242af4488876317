namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using FileSysRepositories;
    using log4net;

    public class FakeLNTemplateRepositoryClient_GetLNTemplateAsync_ResultAction : WorkflowAction
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FakeLNTemplateRepositoryClient_GetLNTemplateAsync_ResultAction));

        public FakeLNTemplateRepositoryClient_GetLNTemplateAsync_ResultAction() { }

        public string LNTSourceDir { get; set; }

        public Guid Id { get; set; }

        async public override Task<object> RunAsync(CancellationToken cancellationToken)
        {
            return await Task.Run(async () =>
                {
                    var rep = new FileSysLNTemplateRepository(this.LNTSourceDir);
                    return await rep.GetLNTemplateAsync(cancellationToken,this.Id);
                })
                .ConfigureAwait(false);
        }

        public override void FromXML(XElement element)
        {
        }
    }
}
