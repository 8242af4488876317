/*
 * Resolves the identity repository client. It prefers a fake registered under
 * FakeIdentityRepositoryClient's full type name when DesignSubst settings exist and enable fakes.
 * Otherwise a NetIdentityRepositoryClient is built, pointed at the settings' CloudBaseUri if
 * settings were loaded and at the parsed cloudBaseURI string if not. Every failure is logged and
 * leaves the method as a SubstitutionException.
 */
using System;
using System.Collections.Generic;
using log4net;
using Elbetix.SiriusCAD.Cloud.Client.FakeClients;
using Elbetix.SiriusCAD.Cloud.Client.NetClients;
using Elbetix.SiriusCAD.Cloud.Client.Substitution;

namespace Elbetix.SiriusCAD.Cloud.Client {
  public static class IdentityRepositoryClientFactory {
    private static readonly ILog Log = LogManager.GetLogger("Elbetix.SiriusCAD.Cloud.Client.IdentityRepositoryClientFactory");

    public static IIdentityRepositoryClient CreateInstance(IProgress<List<string>> progress, string cloudBaseURI) {
      try {
        var designSubst = DesignSubst.LoadFromFile();
        if (designSubst != null) {
          var typeName = typeof (FakeIdentityRepositoryClient).FullName;
          if (designSubst.FakeEnabled && designSubst.FakeClients.ContainsKey(typeName)) {
            var fake = designSubst.FakeClients[typeName] as FakeIdentityRepositoryClient;
            // The dictionary entry exists but holds another type. The SubstitutionException thrown
            // here is logged and rethrown unchanged by the first catch, not wrapped again.
            if (fake == null) {
              throw new SubstitutionException("invalid fakeClient type");
            }
            fake.Progress = progress;
            return fake;
          } else {
            return new NetIdentityRepositoryClient(progress, designSubst.CloudBaseUri);
          }
        } else {
          return new NetIdentityRepositoryClient(progress, new Uri(cloudBaseURI));
        }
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
