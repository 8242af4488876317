/*
 * Turns a token fixed at construction into an HTTP Bearer authorization header, or null when the
 * token is empty.
 */
using System.Net.Http.Headers;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    public class BearerAuthHeaderProvider : IAuthHeaderProvider
    {
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="token">может быть null или пустой строкой</param>
        public BearerAuthHeaderProvider(string token)
        {
            // Null is stored as an empty string, so Token is never null and HasValue stays false
            // for it.
            Token = token ?? string.Empty;
        }

        public string Token { get; private set; }
        public bool HasValue { get { return !string.IsNullOrEmpty(Token); } }
        public AuthenticationHeaderValue GetHeaderValue()
        {
            if (HasValue)
                return new AuthenticationHeaderValue("Bearer", Token);
            else
                return null;
        }
    }
}
