/*
 * Declares the identity repository operations: listing, saving and getting the Identity back,
 * asking whether a login exists, and deleting by integer id, all asynchronous with a cancellation
 * token first.
 */
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    /// <summary>
    /// Интерфейс: Репозиторий пользователей
    /// </summary>
    public interface IIdentityRepositoryClient : IWEBServiceClient
    {
        Task<List<Identity>> EnumAsync(CancellationToken cancellationToken);

        Task<Identity> SaveAsync(CancellationToken cancellationToken, Identity identity);

        Task<bool> CheckLoginExistsAsync(CancellationToken cancellationToken, string login);

        Task DeleteAsync(CancellationToken cancellationToken, int id);
    }
}
