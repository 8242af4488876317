/*
 * Returns the client for the company repository service, preferring a fake from the substitution
 * config when fakes are enabled and one is registered under the fake company client's full type
 * name. Otherwise a network client is built on the config's base URI or, when no config loads, on
 * the given URI. Every failure is logged; SubstitutionException is rethrown and any other error, a
 * bad URI included, is wrapped in one.
 */
using Elbetix.SiriusCAD.Cloud.Client.NetClients;
using System;
using System.Collections.Generic;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    public static class CompanyRepositoryClientFactory
    {
        public static ICompanyRepositoryClient CreateInstance(IProgress<List<string>> progress, string cloudBaseURI)
        {
            try
            {
                Substitution.DesignSubst substConfig = Substitution.DesignSubst.LoadFromFile();
                if (substConfig != null)
                {
                    string fakeClientTypeName = typeof(FakeClients.FakeCompanyRepositoryClient).FullName;
                    if (substConfig.FakeEnabled && substConfig.FakeClients.ContainsKey(fakeClientTypeName))
                    {
                        // A registered entry of the wrong type is an error rather than a reason to
                        // fall back to the network client.
                        var fakeClient = substConfig.FakeClients[fakeClientTypeName] as FakeClients.FakeCompanyRepositoryClient;
                        if (fakeClient == null)
                            throw new Substitution.SubstitutionException("invalid fakeClient type");

                        // The registered fake is reused across calls; only its Progress is
                        // replaced.
                        fakeClient.Progress = progress;

                        return fakeClient;
                    }
                    else
                        return new NetCompanyRepositoryClient(progress, substConfig.CloudBaseUri);
                }

                return new NetCompanyRepositoryClient(progress, new Uri(cloudBaseURI));
            }
            catch (Substitution.SubstitutionException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw new Substitution.SubstitutionException(ex.Message, ex);
            }
        }

        readonly static log4net.ILog Log =
                log4net.LogManager.GetLogger("Elbetix.SiriusCAD.Cloud.Client.CompanyRepositoryClientFactory");
    }
}
