/*
 * Declares reading a repository of coded FB templates: its RepositoryInfo, the list of template
 * descriptions, and a single template fetched by Guid as an XElement, each call asynchronous with
 * a cancellation token first.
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
    /// Интерфейс: Репозиторий шаблонов кодированных ФБ
    /// </summary>
    public interface IFBCodedTemplateRepositoryClient : IWEBServiceClient
    {
        Task<RepositoryInfo> GetRepositoryInfoAsync(CancellationToken cancellationToken);

        Task<List<FBCodedTemplateInfo>> EnumMembersAsync(CancellationToken cancellationToken);

        Task<XElement> GetTemplateAsync(CancellationToken cancellationToken, Guid id);
    }
}
