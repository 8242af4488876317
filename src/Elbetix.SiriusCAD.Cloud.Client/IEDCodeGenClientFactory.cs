/*
 * Chooses the code-generation client: a fake registered in the DesignSubst settings when fakes are
 * enabled, otherwise a network client whose base URI comes from those settings or, if there are
 * none, from cloudBaseURI.
 */
using System;
using System.Collections.Generic;
using Elbetix.SiriusCAD.Cloud.Client.FakeClients;
using Elbetix.SiriusCAD.Cloud.Client.NetClients;
using Elbetix.SiriusCAD.Cloud.Client.Substitution;

namespace Elbetix.SiriusCAD.Cloud.Client {
  public static class IEDCodeGenClientFactory {
    public static IIEDCodeGenClient CreateInstance(IProgress<List<string>> progress, string cloudBaseURI,
      ICodeGenResultHandler resultHandler) {
      var designSubst = DesignSubst.LoadFromFile();
      if (designSubst != null) {
        var typeName = typeof(FakeIEDCodeGenClient).FullName;
        if (designSubst.FakeEnabled && designSubst.FakeClients.ContainsKey(typeName)) {
          var fake = designSubst.FakeClients[typeName] as FakeIEDCodeGenClient;
          if (fake == null) {
            throw new SubstitutionException("invalid fakeClient type");
          }
          fake.Progress = progress;
          fake.ResultHandler = resultHandler;
          return fake;
        }
        return new NetIEDCodeGenClient(progress, designSubst.CloudBaseUri, resultHandler);
      }
      // No try/catch surrounds this method, so a malformed cloudBaseURI surfaces as the Uri
      // constructor's own exception rather than as a SubstitutionException.
      return new NetIEDCodeGenClient(progress, new Uri(cloudBaseURI), resultHandler);
    }
  }
}
