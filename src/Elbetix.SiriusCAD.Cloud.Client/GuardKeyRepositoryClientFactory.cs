/*
 * Returns the guard-key repository client, preferring a fake registered in the substitution config
 * under the fake repository client's full type name when fakes are enabled. Without such a fake a
 * network client is built on the config's base URI, or on the given URI when no config loads.
 * Failures are logged; SubstitutionException is rethrown as is and any other exception, including
 * a bad URI, is wrapped in SubstitutionException.
 */
using Elbetix.SiriusCAD.Cloud.Client.NetClients;
using Elbetix.SiriusCAD.Cloud.Client.Substitution;
using System;
using System.Collections.Generic;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    public static class GuardKeyRepositoryClientFactory
    {
        public static IGuardKeyRepositoryClient CreateInstance(IProgress<List<string>> progress, string cloudBaseURI)
        {
            try
            {
                DesignSubst substConfig = DesignSubst.LoadFromFile();
                if (substConfig != null)
                {
                    string fakeClientTypeName = typeof(FakeClients.FakeGuardKeyRepositoryClient).FullName;
                    if (substConfig.FakeEnabled && substConfig.FakeClients.ContainsKey(fakeClientTypeName))
                    {
                        var fakeClient = substConfig.FakeClients[fakeClientTypeName] as FakeClients.FakeGuardKeyRepositoryClient;
                        if (fakeClient == null)
                            throw new SubstitutionException("invalid fakeClient type");

                        // The fake is a shared instance from the config, so each call replaces the
                        // Progress that earlier callers set.
                        fakeClient.Progress = progress;

                        return fakeClient;
                    }
                    else
                        return new NetGuardKeyRepositoryClient(progress, substConfig.CloudBaseUri);
                }

                return new NetGuardKeyRepositoryClient(progress, new Uri(cloudBaseURI));
            }
            catch (SubstitutionException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw new SubstitutionException(ex.Message, ex);
            }
        }

        readonly static log4net.ILog Log =
            log4net.LogManager.GetLogger("Elbetix.SiriusCAD.Cloud.Client.GuardKeyRepositoryClientFactory");
    }
}
