/*
 * Declares the guard key repository operations: listing keys, saving parameters with a login and
 * password for a key id, verifying such parameters, and deleting by id. Keys are identified by
 * uint, unlike the int ids used for companies and identities.
 */
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    /// <summary>
    /// Интерфейс: Репозиторий ключей защиты
    /// </summary>
    public interface IGuardKeyRepositoryClient : IWEBServiceClient
    {
        Task<List<GuardKey>> EnumAsync(CancellationToken cancellationToken);

        Task<GuardKey> SaveParamsAsync(CancellationToken cancellationToken, uint id, string login, string password);

        Task<GuardKeyVerifyResult> VerifyParamsAsync(CancellationToken cancellationToken, uint id, string login, string password);

        Task DeleteAsync(CancellationToken cancellationToken, uint id);
    }
}
