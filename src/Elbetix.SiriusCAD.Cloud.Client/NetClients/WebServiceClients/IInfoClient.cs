/*
 * Web service client contract with two cancellable async queries, one for available resources and
 * one for version information.
 */
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    /// <summary>
    /// Интерфейс: Получение инфомации о ресурсах
    /// </summary>
    public interface IInfoClient : IWEBServiceClient
    {
        Task<AvailableResources> GetAvailableResourcesAsync(CancellationToken cancellationToken);

        Task<VersionInfo> GetVersionInfoAsync(CancellationToken cancellationToken);
    }
}
