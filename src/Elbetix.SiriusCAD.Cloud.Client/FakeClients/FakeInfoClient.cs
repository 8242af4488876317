/*
 * Fake info client whose two methods replay the active workflow configured for them. Each method
 * looks up its action list in Actions, awaits every action in order on a pool thread, and returns
 * the object from the matching result action, cast with as. Delays and other steps run only for
 * their effects. Any failure, including a missing method entry, is logged and rethrown unchanged.
 */
namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Actions;
    using Common.WebServiceModel;
    using log4net;

    public class FakeInfoClient : FakeWEBServiceClient, IInfoClient
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FakeInfoClient));

        public FakeInfoClient() { }
        async public Task<AvailableResources> GetAvailableResourcesAsync(CancellationToken cancellationToken)
        {
            try
            {
                return await Task.Run(async () =>
                    {
                        Log.Info("FakeInfoClient.GetAvailableResourcesAsync() started...");
                        AvailableResources result = null;
                        // The key is the method name from the name attribute of the substitution
                        // file's <method> element. An absent key throws KeyNotFoundException.
                        var actions = this.Actions["GetAvailableResourcesAsync"];
                        foreach (var a in actions)
                        {
                            // When several result actions are configured the last one wins; with
                            // none, the method returns null.
                            if (a is FakeInfoClient_GetAvailableResourcesAsync_ResultAction)
                            {
                                var r = await a.RunAsync(cancellationToken);
                                // A result object of another type turns into null rather than an
                                // error.
                                result = r as AvailableResources;
                            }
                            else
                            {
                                await a.RunAsync(cancellationToken);
                            }
                        }
                        Log.Info("FakeInfoClient.GetAvailableResourcesAsync() done");
                        return result;
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("FakeInfoClient.GetAvailableResourcesAsync(): {0}",ex.Message),ex);
                throw;
            }
        }
        async public Task<VersionInfo> GetVersionInfoAsync(CancellationToken cancellationToken)
        {
            try
            {
                return await Task.Run(async () =>
                    {
                        Log.Info("FakeInfoClient.GetVersionInfoAsync() started...");
                        VersionInfo result = null;
                        var actions = this.Actions["GetVersionInfoAsync"];
                        foreach (var a in actions)
                        {
                            // Same replay as GetAvailableResourcesAsync. An ExceptionAction placed
                            // earlier stops the loop, so later actions, including the result
                            // action, never run.
                            if (a is FakeInfoClient_GetVersionInfoAsync_ResultAction)
                            {
                                var r = await a.RunAsync(cancellationToken);
                                result = r as VersionInfo;
                            }
                            else
                            {
                                await a.RunAsync(cancellationToken);
                            }
                        }
                        Log.Info("FakeInfoClient.GetVersionInfoAsync() done");
                        return result;
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Rethrowing with a bare throw keeps the original exception and its stack trace.
                Log.Error(string.Format("FakeInfoClient.GetVersionInfoAsync(): {0}",ex.Message),ex);
                throw;
            }
        }
    }
}
