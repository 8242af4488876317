/*
 * Command-line sample that signs in to the cloud service and prints what the signed-in user can
 * reach. Main takes the service address, login and password and gets a token from the login
 * client. It hands that token to an info client, then asks it for the available resources and the
 * version and prints them. PrintRepositories formats each of the three repository lists. The exit
 * code is 0 on success, 2 on a wrong argument count, and 1 on a refused sign-in or any other
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Elbetix.SiriusCAD.Cloud.Client;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;

namespace Example
{
    /// <summary>
    /// Пример работы с облачным сервисом SiriusCAD: вход по логину и паролю, доступные ресурсы пользователя и версия.
    /// Запуск: Example &lt;адрес сервиса&gt; &lt;логин&gt; &lt;пароль&gt;
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Exactly three arguments are required; any other count prints the usage line and
            // exits with 2 before any client is created.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: Example <base URI> <login> <password>");
                return 2;
            }
            string baseUri = args[0];
            string login = args[1];
            string password = args[2];

            try
            {
                // вход: токен для последующих запросов
                ILoginClient loginClient = LoginClientFactory.CreateInstance(null, baseUri);
                string token;
                // Only SecurityException from the sign-in call is caught here, so a refused login
                // gets its own message; every other exception from this call falls through to the
                // outer handler.
                try
                {
                    token = await loginClient.LoginEmployeeAsync(CancellationToken.None, login, password, null).ConfigureAwait(false);
                }
                catch (SecurityException ex)
                {
                    Console.Error.WriteLine("Sign-in refused: " + ex.Message);
                    return 1;
                }

                IInfoClient infoClient = InfoClientFactory.CreateInstance(null, baseUri);
                // The token from the login step is attached through this provider, so the sign-in
                // must succeed first, and the info requests below run with it set.
                infoClient.AuthHeaderProvider = new BearerAuthHeaderProvider(token);

                AvailableResources resources = await infoClient.GetAvailableResourcesAsync(CancellationToken.None).ConfigureAwait(false);
                // If IdentityParams is null this line throws, and the outer handler prints the
                // message and returns 1.
                Console.WriteLine($"User: {resources.IdentityParams.EmployeeNickName} (id {resources.IdentityParams.Id})");
                Console.WriteLine($"Company: {resources.IdentityParams.CompanyName} (id {resources.IdentityParams.CompanyId})");
                PrintRepositories("CDU repositories", resources.CDURepositoryRoles);
                PrintRepositories("FB coded template repositories", resources.FBCodedTemplateRepositoryRoles);
                PrintRepositories("LN template repositories", resources.LNTemplateRepositoryRoles);

                VersionInfo versionInfo = await infoClient.GetVersionInfoAsync(CancellationToken.None).ConfigureAwait(false);
                Console.WriteLine($"Version: {versionInfo.CADLibVersion}");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Prints a header with the count and then one indented line per repository; an empty list
        /// prints only a line such as "CDU repositories: 0". Roles are printed by enum name, so a
        /// value of 3 shows as "CDURepoReader, InformationPresenter".
        /// </summary>
        private static void PrintRepositories(string title, List<RepositoryRoles> repositories)
        {
            Console.WriteLine($"{title}: {repositories.Count}");
            foreach (RepositoryRoles repository in repositories)
            {
                Console.WriteLine($"  {repository.RepositoryInfo.Name} ({repository.RepositoryInfo.Id}): {repository.RepositoryInfo.Description}; roles {repository.Roles}");
            }
        }
    }
}
