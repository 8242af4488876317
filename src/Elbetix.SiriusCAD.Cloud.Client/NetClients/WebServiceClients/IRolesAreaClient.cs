/*
 * Web service client contract with a single cancellable enumeration of roles areas.
 */
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    /// <summary>
    /// Интерфейс: Перечень зон ответственности
    /// </summary>
    public interface IRolesAreaClient : IWEBServiceClient
    {
        /// <summary>
        /// The fake roles-area action in this document builds a list of this same type from
        /// companies.xml.
        /// </summary>
        Task<List<RolesArea>> EnumAsync(CancellationToken cancellationToken);

    }
}
