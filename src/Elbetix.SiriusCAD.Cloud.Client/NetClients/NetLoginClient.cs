/*
 * Obtains an authorization token from the web service by POSTing JSON credentials to the login
 * endpoint and returning the response body as text. LoginAsync takes the login and password from
 * GuardKeyHelper.Instance, while LoginEmployeeAsync takes them from its arguments; otherwise both
 * follow the same steps. Each call creates and disposes its own HttpClient. A 401 reply becomes
 * SecurityException. Other failures are logged and either rethrown or wrapped in
 * CloudOperationException.
 */
using log4net;
using Newtonsoft.Json;
using Elbetix.SiriusCAD.Cloud.Client.Guardant;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients
{
    using APIModel;
    using Common;

    /// <summary>
    /// Клиент для выполнения авторизации
    /// </summary>
    public class NetLoginClient : NetWEBServiceClient,
        ILoginClient
    {
        /// <summary>
        /// Logger named after the declaring type, found by reflection.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="progress">Прогресс выполнения</param>
        /// <param name="uri">Адрес WEB-сервера</param>
        public NetLoginClient(IProgress<List<string>> progress, Uri uri)
            : base(progress, uri)
        {
            // Set to the anonymous provider for this client; the login request carries its
            // credentials in the body instead.
            AuthHeaderProvider = new AnonymousAuthHeaderProvider();
        }

        /// <summary>
        /// Выполнить авторизацию
        /// </summary>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <param name="duration">Длительность сессии в секундах</param>
        /// <returns>Авторизационный токен</returns>
        /// <exception cref="SecurityException">Пользователь не авторизован</exception>
        public async Task<string> LoginAsync(CancellationToken cancellationToken, int? duration = null)
        {
            HttpClient httpClient = null;
            try
            {
                httpClient = CreateClient(Uri);
                Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);

                // No Accept header is added, because the reply is returned as raw text rather than
                // deserialized.
                var request = new HttpRequestMessage(HttpMethod.Post, "login");
                request.Headers.AcceptCharset.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue("utf-8"));

                // Login and password are read through the GuardKeyHelper singleton on every call.
                var creds = new AmCredentials()
                {
                    login = GuardKeyHelper.Instance.GetLogin(),
                    password = GuardKeyHelper.Instance.GetPassword()
                };

                // duration is the session length in seconds. When it is null, it is not assigned
                // and AmCredentials keeps its default.
                if (duration.HasValue)
                {
                    creds.duration = duration.Value;
                }

                // Serialized with default Newtonsoft settings and sent as UTF-8 application/json.
                request.Content = new StringContent(JsonConvert.SerializeObject(creds), System.Text.Encoding.UTF8, "application/json");
                string reqStr = $"{request.Method}: {request.RequestUri}";
                Log.DebugFormat("Запрос {0}", reqStr);

                // Only the send step is reported; there is no report on success.
                if (Progress != null)
                {
                    var progressMessage = new List<string>();
                    progressMessage.Add(MsgStrings.SendRequest);
                    Progress.Report(progressMessage);
                }
                HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                Log.DebugFormat("Ответ: {0}", response.StatusCode);

                // 401 is checked before the general status handler. A rejected login therefore
                // surfaces as SecurityException with the LoginUnauthorized message, which the
                // catch below logs and rethrows.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new SecurityException(MsgStrings.LoginUnauthorized);
                }
                await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(continueOnCapturedContext: false);

                if (response.Content == null)
                {
                    throw new CloudOperationException(
                        string.Format(MsgStrings.ResponseContentNull, reqStr));
                }

                // The token is the whole body decoded as UTF-8 and returned as is, with no JSON
                // parsing.
                var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(continueOnCapturedContext: false);
                byte[] buf = new byte[stream.Length];
                stream.Read(buf, 0, buf.Length);
                string result = System.Text.Encoding.UTF8.GetString(buf, 0, buf.Length);
                return result;
            }
            catch (OperationCanceledException oce)
            {
                // Cancellation is logged and rethrown unchanged.
                Log.Error(oce.Message, oce);
                throw;
            }
            catch (CloudOperationException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (SecurityException se)
            {
                Log.Error(se.Message, se);
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                // Unlike the repository client, unexpected errors here are wrapped in
                // CloudOperationException.
                throw new CloudOperationException(ex.Message, ex);
            }
            finally
            {
                httpClient?.Dispose();
            }
        }


        /// <summary>
        /// Выполнить авторизацию с логином и паролем переданными в качестве параметров
        /// </summary>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <param name="login">Логин для входа</param>
        /// <param name="password">Пароль для входа</param>
        /// <param name="duration">Длительность сессии в секундах</param>
        /// <returns>Авторизационный токен</returns>
        /// <exception cref="SecurityException">Пользователь не авторизован</exception>
        public async Task<string> LoginEmployeeAsync(CancellationToken cancellationToken, string login, string password, int? duration = null)
        {
            HttpClient httpClient = null;
            try
            {
                httpClient = CreateClient(Uri);
                Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);

                var request = new HttpRequestMessage(HttpMethod.Post, "login");
                request.Headers.AcceptCharset.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue("utf-8"));

                // Null arguments become empty strings, so the body carries empty strings rather
                // than nulls for them.
                var creds = new AmCredentials()
                {
                    login = login ?? string.Empty,
                    password = password ?? string.Empty
                };

                if (duration.HasValue)
                {
                    creds.duration = duration.Value;
                }

                request.Content = new StringContent(JsonConvert.SerializeObject(creds), Encoding.UTF8, "application/json");

                string reqStr = $"{request.Method}: {request.RequestUri}";
                Log.DebugFormat("Запрос {0}", reqStr);

                if (Progress != null)
                {
                    var progressMessage = new List<string>();
                    progressMessage.Add(MsgStrings.SendRequest);
                    Progress.Report(progressMessage);
                }
                HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                Log.DebugFormat("Ответ: {0}", response.StatusCode);

                // Same 401 handling as in LoginAsync: it comes before the general status check.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new SecurityException(MsgStrings.LoginUnauthorized);
                }
                await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(continueOnCapturedContext: false);

                if (response.Content == null)
                {
                    throw new CloudOperationException(
                        string.Format(MsgStrings.ResponseContentNull, reqStr));
                }

                // The token is returned as raw UTF-8 text of the whole body.
                var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(continueOnCapturedContext: false);
                byte[] buf = new byte[stream.Length];
                stream.Read(buf, 0, buf.Length);
                string result = System.Text.Encoding.UTF8.GetString(buf, 0, buf.Length);
                return result;
            }
            catch (OperationCanceledException oce)
            {
                Log.Error(oce.Message, oce);
                throw;
            }
            catch (CloudOperationException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (SecurityException se)
            {
                Log.Error(se.Message, se);
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                // Other errors are wrapped in CloudOperationException, keeping the original as the
                // inner exception.
                throw new CloudOperationException(ex.Message, ex);
            }
            finally
            {
                httpClient?.Dispose();
            }
        }
    }
}
