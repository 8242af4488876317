/*
 * Fake code-generation client. CompileAsync checks that both directories exist, then runs the
 * actions of the active CompileAsync workflow in order on a pool thread. Each compile-result
 * action first receives the caller's source and result directories, while other actions, such as
 * delays or exceptions, run unchanged.
 */
namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using Actions;
    using Common.WebServiceModel;
    using log4net;

    public class FakeIEDCodeGenClient : FakeWEBServiceClient, IIEDCodeGenClient
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FakeIEDCodeGenClient));

        public FakeIEDCodeGenClient() { }

        public ICodeGenResultHandler ResultHandler { get; set; }

        public override void FromXML(XElement element)
        {
            base.FromXML(element);
        }
        async public Task CompileAsync(CancellationToken cancellationToken, string sourceDir, string resultDir)
        {
            // Both directories must already exist; nothing here creates the result directory.
            if (string.IsNullOrEmpty(sourceDir) || !System.IO.Directory.Exists(sourceDir)) throw new ArgumentException(@"sourceDir");
            if (string.IsNullOrEmpty(resultDir) || !System.IO.Directory.Exists(resultDir)) throw new ArgumentException(@"resultDir");

            try
            {
                await Task.Run(async () =>
                    {
                        Log.Info("FakeIEDCodeGenClient.CompileAsync() started...");
                        // Throws KeyNotFoundException when the substitution file defines no
                        // CompileAsync method. That error is logged and rethrown below like any
                        // action failure.
                        var actions = this.Actions["CompileAsync"];
                        foreach (var a in actions)
                        {
                            // The directories are pushed into the action on every call, because
                            // that action's FromXML reads none.
                            if (a is FakeIEDCodeGenClient_CompileAsync_ResultAction)
                            {
                                (a as FakeIEDCodeGenClient_CompileAsync_ResultAction).SourceDir = sourceDir;
                                (a as FakeIEDCodeGenClient_CompileAsync_ResultAction).ResultDir = resultDir;
                                await a.RunAsync(cancellationToken);
                            }
                            else
                            {
                                await a.RunAsync(cancellationToken);
                            }
                        }
                        Log.Info("FakeIEDCodeGenClient.CompileAsync() done");
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The argument checks above run outside this try, so their ArgumentExceptions are
                // not logged here.
                Log.Error(string.Format("FakeIEDCodeGenClient.CompileAsync(): {0}",ex.Message),ex);
                throw;
            }
        }
    }
}
