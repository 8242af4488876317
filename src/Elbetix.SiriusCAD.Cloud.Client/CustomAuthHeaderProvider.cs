using System;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    public class CustomAuthHeaderProvider : BasicAuthHeaderProvider
    {
        /// <summary>
        /// Null login or password becomes empty, so the overrides never return null.
        /// </summary>
        public CustomAuthHeaderProvider(string login, string password)
        {
            Login = login ?? String.Empty;
            Password = password ?? String.Empty;
        }
        public string Login { get; private set; }
        public string Password { get; private set; }

        protected override string GetLogin()
        {
            return Login;
        }

        protected override string GetPassword()
        {
            return Password;
        }
    }
}
