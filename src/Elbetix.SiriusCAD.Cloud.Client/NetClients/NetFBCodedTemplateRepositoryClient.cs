using log4net;
using Newtonsoft.Json;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel;
using Elbetix.SiriusCAD.Cloud.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients
{
    /// <summary>
    /// Клиент для работы с WEB-сервисом, которая предоставляет
    /// операции к репозитариям кодированных шаблонов функциональных блоков
    /// </summary>
    public class NetFBCodedTemplateRepositoryClient : NetWEBServiceClient, IFBCodedTemplateRepositoryClient
    {
        #region Поля
        /// <summary>
        /// Логгер
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger("Elbetix.SiriusCAD.Cloud.Client.NetClients.NetFBCodedRepositoryClient");
        /// <summary>
        /// Идентификатор репозитария
        /// </summary>
        private Guid _repositoryId;
        #endregion Поля

        #region Конструкторы
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="progress">Интерфейс обратного вызова для уведомления о ходе выполнения операций</param>
        /// <param name="uri">Базовый URI WEB-сервиса</param>
        /// <param name="repositoryId">Идентификатор репозитария (для подключения указанного конструктора)</param>
        public NetFBCodedTemplateRepositoryClient(IProgress<List<string>> progress, Uri uri, Guid repositoryId)
            : base(progress, uri)
        {
            // Every request path of this client includes this repository id.
            _repositoryId = repositoryId;
        }
        #endregion Конструкторы

        #region Методы
        /// <summary>
        /// Получить информацию о репозитарии кодированных функциональных блоках
        /// </summary>
        /// <param name="cancellationToken">Токен, который может служить для отмены выполнения асинхронной операции</param>
        /// <returns>Задача типа <see cref="Task"/></returns>
        /// <exception cref="CloudOperationException">Ошибка выполнения операции</exception>
        /// <exception cref="SecurityException">Недостаточно прав</exception>
        /// <exception cref="RepositoryException">Ошибка хранилища</exception>
        /// <exception cref="OperationCanceledException">Перехвачен запрос о прекращении</exception>
        /// <exception cref="NotFoundException">Директория \ файл ({0}) не существует</exception>
        /// <remarks>Методы, которые обращаются к серверу службы облачных лицензий, получают задачу (task)
        /// выполнения \ прерывания операции (cancellationToken). 
        /// Эта задача возвращается клиентом лицензий в FrontEnd, 
        /// который предоставляет пользователю возможность остановить выполнение запущенной задачи.
        /// Иначе если в задаче запрошено прерывание операции и время ее выполнения превысило предельное
        /// время определенное для клиента и сервера лицензий, то задача завершается
        /// по тайм-ауту на стороне WEB-сервиса (503) и клиента (TaskCanceledException,
        /// OperationCanceledException) \== взятие на хост лицензии будет остановлено.
        /// </remarks>
        public async Task<RepositoryInfo> GetRepositoryInfoAsync(
            CancellationToken cancellationToken)
        {
            HttpClient httpClient = null;
            try
            {
                // A new HttpClient is created for each call and disposed in the finally block.
                httpClient = CreateClient(Uri);

                Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);

                // Создается запрос и задается его адрес
                var request = new HttpRequestMessage(
                    HttpMethod.Get,
                    String.Format(@"api/fbcodedtemplaterepository/{0}", _repositoryId.ToString()));

                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(
                    @"application/json"));
                request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue(
                    @"utf-8"));

                string reqStr = string.Format(@"{0}: {1}", request.Method, request.RequestUri);
                Log.DebugFormat(@"Запрос {0}", reqStr);

                if (Progress != null)
                {
                    Progress.Report(new List<string>() { MsgStrings.SendRequest });
                }

                // Отправка запроса
                HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken)
                    .ConfigureAwait(false);

                Log.DebugFormat(@"Ответ: {0}", response.StatusCode);

                await HandleResponseStatusCodeError(httpClient, request, response)
                        .ConfigureAwait(false);

                // Проверка контента в ответе сервера
                if (response.Content == null)
                {
                    throw new CloudOperationException(
                       String.Format(MsgStrings.ResponseContentNull, reqStr));
                }

                Stream recvStream = await response.Content.ReadAsStreamAsync()
                    .ConfigureAwait(false);

                // The whole body is read into one buffer before it is decoded as UTF-8.
                byte[] recvBuff = new byte[recvStream.Length];
                recvStream.Read(recvBuff, 0, recvBuff.Length);

                var recvText = System.Text.Encoding.UTF8.GetString(
                    recvBuff, 0, recvBuff.Length);

                AmRepositoryInfo jsonRes = null;
                try
                {
                    jsonRes = JsonConvert.DeserializeObject<AmRepositoryInfo>(recvText);
                }
                catch (Exception ex)
                {
                    throw new CloudOperationException(
                        string.Format(MsgStrings.ResponseContentBadFormat, reqStr), ex);
                }

                // A JSON body of "null" deserializes to null and is rejected the same way as
                // unparsable text.
                if (null == jsonRes)
                {
                    throw new CloudOperationException(
                        string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                }

                if (Progress != null)
                {
                    Progress.Report(new List<string>() { MsgStrings.ResponseOkProgressMsg });
                }

                Guid repId;
                // Повреждены данные о репозитарии
                if (!Guid.TryParse(jsonRes.id, out repId))
                {
                    throw new CloudOperationException(
                        String.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                }

                // Выбор названия текущего языка из возвращенных, если нет, то берется язык по умолчанию

                string currentLang = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

                // Lookup order is the current language, then repositoryDefaultLang. If neither
                // entry exists, the response is rejected.
                var itemName = 
                    jsonRes.nameResources.FirstOrDefault(item => item.lang == currentLang);

                if (null == itemName)
                {
                    itemName = jsonRes.nameResources.FirstOrDefault(
                        item => item.lang == jsonRes.repositoryDefaultLang);
                }

                if (null == itemName)
                {
                    throw new CloudOperationException(
                        String.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                }

                string name = itemName.value;

                // Выбор описания для текущего языка из возвращенных, если нет, то берется язык по умолчанию

                var itemDesc =
                    jsonRes.descResources.FirstOrDefault(item => item.lang == currentLang);

                // The description uses the same fallback order as the name, and is rejected when
                // neither language is present.
                if (null == itemDesc)
                {
                    itemDesc = jsonRes.descResources.FirstOrDefault(
                        item => item.lang == jsonRes.repositoryDefaultLang);
                }

                if (null == itemDesc)
                {
                    throw new CloudOperationException(
                        String.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                }

                string desc = itemDesc.value;

                // The id comes from the response, not from _repositoryId.
                return new RepositoryInfo(
                    repId, jsonRes.behaviorFlags, jsonRes.repositoryLocation, jsonRes.reposInterface, name, desc);
            }
            catch (CloudOperationException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (SecurityException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (OperationCanceledException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw new RepositoryException(ex.Message, ex);
            }
            finally
            {
                if (httpClient != null)
                {
                    httpClient.Dispose();
                }
            }
        }

        /// <summary>
        /// Получить информацию о кодированных функциональных блоках из репозитария
        /// </summary>
        /// <param name="cancellationToken">Токен, который может служить для отмены выполнения асинхронной операции</param>
        /// <returns>Задача типа <see cref="List"/></returns>
        /// <exception cref="CloudOperationException">Ошибка выполнения операции</exception>
        /// <exception cref="SecurityException">Недостаточно прав</exception>
        /// <exception cref="RepositoryException">Ошибка хранилища</exception>
        /// <exception cref="OperationCanceledException">Перехвачен запрос о прекращении</exception>
        /// <exception cref="NotFoundException">Директория \ файл ({0}) не существует</exception>
        /// <remarks>Методы, которые обращаются к серверу службы облачных лицензий, получают задачу (task)
        /// выполнения \ прерывания операции (cancellationToken). 
        /// Эта задача возвращается клиентом лицензий в FrontEnd, 
        /// который предоставляет пользователю возможность остановить выполнение запущенной задачи.
        /// Иначе если в задаче запрошено прерывание операции и время ее выполнения превысило предельное
        /// время определенное для клиента и сервера лицензий, то задача завершается
        /// по тайм-ауту на стороне WEB-сервиса (503) и клиента (TaskCanceledException,
        /// OperationCanceledException) \== взятие на хост лицензии будет остановлено.
        /// </remarks>
        public async Task<List<FBCodedTemplateInfo>> EnumMembersAsync(
            CancellationToken cancellationToken)
        {
            HttpClient httpClient = null;
            try
            {
                // A new HttpClient is created for each call and disposed in the finally block.
                httpClient = CreateClient(Uri);

                Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);

                // Создается запрос и задается его адрес
                var request = new HttpRequestMessage(
                    HttpMethod.Get,
                    String.Format(@"api/fbcodedtemplaterepository/{0}/items", _repositoryId.ToString()));

                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(
                    @"application/json"));
                request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue(
                    @"utf-8"));

                string reqStr = string.Format(@"{0}: {1}", request.Method, request.RequestUri);
                Log.DebugFormat(@"Запрос {0}", reqStr);

                if (Progress != null)
                {
                    Progress.Report(new List<string>() { MsgStrings.SendRequest });
                }

                // Отправка запроса
                HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken)
                    .ConfigureAwait(false);

                Log.DebugFormat(@"Ответ: {0}", response.StatusCode);

                await HandleResponseStatusCodeError(httpClient, request, response)
                        .ConfigureAwait(false);

                // Проверка контента в ответе сервера
                if (response.Content == null)
                {
                    throw new CloudOperationException(
                       String.Format(MsgStrings.ResponseContentNull, reqStr));
                }

                Stream recvStream = await response.Content.ReadAsStreamAsync()
                    .ConfigureAwait(false);

                byte[] recvBuff = new byte[recvStream.Length];
                recvStream.Read(recvBuff, 0, recvBuff.Length);

                var recvText = System.Text.Encoding.UTF8.GetString(
                    recvBuff, 0, recvBuff.Length);

                List<AmFBCodedTemplateInfo> jsonRes = null;
                try
                {
                    jsonRes = JsonConvert.DeserializeObject<List<AmFBCodedTemplateInfo>>(
                        recvText);
                }
                catch (Exception ex)
                {
                    throw new CloudOperationException(
                        String.Format(MsgStrings.ResponseContentBadFormat, reqStr), ex);
                }

                // A JSON body of "null" is rejected. An empty array gives an empty list.
                if (null == jsonRes)
                {
                    throw new CloudOperationException(
                        String.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                }

                if (Progress != null)
                {
                    Progress.Report(new List<string>() { MsgStrings.ResponseOkProgressMsg });
                }

                var templLst = new List<FBCodedTemplateInfo>();

                // Выбор описания для текущего языка из возвращенных, если нет, то берется язык по умолчанию

                string currentLang = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

                // One malformed item fails the whole call, so no partial list is ever returned.
                foreach (var jsonResItem in jsonRes)
                {
                    // Повреждены данные о кодированном шаблоне
                    Guid id;
                    // An item whose id does not parse as a Guid is treated as a corrupted
                    // response.
                    if (!Guid.TryParse(jsonResItem.id, out id))
                    {
                        throw new CloudOperationException(
                            String.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                    }

                    var itemDesc =
                        jsonResItem.descResources.FirstOrDefault(item => item.lang == currentLang);
                    // The fallback uses the item's own defaultLang, not the repository's default
                    // language.
                    if (null == itemDesc)
                    {
                        itemDesc = jsonResItem.descResources.FirstOrDefault(item =>
                            item.lang == jsonResItem.defaultLang);
                    }

                    if (null == itemDesc)
                    {
                        throw new CloudOperationException(
                            String.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                    }

                    string desc = itemDesc.value;

                    // Выбор названия палитры для текущего языка из возвращенных, если нет, то берется язык по умолчанию
                    var itemPalettePath =
                        jsonResItem.palettePathResources.FirstOrDefault(item => item.lang == currentLang);
                    // The palette path follows the same order: current language, then the item's
                    // defaultLang. Without either entry, the whole call fails.
                    if (null == itemPalettePath)
                    {
                        itemPalettePath = jsonResItem.palettePathResources.FirstOrDefault(item =>
                            item.lang == jsonResItem.defaultLang);
                    }

                    if (null == itemPalettePath)
                    {
                        throw new CloudOperationException(
                            String.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                    }

                    string palettePath = itemPalettePath.value;

                    // category, name and typeName are passed through without validation.
                    var templ = new FBCodedTemplateInfo(id,
                        jsonResItem.category, jsonResItem.name, jsonResItem.typeName,
                        desc, palettePath);
                    templLst.Add(templ);
                }

                return templLst;
            }
            catch (CloudOperationException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (SecurityException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (OperationCanceledException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw new RepositoryException(ex.Message, ex);
            }
            finally
            {
                if (httpClient != null)
                {
                    httpClient.Dispose();
                }
            }
        }

        /// <summary>
        /// Получить XML-код кодированного функционального блока из репозитария
        /// </summary>
        /// <param name="cancellationToken">Токен, который может служить для отмены выполнения асинхронной операции</param>
        /// <returns>Задача типа <see cref="XElement"/></returns>
        /// <exception cref="CloudOperationException">Ошибка выполнения операции</exception>
        /// <exception cref="SecurityException">Недостаточно прав</exception>
        /// <exception cref="RepositoryException">Ошибка хранилища</exception>
        /// <exception cref="OperationCanceledException">Перехвачен запрос о прекращении</exception>
        /// <exception cref="NotFoundException">Директория \ файл ({0}) не существует</exception>
        /// <remarks>Методы, которые обращаются к серверу службы облачных лицензий, получают задачу (task)
        /// выполнения \ прерывания операции (cancellationToken). 
        /// Эта задача возвращается клиентом лицензий в FrontEnd, 
        /// который предоставляет пользователю возможность остановить выполнение запущенной задачи.
        /// Иначе если в задаче запрошено прерывание операции и время ее выполнения превысило предельное
        /// время определенное для клиента и сервера лицензий, то задача завершается
        /// по тайм-ауту на стороне WEB-сервиса (503) и клиента (TaskCanceledException,
        /// OperationCanceledException) \== взятие на хост лицензии будет остановлено.
        /// </remarks>
        public async Task<XElement> GetTemplateAsync(
            CancellationToken cancellationToken, Guid id)
        {
            HttpClient httpClient = null;
            try
            {
                // A new HttpClient is created for each call and disposed in the finally block.
                httpClient = CreateClient(Uri);

                Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);

                // Создается запрос и задается его адрес
                var request = new HttpRequestMessage(
                    HttpMethod.Get,
                    String.Format(@"api/fbcodedtemplaterepository/{0}/items/{1}", 
                    _repositoryId.ToString(), id.ToString()));

                // The template is requested as XML, not JSON.
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(
                    @"text/xml"));
                request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue(
                    @"utf-8"));

                string reqStr = string.Format(@"{0}: {1}", request.Method, request.RequestUri);
                Log.DebugFormat(@"Запрос {0}", reqStr);
                
                // Отправка запроса
                if (Progress != null)
                {
                    Progress.Report(new List<string>() { MsgStrings.SendRequest });
                }

                HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken)
                    .ConfigureAwait(false);

                Log.DebugFormat(@"Ответ: {0}", response.StatusCode);

                await HandleResponseStatusCodeError(httpClient, request, response)
                        .ConfigureAwait(false);

                // Проверка контента в ответе сервера
                if (response.Content == null)
                {
                    throw new CloudOperationException(
                       String.Format(MsgStrings.ResponseContentNull, reqStr));
                }

                Stream recvStream = await response.Content.ReadAsStreamAsync()
                    .ConfigureAwait(false);

                byte[] recvBuff = new byte[recvStream.Length];
                recvStream.Read(recvBuff, 0, recvBuff.Length);

                // Смещение BOM UTF-8 0xEF, 0xBB, 0xBF
                bool bom = recvBuff.Length >= 3 && recvBuff[0] == 0xEF && recvBuff[1] == 0xBB && recvBuff[2] == 0xBF;
                // For example, 103 received bytes that start with a BOM are decoded from offset 3
                // as 100 bytes.
                int bomOff = bom ? 3 : 0;

                // Сформировать XElement из текста
                XElement recvResult = XElement.Parse(
                    System.Text.Encoding.UTF8.GetString(
                    recvBuff, bomOff, recvBuff.Length - bomOff));

                if (Progress != null)
                {
                    Progress.Report(new List<string>() { MsgStrings.ResponseOkProgressMsg });
                }

                return recvResult;
            }
            catch (CloudOperationException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (SecurityException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (NotFoundException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (OperationCanceledException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw new RepositoryException(ex.Message, ex);
            }
            finally
            {
                if (httpClient != null)
                {
                    httpClient.Dispose();
                }
            }
        }
        #endregion Методы
    }
}
