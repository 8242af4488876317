/*
 * Uploads one local file to the api/daidcollection endpoint as multipart form data and returns the
 * items the server sends back as JSON. The method checks that the file exists and checks for
 * cancellation before any HttpClient is created. During the upload, a timer polls the inherited
 * TransferProgressPercentage and forwards changes to Progress, and it is stopped once SendAsync
 * finishes or throws. Known exception types are logged and rethrown, and any other exception is
 * wrapped in a RepositoryException.
 */
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients
{
	public class NetDAIDCollectionItemClient : NetWEBServiceClient, IDAIDCollectionItemClient
	{
		private static readonly log4net.ILog Log =
			log4net.LogManager.GetLogger("Elbetix.SiriusCAD.Cloud.Client.NetClients.NetDAIDCollectionItemClient");

		/// <summary>
		/// Конструктор клиента.
		/// </summary>
		/// <param name="progress">Прогресс выполнения.</param>
		/// <param name="uri">Базовый адрес сервиса.</param>
		public NetDAIDCollectionItemClient(IProgress <List <string> > progress, Uri uri) : base(progress, uri)
		{
		}

		/// <inheritdoc />
		public async Task <List <AmDAIDCollectionItem>> postDAIDCollection(CancellationToken cancellationToken, string cidPath)
		{
			HttpClient httpClient = null;
			try
			{
				// A missing file fails fast with an ArgumentException, which the first catch logs
				// and rethrows unchanged.
				if(!File.Exists(cidPath))
					throw new ArgumentException(string.Format(MsgStrings.InconsistentArgumentData, cidPath));

				Log.Debug("Отправка данных на сервер...");
				if(Progress != null)
					Progress.Report(new List <string> { MsgStrings.SendRequest });
				
				cancellationToken.ThrowIfCancellationRequested();

				httpClient = CreateClient(Uri);
				Log.DebugFormat(string.Format("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress));

				var request = new HttpRequestMessage(HttpMethod.Post, string.Format("api/daidcollection"));
				request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
				request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));

				Log.DebugFormat(string.Format("Запрос {0}: {1}", request.Method, request.RequestUri));

				HttpResponseMessage response;
				// Disposing the multipart content at the end of this using block also disposes the
				// file part added to it, and so closes the file stream opened below after the send
				// has finished.
				using(var mpfdContent = new MultipartFormDataContent())
				{
					var cidFileContent = new StreamContent(File.OpenRead(cidPath));
					cidFileContent.Headers.Add("Content-Type", "application/octet-stream");
					mpfdContent.Add(cidFileContent, "cid", Path.GetFileName(cidPath));
					request.Content = mpfdContent;

					// Starting at -1 makes the first poll always report, even at 0 percent; after
					// that only changes are reported, so polls reading 10, 10 and 35 send two
					// messages.
					var lastPercentage = -1;
					Timer progressTimer = null;
					if(Progress != null)
					{
						// The callback first fires 2000 ms after creation and then every 2000 ms
						// on a thread-pool thread; no timer is created when there is no Progress
						// to report to.
						progressTimer = new Timer(new TimerCallback(delegate(Object state)
						{
							var p = this.TransferProgressPercentage;
							if(p != lastPercentage)
							{
								lastPercentage = p;
								Progress.Report(new List <string> { String.Format(MsgStrings.SendedPercent, p) });
							}
						}), null, 2000, 2000);
					}
					try
					{
						response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
					} finally
					{
						// Stopping and disposing the timer here ends the percentage reports
						// whether the send succeeds, fails or is cancelled.
						if(progressTimer != null)
						{
							progressTimer.Change(Timeout.Infinite, Timeout.Infinite);
							progressTimer.Dispose();
						}
					}
				}
				Log.DebugFormat("Ответ: {0}", response.StatusCode);
				await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(false);
				if(Progress != null)
					Progress.Report(new List <string> { MsgStrings.ResponseOkProgressMsg });

				// The body is read only after the status check; a JSON null body gives a null
				// result, because nothing here checks for null.
				return JsonConvert.DeserializeObject <List <AmDAIDCollectionItem>> (response.Content.ReadAsStringAsync().Result);
			}
			catch(ArgumentException ex)
			{
				Log.Error(ex.Message, ex);
				throw;
			}
			catch(CloudOperationException ex)
			{
				Log.Error(ex.Message, ex);
				throw;
			}
			catch(SecurityException ex)
			{
				Log.Error(ex.Message, ex);
				throw;
			}
			catch(OperationCanceledException ex)
			{
				Log.Error(ex.Message, ex);
				throw;
			}
			catch(Exception ex)
			{
				Log.Error(ex.Message, ex);
				// Unlike the company client, this client wraps unknown errors as
				// RepositoryException rather than CloudOperationException.
				throw new RepositoryException(ex.Message, ex);
			}
			finally
			{
				if(httpClient != null)
				{
					httpClient.Dispose();
				}
			}
		}
	}
}
