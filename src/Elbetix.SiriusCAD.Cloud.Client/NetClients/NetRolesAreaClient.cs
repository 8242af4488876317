/*
 * Fetches the list of zones of responsibility from api/rolesarea as a JSON array and converts each
 * entry into a RolesArea model through its GetModel. Each call sends one GET on a newly created
 * HttpClient that is disposed in finally. The instance holds no state of its own beyond the base
 * class. Bad or null bodies raise CloudOperationException, and any other unexpected exception is
 * also wrapped in CloudOperationException.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients
{
    using APIModel;
    using Common;
    using Common.WebServiceModel;

    /// <summary>
    /// Реализует клиент к WEB-серверу, реализующему сервис зоны ответственности
    /// </summary>
    public class NetRolesAreaClient : NetWEBServiceClient,
        IRolesAreaClient
    {
        /// <summary>
        /// Logger named by a fixed string equal to this class's full name, rather than by
        /// reflection.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger("Elbetix.SiriusCAD.Cloud.Client.NetClients.NetRolesAreaClient");

        public NetRolesAreaClient(IProgress<List<string>> progress, Uri uri)
                : base(progress, uri)
        {
        }

        /// <summary>
        /// Получить список зон ответственности
        /// </summary>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <returns>Список зон ответственности</returns>
        public async Task<List<RolesArea>> EnumAsync(CancellationToken cancellationToken)
        {
            HttpClient httpClient = null;
            try
            {
                httpClient = CreateClient(Uri);
                Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);

                // Fixed path with no id in it, unlike the repository client.
                var request = new HttpRequestMessage(HttpMethod.Get, $"api/rolesarea");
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
                // The whole body is decoded as UTF-8 before JSON parsing.
                string respString = System.Text.Encoding.UTF8.GetString(buf, 0, buf.Length);

                AmRolesArea[] jsonRes = null;

                try
                {
                    // A JSON array is expected. An object or malformed text becomes a bad-format
                    // CloudOperationException, and a literal null is caught just below.
                    jsonRes = JsonConvert.DeserializeObject<AmRolesArea[]>(respString);
                }
                catch (Exception ex)
                {
                    throw new CloudOperationException(
                        string.Format(MsgStrings.ResponseContentBadFormat, reqStr), ex);
                }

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

                var resultList = new List<RolesArea>();
                // Entries keep server order; an empty array gives an empty list.
                foreach (var jsonResItem in jsonRes)
                {
                    resultList.Add(jsonResItem.GetModel());
                }
                return resultList;
            }
            catch (OperationCanceledException oce)
            {
                // OperationCanceledException, SecurityException and CloudOperationException are
                // logged and rethrown unchanged.
                Log.Error(oce.Message, oce);
                throw;
            }
            catch (SecurityException se)
            {
                Log.Error(se.Message, se);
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
                // Other errors, including any thrown by GetModel, are wrapped in
                // CloudOperationException.
                throw new CloudOperationException(ex.Message, ex);
            }
            finally
            {
                httpClient?.Dispose();
            }
        }
    }
}
