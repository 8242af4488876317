/*
 * Produces the LN template repository client scoped to one repository id, using DesignSubst
 * settings when they load. A fake registered under FakeLNTemplateRepositoryClient's full name is
 * returned only if fakes are enabled. Without that, the network client targets the settings' base
 * URI, and only when no settings exist is cloudBaseURI parsed.
 */
using System;
using System.Collections.Generic;
using log4net;
using Elbetix.SiriusCAD.Cloud.Client.FakeClients;
using Elbetix.SiriusCAD.Cloud.Client.NetClients;
using Elbetix.SiriusCAD.Cloud.Client.Substitution;

namespace Elbetix.SiriusCAD.Cloud.Client {
  public static class LNTemplateRepositoryClientFactory {
    private static readonly ILog Log = LogManager.GetLogger("Elbetix.SiriusCAD.Cloud.Client.LNTemplateRepositoryClientFactory");

    public static ILNTemplateRepositoryClient CreateInstance(IProgress<List<string>> progress, string cloudBaseURI, Guid repositoryId) {
      try {
      var designSubst = DesignSubst.LoadFromFile();
      if (designSubst != null) {
        var typeName = typeof (FakeLNTemplateRepositoryClient).FullName;
        if (designSubst.FakeEnabled && designSubst.FakeClients.ContainsKey(typeName)) {
          var fake = designSubst.FakeClients[typeName] as FakeLNTemplateRepositoryClient;
          if (fake == null) {
            throw new SubstitutionException("invalid fakeClient type");
          }
          fake.Progress = progress;
          // RepositoryId is set on the fake here and passed to the network constructor below, so
          // both kinds of client are bound to the requested repository.
          fake.RepositoryId = repositoryId;
          return fake;
        }
        return new NetLNTemplateRepositoryClient(progress, designSubst.CloudBaseUri, repositoryId);
      } 
      return new NetLNTemplateRepositoryClient(progress, new Uri(cloudBaseURI), repositoryId);
      }
      catch (SubstitutionException ex) {
        Log.Error(ex.Message, ex);
        throw;
      }
      catch (Exception ex) {
        Log.Error(ex.Message, ex);
        throw new SubstitutionException(ex.Message, ex);
      }
    }
  }
}
