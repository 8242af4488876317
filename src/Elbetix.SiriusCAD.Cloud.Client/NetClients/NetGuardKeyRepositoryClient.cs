/*
 * Wraps the server's "api/guardkeyrepository" HTTP endpoints in async calls that list keys, save
 * or verify a login/password pair for a key id, and delete a key. Each public method creates its
 * own HttpClient from the inherited Uri and builds a request with JSON/UTF-8 headers. It reports
 * progress through the optional inherited Progress sink, sends the request, and lets
 * HandleResponseStatusCodeError reject failing status codes. It then reads and deserializes the
 * body with Newtonsoft.Json and disposes the client in finally. No state is shared between calls
 * except the inherited Uri and Progress and the static logger, so calls may be made in any order.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using log4net;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients
{
    /// <summary>
    /// Реализация IGuardKeyRepositoryClient на платформе .Net
    /// </summary>
    public class NetGuardKeyRepositoryClient : NetWEBServiceClient, IGuardKeyRepositoryClient
    {
        #region Constructors

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="progress">Экземпляр интерфейса IProgress для получения диагностических сообщений</param>
        /// <param name="uri">Базовый URI сервера</param>
        public NetGuardKeyRepositoryClient(IProgress<List<string>> progress, Uri uri) : base(progress, uri)
        {
        }

        #endregion


        #region IGuardKeyRepositoryClient members

        /// <summary>
        /// Получить список ключей в репозитории
        /// </summary>
        /// <param name="cancellationToken">Экземпляр CancellationToken которым можно прервать выполнение операции</param>
        public async Task<List<GuardKey>> EnumAsync(CancellationToken cancellationToken)
        {
            // Declared outside the try so that finally can dispose it. If CreateClient throws, it
            // stays null and the null-conditional Dispose does nothing.
            HttpClient httpClient = null;
            try
            {
                // создать HttpClient
                httpClient = CreateClient(Uri);
                Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);

                // создать запрос для API "guardkeyrepository", метод GET
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "api/guardkeyrepository");
                // формат ответа JSON
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // кодировка ответа "utf8"
                request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));

                // строка запроса для диагностики
                string reqStr = string.Format("{0}: {1}", request.Method, request.RequestUri);
                // reqStr holds only the method and relative URI. It is reused in every
                // CloudOperationException below so that the failing request can be identified.
                Log.DebugFormat("Запрос {0}", reqStr);

                // совершить обращение к АПИ
                if (Progress != null)
                {
                    // Progress is optional; when it is null no progress messages are sent. Each
                    // report is a one-element list carrying a single message string.
                    Progress.Report(new List<string>() { MsgStrings.SendRequest });
                }
                // The cancellation token aborts the send. The resulting OperationCanceledException
                // reaches its own catch below and is rethrown unchanged rather than wrapped.
                // ConfigureAwait(false) means the rest of the method does not resume on the
                // caller's captured context.
                HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                Log.DebugFormat("Ответ: {0}", response.StatusCode);

                // проверить статус код HTTP, выбросить ошибку если он не ОК
                await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(false);

                // Checked only after the status code has been accepted. A successful response
                // without content is reported as an error naming the request.
                if (response.Content == null)
                {
                    throw new CloudOperationException(string.Format(MsgStrings.ResponseContentNull, reqStr));
                }

                // The body is copied into a buffer sized by the stream's Length. It is then
                // decoded as UTF-8, the charset requested in the Accept-Charset header, before
                // JSON parsing.
                System.IO.Stream respStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                byte[] respContent = new byte[respStream.Length];
                respStream.Read(respContent, 0, respContent.Length);
                string respString = Encoding.UTF8.GetString(respContent, 0, respContent.Length);
                // Initialised to null so that the variable is definitely assigned after the try
                // block that may throw.
                AmGuardKey[] amguardkeys = null;
                try
                {
                    // The response is expected to be a JSON array. Any parse failure is wrapped
                    // with the bad-format message, and the parser's exception is kept as the inner
                    // exception.
                    amguardkeys = JsonConvert.DeserializeObject<AmGuardKey[]>(respString);
                }
                catch (Exception ex)
                {
                    throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr), ex);
                }
                // Newtonsoft returns null without throwing for an empty body or the JSON literal
                // null, so that case is treated as bad format too. An empty array "[]" passes and
                // yields an empty list.
                if (amguardkeys == null)
                {
                    throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                }
                if (Progress != null)
                {
                    // Success is reported only after the body has parsed into a non-null array.
                    Progress.Report(new List<string>() { MsgStrings.ResponseOkProgressMsg });
                }

                // Each API model is converted with GetModel in the order received. For example, a
                // three-element array gives a three-element list in the same order.
                var result = new List<GuardKey>();
                foreach (var amguardkey in amguardkeys)
                {
                    result.Add(amguardkey.GetModel());
                }
                return result;
            }
            catch (OperationCanceledException ex)
            {
                // The specific catches come before the general one so that cancellation, security
                // and already-formed CloudOperationException errors are logged and rethrown with
                // "throw;", keeping their type and stack trace.
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (System.Security.SecurityException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (CloudOperationException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                // Any other failure, such as an HttpRequestException from the network layer, is
                // logged and wrapped. Callers therefore see a CloudOperationException whose inner
                // exception is the original.
                throw new CloudOperationException(ex.Message, ex);
            }
            finally
            {
                // освободить ресурсы 
                httpClient?.Dispose();
            }
        }

        /// <summary>
        /// Ассинхронная операция создания/сохранения параметров защитного ключа
        /// </summary>
        /// <param name="cancellationToken">Экземпляр CancellationToken которым можно прервать выполнение операции</param>
        /// <param name="id">Id ключа</param>
        /// <param name="login">Логин для подлючения к АСПИДу</param>
        /// <param name="password">Пароль</param>
        /// <returns>Модель GuardKey с сохраннеными пораметрами</returns>
        public async Task<GuardKey> SaveParamsAsync(CancellationToken cancellationToken, uint id, string login, string password)
        {
            // Validation runs before the try, so an empty or null login or password throws
            // ArgumentException directly. In that case no HttpClient is created, nothing is
            // logged, and the exception is not wrapped. The exception message is just the
            // parameter name.
            if (string.IsNullOrEmpty(login))
            {
                throw new ArgumentException(nameof(login));
            }
            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentException(nameof(password));
            }

            // Same disposal pattern as in EnumAsync: null until created, and disposed in finally
            // only if creation succeeded.
            HttpClient httpClient = null;
            try
            {
                // создать HttpClient
                httpClient = CreateClient(Uri);
                Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);

                // создать запрос для API "guardkeyrepository", метод POST
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "api/guardkeyrepository");
                // формат ответа JSON
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // кодировка ответа "utf8"
                request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
                // формат данных в теле запроса JSON
                GuardKeyParams gkp = new GuardKeyParams() { Id = id, Login = login, Password = password, };
                // The key id, login and password travel as one JSON object in the request body,
                // encoded as UTF-8 with content type application/json.
                request.Content = new StringContent(JsonConvert.SerializeObject(gkp), Encoding.UTF8, "application/json");

                // строка запроса для диагностики
                string reqStr = string.Format("{0}: {1}", request.Method, request.RequestUri);
                // Only the method and URI are logged, not the serialized body containing the login
                // and password.
                Log.DebugFormat("Запрос {0}", reqStr);

                // совершить обращение к АПИ
                if (Progress != null)
                {
                    Progress.Report(new List<string>() { MsgStrings.SendRequest });
                }
                // Sending, cancellation and status handling follow the same sequence as in
                // EnumAsync.
                HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                Log.DebugFormat("Ответ: {0}", response.StatusCode);

                // проверить статус код HTTP, выбросить ошибку если он не ОК
                await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(false);

                // A null content after an accepted status is reported with the request string, as
                // in the other methods.
                if(response.Content == null)
                {
                    throw new CloudOperationException(string.Format(MsgStrings.ResponseContentNull, reqStr));
                }

                System.IO.Stream respStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                byte[] respContent = new byte[respStream.Length];
                respStream.Read(respContent, 0, respContent.Length);
                string respString = Encoding.UTF8.GetString(respContent, 0, respContent.Length);
                AmGuardKey amguardkey = null;
                try
                {
                    // Unlike EnumAsync, the response here is a single JSON object describing the
                    // saved key, not an array.
                    amguardkey = JsonConvert.DeserializeObject<AmGuardKey>(respString);
                }
                catch (Exception ex)
                {
                    throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr), ex);
                }
                // An empty body or the JSON literal null produces null here as well and is
                // rejected as bad format.
                if (amguardkey == null)
                {
                    throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                }
                if (Progress != null)
                {
                    Progress.Report(new List<string>() { MsgStrings.ResponseOkProgressMsg });
                }

                // The API model is converted to the GuardKey model returned to the caller.
                return amguardkey.GetModel();
            }
            catch (OperationCanceledException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (System.Security.SecurityException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (CloudOperationException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw new CloudOperationException(ex.Message, ex);
            }
            finally
            {
                // освободить ресурсы 
                httpClient?.Dispose();
            }
        }

        /// <summary>
        /// Ассинхронная операция верификации параметров защитного ключа
        /// </summary>
        /// <param name="cancellationToken">Экземпляр CancellationToken которым можно прервать выполнение операции</param>
        /// <param name="id">Id ключа</param>
        /// <param name="login">Логин для подлючения к АСПИДу</param>
        /// <param name="password">Пароль</param>
        public async Task<GuardKeyVerifyResult> VerifyParamsAsync(CancellationToken cancellationToken, uint id, string login, string password)
        {
            // The same argument checks as SaveParamsAsync run before any network activity, so
            // invalid input never reaches the server.
            if (string.IsNullOrEmpty(login))
            {
                throw new ArgumentException(nameof(login));
            }
            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentException(nameof(password));
            }

            HttpClient httpClient = null;
            try
            {
                // создать HttpClient
                httpClient = CreateClient(Uri);
                Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);

                // создать запрос для API "guardkeyrepository", метод POST
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "api/guardkeyrepository/verify");
                // формат ответа JSON
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // кодировка ответа "utf8"
                request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
                // формат данных в теле запроса JSON
                GuardKeyParams gkp = new GuardKeyParams() { Id = id, Login = login, Password = password, };
                // Same body shape as SaveParamsAsync; only the target path differs, ending in
                // "/verify".
                request.Content = new StringContent(JsonConvert.SerializeObject(gkp), Encoding.UTF8, "application/json");

                // строка запроса для диагностики
                string reqStr = string.Format("{0}: {1}", request.Method, request.RequestUri);
                Log.DebugFormat("Запрос {0}", reqStr);

                // совершить обращение к АПИ
                if (Progress != null)
                {
                    Progress.Report(new List<string>() { MsgStrings.SendRequest });
                }
                // Cancellation during the send surfaces as OperationCanceledException and is
                // rethrown unchanged by the catch below.
                HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                Log.DebugFormat("Ответ: {0}", response.StatusCode);

                // 404 is tested before HandleResponseStatusCodeError, so an unknown key returns
                // null instead of raising an error. Callers must therefore treat a null result
                // separately from a failed call. No success progress message is sent on this path.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // возврат 404 — ключ не найден
                    return null;
                }
                else
                {
                    // проверить статус код HTTP, выбросить ошибку если он не ОК
                    await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(false);
                    // In this method success is reported right after the status check, before the
                    // body is read. A later content or format error can therefore follow an "OK"
                    // progress message.
                    if (Progress != null)
                    {
                        Progress.Report(new List<string>() { MsgStrings.ResponseOkProgressMsg });
                    }

                    if (response.Content == null)
                    {
                        throw new CloudOperationException(string.Format(MsgStrings.ResponseContentNull, reqStr));
                    }

                    // The body is read and decoded the same way as in the other methods: a buffer
                    // sized by Length, then UTF-8 text.
                    System.IO.Stream respStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    byte[] respContent = new byte[respStream.Length];
                    respStream.Read(respContent, 0, respContent.Length);
                    string respString = Encoding.UTF8.GetString(respContent, 0, respContent.Length);
                    GuardKeyVerifyResult result = null;
                    try
                    {
                        // The verify result is deserialized straight into GuardKeyVerifyResult,
                        // with no API-model conversion step.
                        result = JsonConvert.DeserializeObject<GuardKeyVerifyResult>(respString);
                    }
                    catch (Exception ex)
                    {
                        throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr), ex);
                    }
                    // A null result here means an empty or "null" body, not a missing key. The
                    // missing-key case was already handled by the 404 branch.
                    if (result == null)
                    {
                        throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                    }

                    return result;
                }
            }
            catch (OperationCanceledException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (System.Security.SecurityException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (CloudOperationException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw new CloudOperationException(ex.Message, ex);
            }
            finally
            {
                // освободить ресурсы 
                httpClient?.Dispose();
            }
        }

        /// <summary>
        /// Ассинхронная операция удаления защитного ключа
        /// </summary>
        /// <param name="cancellationToken">Экземпляр CancellationToken которым можно прервать выполнение операции</param>
        /// <param name="id">Id ключа</param>
        public async Task DeleteAsync(CancellationToken cancellationToken, uint id)
        {
            // No Accept header is set because this method never reads a response body.
            HttpClient httpClient = null;
            try
            {
                // создать HttpClient
                httpClient = CreateClient(Uri);
                Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);
                
                // создать запрос для API "guardkeyrepository", метод DELETE
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Delete, string.Format("api/guardkeyrepository/{0}", id));
                // кодировка ответа "utf8"
                request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));

                // строка запроса для диагностики
                string reqStr = string.Format("{0}: {1}", request.Method, request.RequestUri);
                Log.DebugFormat("Запрос {0}", reqStr);

                // совершить обращение к АПИ
                if (Progress != null)
                {
                    Progress.Report(new List<string>() { MsgStrings.SendRequest });
                }
                // As in the other methods, cancellation aborts the send and is rethrown without
                // wrapping.
                HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                Log.DebugFormat("Ответ: {0}", response.StatusCode);

                if(response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // A 404 becomes NotFoundException, with the id written in hex in the message.
                    // For example, id 255 gives "0xFF". It is thrown inside the try and reaches
                    // the NotFoundException catch below.
                    throw new NotFoundException(string.Format(MsgStrings.NotFoundMsg, "0x" + id.ToString("X")));
                }
                else
                {
                    // проверить статус код HTTP, выбросить ошибку если он не ОК
                    await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(false);
                    // Success is reported only when HandleResponseStatusCodeError has accepted the
                    // status.
                    if (Progress != null)
                    {
                        Progress.Report(new List<string>() { MsgStrings.ResponseOkProgressMsg });
                    }
                }

                // Success needs nothing from the body, so the response content is never read.
                return;
            }
            catch (OperationCanceledException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (System.Security.SecurityException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (NotFoundException ex)
            {
                // This catch sits before the general Exception catch so that NotFoundException
                // keeps its type. Callers can then tell a missing key apart from other failures.
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (CloudOperationException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                // Anything not caught above is logged and wrapped in CloudOperationException, so
                // this method raises only the exception types listed in its catch blocks.
                throw new CloudOperationException(ex.Message, ex);
            }
            finally
            {
                // освободить ресурсы 
                httpClient?.Dispose();
            }
        }
        #endregion

        #region Private

        /// <summary>
        /// Экземпляр логгера
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion
    }
}
