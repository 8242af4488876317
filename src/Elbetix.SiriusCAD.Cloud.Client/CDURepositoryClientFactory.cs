/*
 * Builds the repository client bound to one repository id, choosing between a fake held in the
 * DesignSubst settings and a network client. Settings are loaded on every call; when they exist
 * they decide the outcome, and only when LoadFromFile returns null is the cloudBaseURI argument
 * parsed.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using log4net;
using Elbetix.SiriusCAD.Cloud.Client.FakeClients;
using Elbetix.SiriusCAD.Cloud.Client.NetClients;
using Elbetix.SiriusCAD.Cloud.Client.Substitution;

namespace Elbetix.SiriusCAD.Cloud.Client {
  public static class CDURepositoryClientFactory {
    private static readonly ILog Log = LogManager.GetLogger("Elbetix.SiriusCAD.Cloud.Client.CDURepositoryClientFactory");

    public static ICDURepositoryClient CreateInstance(IProgress<List<string>> progress, string cloudBaseURI, Guid repositoryId) {
      try {
        var designSubst = DesignSubst.LoadFromFile();
        if (designSubst != null) {
          var typeName = typeof(FakeCDURepositoryClient).FullName;
          if (designSubst.FakeEnabled && designSubst.FakeClients.ContainsKey(typeName)) {
            var fake = designSubst.FakeClients[typeName] as FakeCDURepositoryClient;
            if (fake == null)
              throw new SubstitutionException("invalid fakeClient type");
            // The fake comes out of the settings' dictionary, so its Progress and RepositoryId are
            // overwritten with this call's values before it is returned.
            fake.Progress = progress;
            fake.RepositoryId = repositoryId;
            return fake;
          }
          // Settings are loaded but fakes are disabled or none is registered for this type, so the
          // settings' base URI is used and cloudBaseURI is ignored.
          return new NetCDURepositoryClient(progress, designSubst.CloudBaseUri, repositoryId);
        }

        return new NetCDURepositoryClient(progress, new Uri(cloudBaseURI), repositoryId);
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
