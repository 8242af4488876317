/*
 * Chooses the code-generation client: when a substitution config loads, has fakes enabled and
 * holds an entry under the fake code-unit-gen client's full type name, that stored instance is
 * returned after its progress and result handler are set. A config without such a fake gives a
 * network client on the config's base URI; no config gives one on the URI passed in.
 */
using Elbetix.SiriusCAD.Cloud.Client.NetClients;
using Elbetix.SiriusCAD.Cloud.Client.Substitution;
using System;
using System.Collections.Generic;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    public static class CodeUnitGenClientFactory
    {
        public static ICodeUnitGenClient CreateInstance(IProgress<List<string>> progress, string cloudBaseURI,
                ICodeGenResultHandler resultHandler)
        {
            DesignSubst substConfig = DesignSubst.LoadFromFile();
            if (substConfig != null)
            {
                string fakeClientTypeName = typeof(FakeClients.FakeCodeUnitGenClient).FullName;
                if (substConfig.FakeEnabled && substConfig.FakeClients.ContainsKey(fakeClientTypeName))
                {
                    // The stored fake is one shared object, so each call overwrites the progress
                    // and handler set by earlier callers.
                    var fakeClient = substConfig.FakeClients[fakeClientTypeName] as FakeClients.FakeCodeUnitGenClient;
                    if (fakeClient == null)
                        throw new SubstitutionException("invalid fakeClient type");

                    fakeClient.Progress = progress;
                    fakeClient.ResultHandler = resultHandler;
                    return fakeClient;
                }
                else
                    return new NetCodeUnitGenClient(progress, substConfig.CloudBaseUri, resultHandler);
            }

            // There is no try block here, so a malformed or null URI raises the Uri constructor's
            // exception unlogged.
            return new NetCodeUnitGenClient(progress, new Uri(cloudBaseURI), resultHandler);
        }
    }
}
