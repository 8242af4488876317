/*
 * Web service client contract with two async logins, both returning a string. One takes only an
 * optional duration; the other also takes a login and a password.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    
    public interface ILoginClient : IWEBServiceClient
    {
        Task<string> LoginAsync(CancellationToken cancellationToken, int? duration);
        Task<string> LoginEmployeeAsync(CancellationToken cancellationToken, string login, string password, int? duration);

    }
}
