/*
 * Supplies the HTTP plumbing shared by the cloud clients. CreateClient builds an HttpClient whose
 * requests pass through a progress handler, and both send and receive events write one percentage
 * that steps read through TransferProgressPercentage. HandleResponseStatusCodeError turns a
 * non-success reply into an exception, taking the server's message from a JSON or XML body or
 * falling back to the raw text. The base Uri must be given at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Net.Http.Handlers;
using System.Xml.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Security;
using Newtonsoft.Json;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.FileSysRepositories;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients
{
    public class NetWEBServiceClient : IWEBServiceClient, ICommonServiceProvider
    {
        public NetWEBServiceClient(IProgress<List<string>> progress, Uri uri)
        {
            Progress = progress;
            Uri = uri ?? throw new ArgumentNullException("uri");
            // GuardantAuthHeaderProvider is the default; the provider is read only inside
            // CreateClient, so replacing it afterwards does not change clients already built.
            AuthHeaderProvider = new GuardantAuthHeaderProvider();
        }
        public IProgress<List<string>> Progress { get; }

        public IAuthHeaderProvider AuthHeaderProvider { get; set; }

        private int _transferProgressPercentage;
        /// <summary>
        /// One value serves both directions: the latest send or receive event overwrites it, and
        /// the lock pairs with the handlers that write it from transfer threads.
        /// </summary>
        public int TransferProgressPercentage
        {
            get
            {
                lock (this)
                {
                    return _transferProgressPercentage;
                }
            }
        }

        /// <summary>
        /// Returns normally on success; otherwise it builds a message from the body and throws
        /// SecurityException for 401 with that message, SecurityException with a fixed text for
        /// 403, and CloudOperationException for every other status.
        /// </summary>
        public async Task HandleResponseStatusCodeError(HttpClient httpClient, HttpRequestMessage request, HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var reqStr = $"{request.Method}: {request.RequestUri}";

                messageDTO jsonRes = new messageDTO() { Message = string.Empty };
                if (response.Content != null)
                {
                    try
                    {
                        // Reset to null so that a failed or skipped parse falls through to using
                        // the raw body text below; any exception while reading, such as a missing
                        // Content-Type, leaves an empty message instead.
                        jsonRes = null;
                        var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                        byte[] buffer = new byte[stream.Length];
                        stream.Read(buffer, 0, buffer.Length);
                        string responseText = System.Text.Encoding.UTF8.GetString(buffer, 0, buffer.Length);

                        string mediaType = response.Content.Headers.ContentType.MediaType;
                        if (mediaType.Contains("json"))
                        {
                            try
                            {
                                jsonRes = JsonConvert.DeserializeObject<messageDTO>(responseText);
                            }
                            catch
                            {
                                jsonRes = null;
                            }
                        }
                        else if (mediaType.Contains("xml"))
                         {
                             try
                             {
                                 // XML replies are expected to hold a child element named Message
                                 // under the root; if it is missing, the lookup throws and the raw
                                 // text is used.
                                 var element = XElement.Parse(responseText).Element("Message");
                                 jsonRes = new messageDTO() { Message = element.Value };
                             }
                             catch
                              {
                                  jsonRes = null;
                              }
                         }
                        
                         if (jsonRes == null) { jsonRes = new messageDTO() { Message = responseText }; }
                    }
                    catch
                    {
                        jsonRes = new messageDTO() { Message = string.Empty };
                    }
                }
                            
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    throw new SecurityException(string.Format(MsgStrings.ResponseError, reqStr, response.StatusCode, jsonRes.Message));
                }
                                                         
                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    throw new SecurityException(MsgStrings.ResponseErrorForbidden);
                }
                
                throw new CloudOperationException(string.Format(MsgStrings.ResponseError, reqStr, response.StatusCode, jsonRes.Message));          
            }
        }

        private class messageDTO
        {
            public string Message { get; set; }
        }
 
        protected Uri Uri { get; }

        /// <summary>
        /// Requests go through HttpClientHandler, wrapped by ProgressMessageHandler, and the client
        /// owns and disposes that chain. Timeout is 600 seconds, and the authorization header is
        /// fixed at creation when the provider has a value.
        /// </summary>
        protected HttpClient CreateClient(Uri uri)
        {
            var handler = new HttpClientHandler();
            if (handler.SupportsAutomaticDecompression)
            {
                handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }

            var progressHandler = new ProgressMessageHandler(handler);
            progressHandler.HttpReceiveProgress += httpReceiveProgress;
            progressHandler.HttpSendProgress += httpSendProgress;

            var client = new HttpClient(progressHandler, true);
            client.Timeout = TimeSpan.FromSeconds(600);

            // Relative request paths such as "api/iedgenerator" resolve against this address, so a
            // base path without a trailing slash loses its last segment.
            client.BaseAddress = new Uri(uri.ToString());

            // max-age=0 is sent with every request from this client.
            client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue()
            {
                MaxAge = new TimeSpan(0)
            };

            if (AuthHeaderProvider != null && AuthHeaderProvider.HasValue)
            {
                client.DefaultRequestHeaders.Authorization = AuthHeaderProvider.GetHeaderValue();
            }

            // Every request carries a fixed browser-style User-Agent made of these four product
            // tokens.
            client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Mozilla", "5.0"));
            client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("AppleWebKit", "537.36"));
            client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Chrome", "42.0.2296.0"));
            client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Safari", "537.36"));

            // Russian is preferred, with q-weights 0.8, 0.6 and 0.4 for the fallbacks in this
            // order.
            client.DefaultRequestHeaders.AcceptLanguage.Add(new StringWithQualityHeaderValue("ru-RU"));
            client.DefaultRequestHeaders.AcceptLanguage.Add(new StringWithQualityHeaderValue("ru", 0.8));
            client.DefaultRequestHeaders.AcceptLanguage.Add(new StringWithQualityHeaderValue("en-US", 0.6));
            client.DefaultRequestHeaders.AcceptLanguage.Add(new StringWithQualityHeaderValue("en", 0.4));

            return client;
        }

        /// <summary>
        /// Both handlers run during transfers, possibly on other threads, and store the same field
        /// under the lock read by TransferProgressPercentage.
        /// </summary>
        private void httpReceiveProgress(object sender, HttpProgressEventArgs e)
        {
            lock(this)
            {
                _transferProgressPercentage = e.ProgressPercentage;
            }
        }

        private void httpSendProgress(object sender, HttpProgressEventArgs e)
        {
            lock (this)
            {
                _transferProgressPercentage = e.ProgressPercentage;
            }
        }
    }
}
