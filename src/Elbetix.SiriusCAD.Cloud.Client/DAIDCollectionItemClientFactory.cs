/*
 * Builds the client for DAID collection items: a fake registered in an enabled substitution
 * config, with Progress set to the caller's, otherwise a network client on the config's base URI,
 * or on the passed URI when no config loads.
 */
using Elbetix.SiriusCAD.Cloud.Client.NetClients;
using Elbetix.SiriusCAD.Cloud.Client.Substitution;
using System;
using System.Collections.Generic;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    public static class DAIDCollectionItemClientFactory
    {
        public static IDAIDCollectionItemClient CreateInstance(IProgress<List<string>> progress, string cloudBaseURI)
        {
            DesignSubst substConfig = DesignSubst.LoadFromFile();
            if (substConfig != null)
            {
                string fakeClientTypeName = typeof(FakeClients.FakeDAIDCollectionItemClient).FullName;
                if (substConfig.FakeEnabled && substConfig.FakeClients.ContainsKey(fakeClientTypeName))
                {
                    var fakeClient = substConfig.FakeClients[fakeClientTypeName] as FakeClients.FakeDAIDCollectionItemClient;
                    if (fakeClient == null)
                        throw new SubstitutionException("invalid fakeClient type");

                    fakeClient.Progress = progress;

                    return fakeClient;
                }
                else
                    return new NetDAIDCollectionItemClient(progress, substConfig.CloudBaseUri);
            }

            // Exceptions here, such as one from a malformed URI, are neither logged nor wrapped.
            return new NetDAIDCollectionItemClient(progress, new Uri(cloudBaseURI));
        }
    }
}
