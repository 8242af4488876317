/*
 * Supplies an HTTP Authorization header value, with HasValue reporting whether one exists.
 */
using System.Net.Http.Headers;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    public interface IAuthHeaderProvider
    {
        bool HasValue { get; }
        AuthenticationHeaderValue GetHeaderValue();
    }
}
