using log4net;
using Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients
{
    /// <summary>
    /// Data generator for burning guard keys.
    /// </summary>
    public partial class FakeGuardKeyBurnDataGeneratorClient : FakeWEBServiceClient, IGuardKeyBurnDataGeneratorClient
    {
        #region Private

        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion


        public FakeGuardKeyBurnDataGeneratorClient()
        {
        }
    }
}
