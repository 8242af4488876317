/*
 * Reads one template repository from the web service over HTTP: its description, the list of
 * templates it holds, and one template's XML body. Each public method builds its own HttpClient
 * through the base-class CreateClient and sends one GET under api/lntemplaterepository/{repository
 * id}. It then hands the response status to HandleResponseStatusCodeError, decodes the body as
 * UTF-8 and maps it to a model. The repository id given to the constructor is the only state the
 * calls share, so they can be made in any order. Failures are logged and either rethrown unchanged
 * or wrapped in RepositoryException.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients
{
    using APIModel;
    using Common;

    /// <summary>
    /// Клиент к WEB-сервису репозитория шаблонов ЛН
    /// </summary>
    public class NetLNTemplateRepositoryClient : NetWEBServiceClient,
    ILNTemplateRepositoryClient
    {
        /// <summary>
        /// Logger named after the declaring type, found by reflection and shared by all instances.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Fixed at construction and placed in the path of every request URL, so one instance
        /// always addresses one repository.
        /// </summary>
        private Guid _repositoryId;
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="progress">Прогресс выполнения</param>
        /// <param name="uri">Адрес WEB-сервера</param>
        /// <param name="repositoryId">Идентификатор репозитория</param>
        public NetLNTemplateRepositoryClient(
            IProgress<List<string>> progress,
            Uri uri,
            Guid repositoryId)
            : base(progress, uri)
        {
            _repositoryId = repositoryId;
        }

        /// <summary>
        /// Получить информацию о репозитории
        /// </summary>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <returns>Информация о репозитории</returns>
        /// <exception cref="NotFoundException">Репозиторий не найден</exception>
        public async Task<RepositoryInfo> GetRepositoryInfoAsync(CancellationToken cancellationToken)
        {
            // Declared outside try so that finally can dispose it. It stays null if CreateClient
            // throws, and the null-conditional Dispose covers that case.
            HttpClient httpClient = null;
            try
            {
                httpClient = CreateClient(Uri);
                Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);

                // Relative path resolved against the client's BaseAddress; a repository id g gives
                // api/lntemplaterepository/g.
                var request = new HttpRequestMessage(HttpMethod.Get, $"api/lntemplaterepository/{_repositoryId.ToString()}");
                // JSON is requested because the body is deserialized into AmRepositoryInfo below.
                request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.AcceptCharset.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue("utf-8"));
                // Text of the form "GET: api/lntemplaterepository/g", reused in every error
                // message of this method so the log shows which request failed.
                string reqStr = $"{request.Method}: {request.RequestUri}";
                Log.DebugFormat("Запрос {0}", reqStr);

                // Progress is optional. The first report marks the request as sent, and the
                // second, made only after parsing succeeds, marks a usable response.
                if (Progress != null)
                {
                    var progressMessage = new List<string>();
                    progressMessage.Add(MsgStrings.SendRequest);
                    Progress.Report(progressMessage);
                }

                // ConfigureAwait(false) lets the rest of the method run on any thread. The token
                // cancels the send, which then surfaces as OperationCanceledException and is
                // logged and rethrown below.
                HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                Log.DebugFormat("Ответ: {0}", response.StatusCode);
                // The status is passed to the base-class check before any byte of the body is
                // read.
                await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(continueOnCapturedContext: false);

                // A response with no content object is reported as CloudOperationException
                // carrying the request text.
                if (response.Content == null)
                {
                    throw new CloudOperationException(
                        string.Format(MsgStrings.ResponseContentNull, reqStr));
                }

                var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(continueOnCapturedContext: false);
                // The whole body is read into a buffer sized from the stream length, then decoded
                // as UTF-8.
                byte[] buf = new byte[stream.Length];
                stream.Read(buf, 0, buf.Length);
                string result = System.Text.Encoding.UTF8.GetString(buf, 0, buf.Length);

                AmRepositoryInfo jsonRes = null;
                try
                {
                    // Any deserialization error is wrapped as a bad-format
                    // CloudOperationException, with the parser's exception kept as the inner one.
                    jsonRes = JsonConvert.DeserializeObject<AmRepositoryInfo>(result);
                }
                catch (Exception ex)
                {
                    throw new CloudOperationException(
                        string.Format(MsgStrings.ResponseContentBadFormat, reqStr), ex);
                }
                // A JSON body of literal null deserializes to null without error, so it is checked
                // separately.
                if (jsonRes == null)
                {
                    throw new CloudOperationException(
                        string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                }

                if (Progress != null)
                {
                    var progressMessage = new List<string>();
                    progressMessage.Add(MsgStrings.ResponseOkProgressMsg);
                    Progress.Report(progressMessage);
                }

                // Идентификатор
                Guid itemId;
                // The id arrives as a string. A missing or malformed value makes TryParse return
                // false, including for null, and this counts as bad format instead of yielding an
                // empty Guid.
                if (!Guid.TryParse(jsonRes.id, out itemId))
                {
                    throw new CloudOperationException(
                        string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                }

                // Наименование
                var currentLang = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                // Takes the name for the current culture's two-letter language code, falling back
                // to the repository default language. For example, with current "ru", resources
                // only for "en" and default "en", the "en" value is used; if neither matches, the
                // response is bad format. A null resource list makes FirstOrDefault throw
                // ArgumentNullException, which reaches the generic catch and becomes
                // RepositoryException.
                AmLocalStringItem ls = jsonRes.nameResources.FirstOrDefault(item => item.lang == currentLang);
                if (ls == null)
                {
                    ls = jsonRes.nameResources.FirstOrDefault(item => item.lang == jsonRes.repositoryDefaultLang);
                }

                if (ls == null)
                {
                    throw new CloudOperationException(
                        string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                }

                string repositoryNameResource = ls.value;

                // Описание
                ls = jsonRes.descResources.FirstOrDefault(item => item.lang == currentLang);
                // The description uses the same current-then-default lookup as the name and fails
                // the same way.
                if (ls == null)
                {
                    ls = jsonRes.descResources.FirstOrDefault(item => item.lang == jsonRes.repositoryDefaultLang);
                }

                if (ls == null)
                {
                    throw new CloudOperationException(
                        string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                }

                string repositoryDescResource = ls.value;

                // behaviorFlags, repositoryLocation and reposInterface are passed through as
                // received, without checks.
                return new RepositoryInfo(
                    itemId, jsonRes.behaviorFlags, jsonRes.repositoryLocation,
                    jsonRes.reposInterface,
                    repositoryNameResource,
                    repositoryDescResource);
            }
            catch (CloudOperationException ex)
            {
                // CloudOperationException, SecurityException and OperationCanceledException keep
                // their type so callers can tell them apart; here they are only logged.
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (SecurityException se)
            {
                Log.Error(se.Message, se);
                throw;
            }
            catch (OperationCanceledException oce)
            {
                Log.Error(oce.Message, oce);
                throw;
            }
            catch (Exception ex)
            {
                // Anything else, such as transport, stream or null-reference errors, is logged and
                // wrapped in RepositoryException with the same message.
                Log.Error(ex.Message, ex);
                throw new RepositoryException(ex.Message, ex);
            }
            finally
            {
                // Each call disposes the client it created, whether it returned or threw.
                httpClient?.Dispose();
            }
        }


        /// <summary>
        /// Метод перечисления членов.
        /// Перечисляет доступные в репозитории шаблоны ЛН
        /// </summary>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <returns>Список информации о шаблонах ЛН</returns>
        public async Task<List<LNTemplateInfo>> EnumMembersAsync(CancellationToken cancellationToken)
        {
            HttpClient httpClient = null;
            try
            {
                httpClient = CreateClient(Uri);
                Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);

                // Same repository path plus /items; the body is expected to be a JSON array of
                // template entries.
                var request = new HttpRequestMessage(HttpMethod.Get, $"api/lntemplaterepository/{_repositoryId.ToString()}/items");
                request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.AcceptCharset.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue("utf-8"));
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
                await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(continueOnCapturedContext: false);

                if (response.Content == null)
                {
                    throw new CloudOperationException(
                        string.Format(MsgStrings.ResponseContentNull, reqStr));
                }
                var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(continueOnCapturedContext: false);
                byte[] buf = new byte[stream.Length];
                stream.Read(buf, 0, buf.Length);
                string result = System.Text.Encoding.UTF8.GetString(buf, 0, buf.Length);

                List<AmLNTemplateInfo> jsonRes = null;
                try
                {
                    // An empty array gives an empty list and so an empty result. Malformed JSON
                    // becomes a bad-format error.
                    jsonRes = JsonConvert.DeserializeObject<List<AmLNTemplateInfo>>(result);
                }
                catch (Exception ex)
                {
                    throw new CloudOperationException(
                        string.Format(MsgStrings.ResponseContentBadFormat, reqStr), ex);
                }

                // Catches a literal null body, which deserializes without throwing.
                if (jsonRes == null)
                {
                    throw new CloudOperationException(
                        string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                }

                if (Progress != null)
                {
                    var progressMessage = new List<string>();
                    progressMessage.Add(MsgStrings.ResponseOkProgressMsg);
                    Progress.Report(progressMessage);
                }

                var resultList = new List<LNTemplateInfo>();
                // The culture code is read once and used for every item.
                var currentLang = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                // Items are converted in server order. The first invalid item aborts the whole
                // call, so no partial list is ever returned.
                foreach (var jsonResItem in jsonRes)
                {
                    // Идентификатор
                    Guid itemId;
                    // Both the template id and its repository id must parse as Guid. The
                    // repository id is taken from the item itself, not from this client's field.
                    if (!Guid.TryParse(jsonResItem.id, out itemId))
                    {
                        throw new CloudOperationException(
                            string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                    }

                    Guid repositoryId;
                    if (!Guid.TryParse(jsonResItem.repositoryId, out repositoryId))
                    {
                        throw new CloudOperationException(
                            string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                    }

                    // Description per item: current language first, then the item's own
                    // defaultLang rather than a repository-wide default, else bad format.
                    AmLocalStringItem ls = jsonResItem.descResources.FirstOrDefault(item => item.lang == currentLang);
                    if (ls == null)
                    {
                        ls = jsonResItem.descResources.FirstOrDefault(item => item.lang == jsonResItem.defaultLang);
                    }

                    if (ls == null)
                    {
                        throw new CloudOperationException(
                            string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                    }

                    string descResource = ls.value;

                    // Полный путь к папке
                    ls = jsonResItem.palettePathResources.FirstOrDefault(item => item.lang == currentLang);
                    // The palette folder path follows the same two-step language choice and fails
                    // the same way.
                    if (ls == null)
                    {
                        ls = jsonResItem.palettePathResources.FirstOrDefault(item => item.lang == jsonResItem.defaultLang);
                    }

                    if (ls == null)
                    {
                        throw new CloudOperationException(
                            string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                    }

                    string palettePathResource = ls.value;

                    // lnClass is copied through unchecked.
                    var templateInfo = new LNTemplateInfo(
                        itemId,
                        repositoryId,
                        jsonResItem.lnClass,
                        descResource,
                        palettePathResource);

                    resultList.Add(templateInfo);
                }

                return resultList;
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
            catch (OperationCanceledException oce)
            {
                Log.Error(oce.Message, oce);
                throw;
            }
            catch (Exception ex)
            {
                // Wrapped in RepositoryException, as in GetRepositoryInfoAsync.
                Log.Error(ex.Message, ex);
                throw new RepositoryException(ex.Message, ex);
            }
            finally
            {
                httpClient?.Dispose();
            }
        }

        /// <summary>
        /// Метод возвращает информацию о ПЛН
        /// </summary>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <param name="id">Идентификатор ПЛН</param>
        /// <returns>Информация о ПЛН</returns>
        /// <exception cref="NotFoundException">Шаблон ПЛН не найден</exception>
        public async Task<XElement> GetLNTemplateAsync(
            CancellationToken cancellationToken,
            Guid id)
        {
            HttpClient httpClient = null;
            try
            {
                httpClient = CreateClient(Uri);
                Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);

                // Addresses the template with the given id inside this repository; both ids go
                // into the path.
                var request = new HttpRequestMessage(HttpMethod.Get, $"api/lntemplaterepository/{_repositoryId.ToString()}/items/{id.ToString()}");
                // Asks for XML, unlike the two JSON calls above, because the body is returned as
                // an XElement.
                request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/xml"));
                request.Headers.AcceptCharset.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue("utf-8"));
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
                await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(continueOnCapturedContext: false);

                if (response.Content == null)
                {
                    throw new CloudOperationException(
                        string.Format(MsgStrings.ResponseContentNull, reqStr));
                }

                var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(continueOnCapturedContext: false);
                byte[] buf = new byte[stream.Length];
                stream.Read(buf, 0, buf.Length);

                // Detects the UTF-8 byte order mark EF BB BF. GetString would keep it as a leading
                // U+FEFF character, so those three bytes are skipped. For example, a 10-byte body
                // starting with the mark is decoded from bytes 3 to 9 only, and a body shorter
                // than 3 bytes is never treated as marked.
                bool isUTF8BOM = buf.Length >= 3 && buf[0] == 0xEF && buf[1] == 0xBB && buf[2] == 0xBF;
                int start = isUTF8BOM ? 3 : 0;
                string result = System.Text.Encoding.UTF8.GetString(buf, start, buf.Length - start);

                // Malformed XML throws XmlException here, which the generic catch turns into
                // RepositoryException. The returned element is the document root.
                XElement res = XElement.Parse(result);

                // Success is reported only after the XML has parsed.
                if (Progress != null)
                {
                    var progressMessage = new List<string>();
                    progressMessage.Add(MsgStrings.ResponseOkProgressMsg);
                    Progress.Report(progressMessage);
                }

                return res;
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
            catch (NotFoundException nf)
            {
                // NotFoundException has its own catch in this method, so it reaches the caller
                // unchanged instead of being wrapped by the generic catch.
                Log.Error(nf.Message, nf);
                throw;
            }
            catch (OperationCanceledException oce)
            {
                Log.Error(oce.Message, oce);
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw new RepositoryException(ex.Message, ex);
            }
            finally
            {
                httpClient?.Dispose();
            }
        }
    }
}
