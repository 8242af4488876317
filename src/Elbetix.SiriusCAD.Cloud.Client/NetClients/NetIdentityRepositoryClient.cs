/*
 * Calls the identity repository web service to list, save and delete identities and to check
 * whether a login exists. Each method builds its own HttpClient through the base class and sends
 * one request. It maps specific HTTP status codes to domain exceptions before the shared status
 * check and converts between the AmIdentity wire type and the Identity model. Progress gets one
 * message before sending and one after a successful answer. The methods share no state beyond the
 * base class Uri and Progress, and each disposes its client in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using log4net;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients
{
  public class NetIdentityRepositoryClient : NetWEBServiceClient, IIdentityRepositoryClient
  {
    private static readonly ILog Log = LogManager.GetLogger("Elbetix.SiriusCAD.Cloud.Client.NetClients.NetIdentityRepositoryClient");

    public NetIdentityRepositoryClient(IProgress<List<string>> progress, Uri uri)
      : base(progress, uri)
    {
    }

    #region IIdentityRepositoryClient Members

    /// <summary>
    /// Returns the identity list from a GET on the repository path; an empty JSON array gives an
    /// empty list, while a literal null body is treated as a format error.
    /// </summary>
    public async Task<List<Identity>> EnumAsync(CancellationToken cancellationToken)
    {
      HttpClient httpClient = null;
      try
      {
        httpClient = CreateClient(Uri);
        Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);
        // The relative path is resolved against the client's BaseAddress, which the debug line
        // above logs.
        var request = new HttpRequestMessage(HttpMethod.Get, "api/identityrepository");
        // в случае возникновения ошибки сервер должен вернуть json объект
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
        string reqStr = String.Format("{0}: {1}", request.Method, request.RequestUri);
        Log.DebugFormat("Запрос {0}", reqStr);
        if (Progress != null) Progress.Report(new List<string>() { MsgStrings.SendRequest });
        HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        Log.DebugFormat("Ответ: {0}", response.StatusCode);
        // Status handling here is left entirely to the base class call, made before the body is
        // read; this method maps no status codes of its own.
        await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(false);
        if (response.Content == null)
        {
          throw new CloudOperationException(String.Format(MsgStrings.ResponseContentNull, reqStr));
        }
        // The whole body is read into a buffer sized from the stream length and decoded as UTF-8,
        // matching the charset asked for in the request.
        Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        byte[] bodyBytes = new byte[stream.Length];
        stream.Read(bodyBytes, 0, bodyBytes.Length);
        string body = Encoding.UTF8.GetString(bodyBytes, 0, bodyBytes.Length);
        AmIdentity[] amIdentities = null;
        // A deserialisation failure is wrapped in a CloudOperationException carrying the request
        // text, so the caller can see which call returned malformed data.
        try
        {
          amIdentities = JsonConvert.DeserializeObject<AmIdentity[]>(body);
        }
        catch (Exception ex)
        {
          throw new CloudOperationException(String.Format(MsgStrings.ResponseContentBadFormat, reqStr), ex);
        }
        if (amIdentities == null)
        {
          throw new CloudOperationException(String.Format(MsgStrings.ResponseContentBadFormat, reqStr));
        }
        if (Progress != null) Progress.Report(new List<string>() { MsgStrings.ResponseOkProgressMsg });
        List<Identity> result = new List<Identity>();
        // Each wire object is converted one to one, so the result keeps the server's order and
        // count.
        foreach (AmIdentity amIdentity in amIdentities)
        {
          result.Add(amIdentity.GetModel());
        }
        return result;
      }
      catch (OperationCanceledException ex)
      {
        Log.Error(ex.Message, ex);
        throw;
      }
      catch (SecurityException ex)
      {
        // Cancellation and security exceptions are only logged and pass through unchanged, so
        // callers can react to them directly.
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
        if (httpClient != null)
          httpClient.Dispose();
      }
    }

    /// <summary>
    /// Posts the identity as JSON and returns the copy deserialised from the response rather than
    /// the argument, so any values the server filled in are what the caller receives.
    /// </summary>
    public async Task<Identity> SaveAsync(CancellationToken cancellationToken, Identity identity)
    {
      // A null identity is rejected before the try, so it surfaces as ArgumentNullException rather
      // than being wrapped.
      if (identity == null) throw new ArgumentNullException("identity");
      HttpClient httpClient = null;
      try
      {
        httpClient = CreateClient(Uri);
        Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);
        var request = new HttpRequestMessage(HttpMethod.Post, "api/identityrepository");
        // в случае возникновения ошибки сервер должен вернуть json объект
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
        var amIdentity = AmIdentity.CreateFromModel(identity);
        // The model is first converted to its wire form, and the JSON body is sent as UTF-8 with
        // an application/json content type.
        request.Content = new StringContent(JsonConvert.SerializeObject(amIdentity), Encoding.UTF8, "application/json");
        string reqStr = String.Format("{0}: {1}", request.Method, request.RequestUri);
        Log.DebugFormat("Запрос {0}", reqStr);
        if (Progress != null) Progress.Report(new List<string>() { MsgStrings.SendRequest });
        HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        Log.DebugFormat("Ответ: {0}", response.StatusCode);
        // 422 and 409 are checked before the generic status handling, so they become
        // InconsistentException and ObjectExpiredException instead of whatever the base class call
        // would raise.
        if (HttpStatusCode.UnprocessableEntity == response.StatusCode)
        {
          throw new InconsistentException(String.Format(MsgStrings.InconsistentArgumentData, "identity"));
        }
        if (HttpStatusCode.Conflict == response.StatusCode)
        {
          throw new ObjectExpiredException(MsgStrings.ObjectExpired);
        }
        await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(false);
        if (response.Content == null)
        {
          throw new CloudOperationException(String.Format(MsgStrings.ResponseContentNull, reqStr));
        }
        Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        byte[] bodyBytes = new byte[stream.Length];
        stream.Read(bodyBytes, 0, bodyBytes.Length);
        string body = Encoding.UTF8.GetString(bodyBytes, 0, bodyBytes.Length);

        AmIdentity rIdentity = null;
        try
        {
          rIdentity = JsonConvert.DeserializeObject<AmIdentity>(body);
        }
        catch (Exception ex)
        {
          throw new CloudOperationException(String.Format(MsgStrings.ResponseContentBadFormat, reqStr), ex);
        }
        if (rIdentity == null)
        {
          throw new CloudOperationException(String.Format(MsgStrings.ResponseContentBadFormat, reqStr));
        }
        if (Progress != null) Progress.Report(new List<string>() { MsgStrings.ResponseOkProgressMsg });
        return rIdentity.GetModel();
      }
      catch (OperationCanceledException ex)
      {
        Log.Error(ex.Message, ex);
        throw;
      }
      catch (SecurityException ex)
      {
        Log.Error(ex.Message, ex);
        throw;
      }
      catch (InconsistentException ex)
      {
        // Both of these are rethrown as themselves, so callers can tell rejected data and a stale
        // object apart from other failures.
        Log.Error(ex.Message, ex);
        throw;
      }
      catch (ObjectExpiredException ex)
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
        if (httpClient != null)
          httpClient.Dispose();
      }
    }

    /// <summary>
    /// Asks the server whether a login exists; a null login is sent as an empty string, and the
    /// value is escaped so that, for example, "a b" goes out as a%20b inside the query parameter.
    /// </summary>
    public async Task<bool> CheckLoginExistsAsync(CancellationToken cancellationToken, string login)
    {
      HttpClient httpClient = null;
      try
      {
        httpClient = CreateClient(Uri);
        Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);
        var request = new HttpRequestMessage(HttpMethod.Get, String.Format("api/exists/?login={0}", Uri.EscapeDataString(login ?? String.Empty)));
        // в случае возникновения ошибки сервер должен вернуть json объект
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
        string reqStr = String.Format("{0}: {1}", request.Method, request.RequestUri);
        Log.DebugFormat("Запрос {0}", reqStr);
        if (Progress != null) Progress.Report(new List<string>() { MsgStrings.SendRequest });
        HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        Log.DebugFormat("Ответ: {0}", response.StatusCode);
        if (HttpStatusCode.UnprocessableEntity == response.StatusCode)
        {
          throw new InconsistentException(String.Format(MsgStrings.InconsistentArgumentData, "identity"));
        }
        // A 404 raises NotFoundException rather than returning false, so a missing login is
        // reported through an exception.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
          throw new NotFoundException(String.Format(MsgStrings.NotFoundMsg, login));
        }
        await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(false);
        if (Progress != null) Progress.Report(new List<string>() { MsgStrings.ResponseOkProgressMsg });
        // Once the status checks pass, the answer is true only for exactly 200 OK; any other
        // status that reaches this line gives false.
        return response.StatusCode == HttpStatusCode.OK;
      }
      catch (OperationCanceledException ex)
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
      catch (InconsistentException ex)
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
        if (httpClient != null)
          httpClient.Dispose();
      }
    }

    /// <summary>
    /// Deletes the identity with the given id; no response body is read, and the method completes
    /// without a value on success.
    /// </summary>
    public async Task DeleteAsync(CancellationToken cancellationToken, int id)
    {
      HttpClient httpClient = null;
      try
      {
        httpClient = CreateClient(Uri);
        Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);
        var request = new HttpRequestMessage(HttpMethod.Delete, String.Format("api/identityrepository/{0}", id));
        request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
        string reqStr = String.Format("{0}: {1}", request.Method, request.RequestUri);
        Log.DebugFormat("Запрос {0}", reqStr);
        if (Progress != null) Progress.Report(new List<string>() { MsgStrings.SendRequest });
        HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        Log.DebugFormat("Ответ: {0}", response.StatusCode);
        if (HttpStatusCode.UnprocessableEntity == response.StatusCode)
        {
          throw new InconsistentException(String.Format(MsgStrings.InconsistentArgumentData, "identity"));
        }
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
          // The id appears in hexadecimal in the message; for example, id 255 becomes 0xFF.
          throw new NotFoundException(String.Format(MsgStrings.NotFoundMsg, "0x" + id.ToString("X")));
        }
        await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(false);
        if (Progress != null) Progress.Report(new List<string>() { MsgStrings.ResponseOkProgressMsg });
      }
      catch (OperationCanceledException ex)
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
      catch (InconsistentException ex)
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
        // Any exception not caught above is logged and wrapped in CloudOperationException, keeping
        // the original as the inner exception.
        Log.Error(ex.Message, ex);
        throw new CloudOperationException(ex.Message, ex);
      }
      finally
      {
        if (httpClient != null)
          httpClient.Dispose();
      }
    }

    #endregion
  }
}
