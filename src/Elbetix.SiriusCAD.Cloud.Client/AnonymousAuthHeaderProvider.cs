/*
 * An IAuthHeaderProvider that never yields a header: HasValue is always false and GetHeaderValue
 * always returns null.
 */
using System.Net.Http.Headers;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    public class AnonymousAuthHeaderProvider : IAuthHeaderProvider
    {
        public AnonymousAuthHeaderProvider()
        {
        }

        public bool HasValue { get { return false; } }

        public AuthenticationHeaderValue GetHeaderValue()
        {
            return null;
        }
    }
}
