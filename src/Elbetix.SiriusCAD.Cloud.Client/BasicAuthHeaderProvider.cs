/*
 * Builds an HTTP Basic authorization header from a login and password that subclasses supply
 * through two abstract getters; a header is produced only when the login is non-empty, otherwise
 * the result is null.
 */
using System;
using System.Net.Http.Headers;
using System.Text;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    public abstract class BasicAuthHeaderProvider : IAuthHeaderProvider
    {
        public BasicAuthHeaderProvider()
        {
        }

        public bool HasValue { get { return !String.IsNullOrEmpty(GetLogin()); } }

        public AuthenticationHeaderValue GetHeaderValue()
        {
            if (HasValue)
            {
                // Login ab and password cd give ab:cd, which becomes YWI6Y2Q= after UTF-8 and
                // Base64 encoding; a null password counts as empty.
                var authzTxt = (GetLogin() ?? String.Empty) + ":" + (GetPassword() ?? String.Empty);
                var authzTxtB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(authzTxt));
                return new AuthenticationHeaderValue("Basic", authzTxtB64);
            }
            else
            {
                return null;
            }
        }

        protected abstract string GetLogin();
        protected abstract string GetPassword();
    }
}
