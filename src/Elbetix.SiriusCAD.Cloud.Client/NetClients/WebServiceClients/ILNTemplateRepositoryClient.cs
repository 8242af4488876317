/*
 * Declares reading a repository of LN templates: its RepositoryInfo, the list of LNTemplateInfo
 * entries, and one template by Guid returned as an XElement, each call taking a cancellation token
 * first.
 */
using Elbetix.SiriusCAD.Cloud.Common;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    /// <summary>
    /// Интерфейс: Репозиторий шаблонов ЛН
    /// </summary>
    public interface ILNTemplateRepositoryClient : IWEBServiceClient
    {
        Task<RepositoryInfo> GetRepositoryInfoAsync(CancellationToken cancellationToken);

        Task<List<LNTemplateInfo>> EnumMembersAsync(CancellationToken cancellationToken);

        Task<XElement> GetLNTemplateAsync(CancellationToken cancellationToken, Guid id);
    }
}
