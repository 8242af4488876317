/*
 * Fake login client that replays the configured workflow in place of a login service. Both methods
 * look up their action list by method name, await each action in order on a pool thread, and
 * return the string from the last login-result action. Delays or configured exceptions run in
 * between. Failures are logged and rethrown.
 */
namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Actions;
    using log4net;

    public class FakeLoginClient : FakeWEBServiceClient, ILoginClient
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FakeLoginClient));

        public FakeLoginClient() { }
        /// <summary>
        /// The returned token comes only from the configured workflow, whatever duration is passed.
        /// </summary>
        async public Task<string> LoginAsync(CancellationToken cancellationToken, int? duration)
        {
            try
            {
                return await Task.Run(async () =>
                    {
                        Log.Info("FakeLoginClient.LoginAsync() started...");
                        string result = null;
                        // An absent LoginAsync entry throws KeyNotFoundException, which is caught
                        // and logged below.
                        var actions = this.Actions["LoginAsync"];
                        foreach (var a in actions)
                        {
                            if (a is FakeLoginClient_LoginAsync_ResultAction)
                            {
                                var r = await a.RunAsync(cancellationToken);
                                // A result of another type becomes null, and with no result action
                                // the method returns null.
                                result = r as string;
                            }
                            else
                            {
                                await a.RunAsync(cancellationToken);
                            }
                        }
                        Log.Info("FakeLoginClient.LoginAsync() done");
                        return result;
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("FakeLoginClient.LoginAsync(): {0}",ex.Message),ex);
                throw;
            }
        }
        /// <summary>
        /// The token comes from the LoginEmployeeAsync workflow for any login, password and
        /// duration.
        /// </summary>
        async public Task<string> LoginEmployeeAsync(CancellationToken cancellationToken, string login, string password, int? duration)
        {
            try
            {
                return await Task.Run(async () =>
                    {
                        Log.Info("FakeLoginClient.LoginEmployeeAsync() started...");
                        string result = null;
                        var actions = this.Actions["LoginEmployeeAsync"];
                        foreach (var a in actions)
                        {
                            // The employee login reuses the same result action type as LoginAsync,
                            // but reads the actions listed under the LoginEmployeeAsync method
                            // name.
                            if (a is FakeLoginClient_LoginAsync_ResultAction)
                            {
                                var r = await a.RunAsync(cancellationToken);
                                result = r as string;
                            }
                            else
                            {
                                await a.RunAsync(cancellationToken);
                            }
                        }
                        Log.Info("FakeLoginClient.LoginEmployeeAsync() done");
                        return result;
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Rethrowing with a bare throw keeps the original exception and stack for the
                // caller.
                Log.Error(string.Format("FakeLoginClient.LoginEmployeeAsync(): {0}",ex.Message),ex);
                throw;
            }
        }
    }
}
