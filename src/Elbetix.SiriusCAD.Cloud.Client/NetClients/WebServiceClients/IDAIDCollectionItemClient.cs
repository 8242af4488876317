/*
 * Web service client contract with one async call that takes a path and returns a list of
 * AmDAIDCollectionItem.
 */
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    public interface IDAIDCollectionItemClient : IWEBServiceClient
    {
        Task<List<AmDAIDCollectionItem>> postDAIDCollection(CancellationToken cancellationToken, string cidPath);
    }
}
