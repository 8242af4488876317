/*
 * Creates the client for one coded-template repository, identified by repositoryId. A fake
 * registered in an enabled substitution config is reused after its Progress and RepositoryId are
 * replaced; otherwise a network client is built on the config's base URI or, with no config, on
 * the given URI. Errors are logged; SubstitutionException passes through and any other exception
 * becomes a SubstitutionException.
 */
using Elbetix.SiriusCAD.Cloud.Client.NetClients;
using Elbetix.SiriusCAD.Cloud.Client.Substitution;
using System;
using System.Collections.Generic;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    public static class FBCodedTemplateRepositoryClientFactory
    {
        public static IFBCodedTemplateRepositoryClient CreateInstance(IProgress<List<string>> progress, string cloudBaseURI,
                                                                        Guid repositoryId)
        {
            try
            {
                DesignSubst substConfig = DesignSubst.LoadFromFile();
                if (substConfig != null)
                {
                    string fakeClientTypeName = typeof(FakeClients.FakeFBCodedTemplateRepositoryClient).FullName;
                    if (substConfig.FakeEnabled && substConfig.FakeClients.ContainsKey(fakeClientTypeName))
                    {
                        var fakeClient = substConfig.FakeClients[fakeClientTypeName] as FakeClients.FakeFBCodedTemplateRepositoryClient;
                        if (fakeClient == null)
                            throw new SubstitutionException("invalid fakeClient type");

                        fakeClient.Progress = progress;
                        // Because the same fake object serves every call, the repository id from
                        // the latest call applies to every holder of it.
                        fakeClient.RepositoryId = repositoryId;

                        return fakeClient;
                    }
                    else
                        return new NetFBCodedTemplateRepositoryClient(progress, substConfig.CloudBaseUri, repositoryId);
                }

                return new NetFBCodedTemplateRepositoryClient(progress, new Uri(cloudBaseURI), repositoryId);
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
                    log4net.LogManager.GetLogger("Elbetix.SiriusCAD.Cloud.Client.FBCodedRepositoryClientFactory");

    }
}
