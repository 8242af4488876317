/*
 * Shared service for web clients: a transfer progress percentage and an async hook for HTTP
 * responses with error status codes.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    public interface ICommonServiceProvider
    {
        int TransferProgressPercentage { get; }


        Task HandleResponseStatusCodeError(HttpClient httpClient, HttpRequestMessage request, HttpResponseMessage response);
    }
}
