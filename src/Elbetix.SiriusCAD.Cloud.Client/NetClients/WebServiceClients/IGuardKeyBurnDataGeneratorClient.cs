using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    /// <summary>
    /// Интерфейс: Получение данных для прошивки ключа защиты
    /// </summary>
    public interface IGuardKeyBurnDataGeneratorClient : IWEBServiceClient
    {
        Task<GuardKeyBurnData> GetBurnData(CancellationToken cancellationToken, uint id);
    }
}
