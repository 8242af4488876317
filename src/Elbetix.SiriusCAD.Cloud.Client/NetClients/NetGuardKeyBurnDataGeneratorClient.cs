using log4net;
using Newtonsoft.Json;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients
{
    /// <summary>
    /// Клиент для работы с WEB-сервисом, который предоставляет операции прошивки ключей защиты
    /// </summary>
    public class NetGuardKeyBurnDataGeneratorClient : NetWEBServiceClient, IGuardKeyBurnDataGeneratorClient
    {
        #region Поля
        /// <summary>
        /// Логгер
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion Поля
        #region Конструкторы
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="progress">Интерфейс обратного вызова для уведомления о ходе выполнения операций</param>
        /// <param name="uri">Базовый URI WEB-сервиса</param>
        public NetGuardKeyBurnDataGeneratorClient(IProgress<List<string>> progress, Uri uri)
            : base(progress, uri)
        {
        }
        #endregion Конструкторы

        #region Методы
        /// <summary>
        /// Запрашивает у сервера генерацию данных для прошивки маркера защиты с заданным идентификатором
        /// </summary>
        /// <param name="cancellationToken">Токен, который может служить для отмены выполнения асинхронной операции</param>
        /// <param name="id">Идентификатор маркера</param>
        /// <returns>Задача типа <see cref="GuardKeyBurnData"/></returns>
        /// <exception cref="CloudOperationException">Ошибка выполнения операции</exception>
        /// <exception cref="CryptoException">Ошибка выполнения крипто-операции</exception>
        /// <exception cref="SecurityException">Недостаточно прав</exception>
        /// <exception cref="RepositoryException">Ошибка хранилища</exception>
        /// <exception cref="OperationCanceledException">Перехвачен запрос о прекращении</exception>
        /// <remarks>Методы, которые обращаются к серверу службы облачных лицензий, получают задачу (task)
        /// выполнения \ прерывания операции (cancellationToken). 
        /// Эта задача возвращается клиентом лицензий в FrontEnd, 
        /// который предоставляет пользователю возможность остановить выполнение запущенной задачи.
        /// Иначе если в задаче запрошено прерывание операции и время ее выполнения превысило предельное
        /// время определенное для клиента и сервера лицензий, то задача завершается
        /// по тайм-ауту на стороне WEB-сервиса (503) и клиента (TaskCanceledException,
        /// OperationCanceledException) \== взятие на хост лицензии будет остановлено.
        /// </remarks>
        public async Task<GuardKeyBurnData> GetBurnData(
            CancellationToken cancellationToken, uint id)
        {
            // Declared outside the try so the finally block can dispose it. It stays null if
            // CreateClient throws, which is why disposal checks for null.
            HttpClient httpClient = null;
            try
            {
                httpClient = CreateClient(Uri);

                Log.DebugFormat(@"Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);
                
                // Создает запрос и задает его адрес
                var request = new HttpRequestMessage(
                    HttpMethod.Post, $@"api/guardkeyburndatagenerator/?keyId={id}");

                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(
                    @"application/json"));
                request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue(
                    @"utf-8"));

                // Built once and reused in the log and in every error message below.
                string reqStr = string.Format(@"{0}: {1}", request.Method, request.RequestUri);
                Log.DebugFormat(@"Запрос {0}", reqStr);

                // Отправка запроса
                if (Progress != null)
                {
                    // Progress is optional. When it is null, no progress messages are sent.
                    Progress.Report(new List<string>() { MsgStrings.SendRequest });
                }

                HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken)
                    .ConfigureAwait(false);

                Log.DebugFormat(@"Ответ: {0}", response.StatusCode);

                // Runs before the body is read, so status handling happens before any parsing.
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

                // Decoded as UTF-8 to match the charset asked for in the request headers.
                var recvText = System.Text.Encoding.UTF8.GetString(
                    recvBuff, 0, recvBuff.Length);

                GuardKeyBurnData jsonRes = null;
                try
                {
                    jsonRes = JsonConvert.DeserializeObject<GuardKeyBurnData>(recvText);
                }
                catch (Exception ex)
                {
                    // Keeps the parser error as the inner exception and adds the request string so
                    // the failing call can be identified.
                    throw new CloudOperationException(
                        string.Format(MsgStrings.ResponseContentBadFormat, reqStr), ex);
                }

                // An empty body or a literal null deserializes to null without throwing, so this
                // check is what reports that case as a bad format.
                if (null == jsonRes)
                {
                    throw new CloudOperationException(
                        string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                }

                if (Progress != null)
                {
                    Progress.Report(new List<string>() { MsgStrings.ResponseOkProgressMsg });
                }

                return jsonRes;
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation is logged and rethrown unchanged rather than wrapped. This catch
                // must stay before the general one, or cancellation would turn into
                // CloudOperationException.
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (SecurityException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (CloudOperationException ex)
            {
                // Already in the caller-facing form, so it is rethrown as is. Without this catch
                // the general handler would wrap it a second time.
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                // Any other failure, such as a network or I/O error, is logged and wrapped in
                // CloudOperationException with the same message, so callers only see the exception
                // types listed for this method.
                throw new CloudOperationException(ex.Message, ex);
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
