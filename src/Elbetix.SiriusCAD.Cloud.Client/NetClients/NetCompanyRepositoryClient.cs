/*
 * Talks to the company repository web service over HTTP. EnumAsync lists companies with a GET,
 * SaveAsync posts one company and returns the server's copy, and DeleteAsync removes one company
 * by id. Each call builds its own HttpClient from the inherited CreateClient and Uri, sends a
 * single request to a path relative to that base address, and disposes the client in its finally
 * block, so calls share no connection state. Status codes a method knows are turned into specific
 * exceptions first, and the inherited HandleResponseStatusCodeError deals with the rest. When
 * Progress is supplied, it gets one message before sending and one after a successful response.
 */
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients
{
	/// <summary>
	/// Реализация клиента репозитория компаний.
	/// </summary>
	public class NetCompanyRepositoryClient : NetWEBServiceClient, ICompanyRepositoryClient
	{
		private static readonly log4net.ILog Log =
			log4net.LogManager.GetLogger("Elbetix.SiriusCAD.Cloud.Client.NetClients.NetCompanyRepositoryClient");

		/// <summary>
		/// Конструктор клиента.
		/// </summary>
		/// <param name="progress">Прогресс выполнения.</param>
		/// <param name="uri">Базовый адрес сервиса.</param>
		public NetCompanyRepositoryClient(IProgress <List <string> > progress, Uri uri) : base(progress, uri)
		{
		}
		
		/// <inheritdoc />
		/// <exception cref="T:System.OperationCanceledException">Операция отменена.</exception>
		/// <exception cref="T:System.Security.SecurityException">Обнаружен неверный сертификат сервиса.</exception>
		/// <exception cref="T:Elbetix.SiriusCAD.Cloud.Common.CloudOperationException">Сервер сообщил об ошибке на своей
		/// стороне. Или, получено нечитаемое сообщение ответа сервера.</exception>
		public async Task <List <Company> > EnumAsync(CancellationToken cancellationToken)
		{
			// Declared outside the try so the finally block can dispose it; it stays null if
			// CreateClient throws, and the null check there covers that case.
			HttpClient httpClient = null;
			try
			{
				httpClient = CreateClient(Uri);
				Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);

				var request = new HttpRequestMessage(HttpMethod.Get, string.Format("api/companyrepository"));
				request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
				request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
				
				// The method and URI text is built once and reused in the debug log and in every
				// error message about the response content.
				var reqStr = string.Format("{0}: {1}", request.Method, request.RequestUri);
				Log.DebugFormat("Запрос {0}", reqStr);

				if(Progress != null)
					Progress.Report(new List <string> { MsgStrings.SendRequest });

				var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
				
				Log.DebugFormat("Ответ: {0}", response.StatusCode);
				// Called before the body is read, so the status is judged first; the body is
				// parsed only if this call returns normally.
				await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(false);

				if(response.Content == null)
					throw new CloudOperationException(string.Format(MsgStrings.ResponseContentNull, reqStr));

				string utf8Str;
				// The whole body is read into a byte array sized by the stream's Length and
				// decoded as UTF-8, matching the utf-8 charset requested above.
				var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
				var buffer = new byte[stream.Length];
				stream.Read(buffer, 0, buffer.Length);
				utf8Str = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
				AmCompany[] models = null;
				try
				{
					// Any exception from the parser, such as one from malformed JSON, is wrapped
					// as a bad-format CloudOperationException that keeps the parser error as its
					// inner exception.
					models = JsonConvert.DeserializeObject<AmCompany[]>(utf8Str);
				}
				catch(Exception ex)
				{
					throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr), ex);
				}
				// A body that parses to null, for example the JSON literal null, is also treated
				// as bad format; an empty array [] passes and yields an empty list.
				if(models == null)
					throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr));

				if(Progress != null)
					Progress.Report(new List <string> { MsgStrings.ResponseOkProgressMsg });

				var list = new List <Company>();
				// Each wire model is converted to a Company, keeping the order the server sent.
				foreach(var item in models)
				{
					list.Add(item.GetModel());
				}

				return list;
			}
			catch(OperationCanceledException ex)
			{
				// The listed exception types are logged and rethrown unchanged, so callers see the
				// types documented above; any other exception reaches the last handler, which
				// wraps it in a CloudOperationException with the original as the inner exception.
				Log.Error(ex.Message, ex);
				throw;
			}
			catch(SecurityException ex)
			{
				Log.Error(ex.Message, ex);
				throw;
			}
			catch(CloudOperationException ex)
			{
				Log.Error(ex.Message, ex);
				throw;
			}
			catch(Exception ex)
			{
				Log.Error(ex.Message, ex);
				throw new CloudOperationException(ex.Message, ex);
			}
			finally
			{
				// Runs on success, on every rethrow and when an exception is wrapped, so the
				// client created for this call is released on every path out of the try.
				if(httpClient != null)
				{
					httpClient.Dispose();
				}
			}
		}

		/// <inheritdoc />
		/// <exception cref="T:System.ArgumentNullException">Аргумент <paramref name="company" /> является <c>null</c>.
		/// </exception>
		/// <exception cref="T:System.OperationCanceledException">Операция отменена.</exception>
		/// <exception cref="T:System.Security.SecurityException">Обнаружен неверный сертификат сервиса.</exception>
		/// <exception cref="T:Elbetix.SiriusCAD.Cloud.Common.InconsistentException">Полученное сервером состояние данных
		/// является несогласованным.</exception>
		/// <exception cref="T:Elbetix.SiriusCAD.Cloud.Common.ObjectExpiredException">Ошибка обновления данных из-за того,
		/// что копия устарела.</exception>
		/// <exception cref="T:Elbetix.SiriusCAD.Cloud.Common.CloudOperationException">Сервер сообщил об ошибке на своей
		/// стороне. Или, получено нечитаемое сообщение ответа сервера.</exception>
		public async Task <Company> SaveAsync(CancellationToken cancellationToken, Company company)
		{
			// Checked before the try, so this ArgumentNullException is neither logged nor wrapped
			// by the handlers below.
			if(company == null)
				throw new ArgumentNullException("company");

			HttpClient httpClient = null;
			try
			{
				httpClient = CreateClient(Uri);
				Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);

				var request = new HttpRequestMessage(HttpMethod.Post, string.Format("api/companyrepository"));
				request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
				request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
				
				// The domain Company is converted to its wire model and sent as a UTF-8 JSON body.
				var amCompany = AmCompany.CreateFromModel(company);
				request.Content = new StringContent(
					JsonConvert.SerializeObject(amCompany), Encoding.UTF8, "application/json");

				var reqStr = string.Format("{0}: {1}", request.Method, request.RequestUri);
				Log.DebugFormat("Запрос {0}", reqStr);

				if(Progress != null)
					Progress.Report(new List <string> { MsgStrings.SendRequest });
				var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

				Log.DebugFormat("Ответ: {0}", response.StatusCode);
				// These two codes are mapped before the generic handler so callers can tell them
				// apart: 422 means the server found the sent data inconsistent, and 409 means the
				// copy being saved is out of date.
				if(HttpStatusCode.UnprocessableEntity == response.StatusCode)
					throw new InconsistentException(string.Format(MsgStrings.InconsistentArgumentData, "company"));
				if(HttpStatusCode.Conflict == response.StatusCode)
					throw new ObjectExpiredException(MsgStrings.ObjectExpired);

				await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(false);
				
				if(response.Content == null)
					throw new CloudOperationException(string.Format(MsgStrings.ResponseContentNull, reqStr));

				string utf8Str;
				var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
				var buffer = new byte[stream.Length];
				stream.Read(buffer, 0, buffer.Length);
				utf8Str = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
				AmCompany resultModel = null;
				try
				{
					resultModel = JsonConvert.DeserializeObject<AmCompany>(utf8Str);
				}
				catch(Exception ex)
				{
					throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr), ex);
				}
				if(resultModel == null)
					throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr));

				if(Progress != null)
					Progress.Report(new List <string> { MsgStrings.ResponseOkProgressMsg });

				// The server's copy is returned, not the argument, so the caller receives any
				// values the server set.
				return resultModel.GetModel();
			}
			catch(OperationCanceledException ex)
			{
				Log.Error(ex.Message, ex);
				throw;
			}
			catch(SecurityException ex)
			{
				Log.Error(ex.Message, ex);
				throw;
			}
			catch(InconsistentException ex)
			{
				Log.Error(ex.Message, ex);
				throw;
			}
			catch(ObjectExpiredException ex)
			{
				Log.Error(ex.Message, ex);
				throw;
			}
			catch(CloudOperationException ex)
			{
				Log.Error(ex.Message, ex);
				throw;
			}
			catch(Exception ex)
			{
				Log.Error(ex.Message, ex);
				throw new CloudOperationException(ex.Message, ex);
			}
			finally
			{
				if(httpClient != null)
				{
					httpClient.Dispose();
				}
			}
		}
		
		/// <inheritdoc />
		/// <exception cref="T:System.OperationCanceledException">Операция отменена.</exception>
		/// <exception cref="T:System.Security.SecurityException">Обнаружен неверный сертификат сервиса.</exception>
		/// <exception cref="T:Elbetix.SiriusCAD.Cloud.Common.NotFoundException">Запрошенные данные не найдены.
		/// </exception>
		/// <exception cref="T:Elbetix.SiriusCAD.Cloud.Common.InconsistentException">Полученное сервером состояние данных
		/// является несогласованным.</exception>
		/// <exception cref="T:Elbetix.SiriusCAD.Cloud.Common.CloudOperationException">Сервер сообщил об ошибке на своей
		/// стороне. Или, получено нечитаемое сообщение ответа сервера.</exception>
		public async Task DeleteAsync(CancellationToken cancellationToken, Int32 id)
		{
			HttpClient httpClient = null;
			try
			{
				httpClient = CreateClient(Uri);
				Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);

				// The id goes into the path in decimal, so id 42 requests
				// api/companyrepository/42; only Accept-Charset is set, and the response body is
				// never read.
				var request = new HttpRequestMessage(HttpMethod.Delete, string.Format("api/companyrepository/{0}", id));
				request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
				
				var reqStr = string.Format("{0}: {1}", request.Method, request.RequestUri);
				Log.DebugFormat("Запрос {0}", reqStr);

				if(Progress != null)
					Progress.Report(new List <string> { MsgStrings.SendRequest });

				var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

				Log.DebugFormat("Ответ: {0}", response.StatusCode);
				if(HttpStatusCode.UnprocessableEntity == response.StatusCode)
					throw new InconsistentException(string.Format(MsgStrings.InconsistentArgumentData, "company"));
				// The not-found message shows the id in hexadecimal with a 0x prefix: id 255
				// becomes 0xFF, and id -1 becomes 0xFFFFFFFF.
				if(response.StatusCode == System.Net.HttpStatusCode.NotFound)
					throw new NotFoundException(string.Format(MsgStrings.NotFoundMsg, "0x" + id.ToString("X")));

				// If this returns without an exception, the delete counts as done, and success is
				// reported with no result value.
				await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(false);
				if(Progress != null)
					Progress.Report(new List <string> { MsgStrings.ResponseOkProgressMsg });
			}
			catch(OperationCanceledException ex)
			{
				Log.Error(ex.Message, ex);
				throw;
			}
			catch(SecurityException ex)
			{
				Log.Error(ex.Message, ex);
				throw;
			}
			catch(NotFoundException ex)
			{
				Log.Error(ex.Message, ex);
				throw;
			}
			catch(InconsistentException ex)
			{
				Log.Error(ex.Message, ex);
				throw;
			}
			catch(CloudOperationException ex)
			{
				Log.Error(ex.Message, ex);
				throw;
			}
			catch(Exception ex)
			{
				Log.Error(ex.Message, ex);
				throw new CloudOperationException(ex.Message, ex);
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
