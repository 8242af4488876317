/*
 * Declares the company repository operations: listing all companies, saving one and getting a
 * Company back, and deleting by integer id, each taking a cancellation token first.
 */
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    /// <summary>
    /// Интерфейс: Репозиторий компаний
    /// </summary>
    public interface ICompanyRepositoryClient : IWEBServiceClient
    {
        Task<List<Company>> EnumAsync(CancellationToken cancellationToken);

        Task<Company> SaveAsync(CancellationToken cancellationToken, Company company);

        Task DeleteAsync(CancellationToken cancellationToken, int id);
    }
}
