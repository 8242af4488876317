/*
 * Calls two GET endpoints of a cloud web service and turns their JSON replies into client-side
 * model objects. Both methods follow the same path. They create an HttpClient through the base
 * class, send a GET that asks for JSON in UTF-8, and report progress before sending and again once
 * the reply has parsed. The base class handles the status code, then the whole body is read as a
 * UTF-8 string and deserialized with Newtonsoft.Json. The available-resources call also picks
 * localized strings, trying the current culture's language first and then each item's own default
 * language. Cancellation is logged and rethrown as is, any other failure is logged and surfaced as
 * CloudOperationException, and the client is disposed in finally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using Newtonsoft.Json;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients
{
    /// <inheritdoc/>
    public class NetInfoClient: NetWEBServiceClient, IInfoClient
    {
        /// <summary>
        /// One logger for the class, shared by all instances and named after this type.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Both arguments go to the base constructor; the methods read them back through Progress
        /// and Uri, and a null progress only means no progress messages are sent.
        /// </summary>
        public NetInfoClient(IProgress<List<String>> progress, Uri uri)
            : base(progress, uri)
        { }

        /// <inheritdoc/>
        public async Task<AvailableResources> GetAvailableResourcesAsync(CancellationToken cancellationToken)
        {
            // Declared outside the try so that finally can dispose it after any later failure; it
            // stays null if CreateClient throws, which the null check in finally allows for.
            HttpClient httpClient = null;
            try
            {
                httpClient = CreateClient(Uri);
                Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);

                // The path is relative and is resolved against httpClient.BaseAddress when the
                // request is sent.
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "api/info/availableresources");

                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));

                // reqStr goes into the debug log and into every CloudOperationException message
                // below, so each failure names the request it came from; RequestUri is still the
                // relative path at this point.
                string reqStr = String.Format("{0}: {1}", request.Method, request.RequestUri);
                Log.DebugFormat("Запрос {0}", reqStr);

                if (Progress != null)
                {
                    List<String> messages = new List<String>();
                    messages.Add(MsgStrings.SendRequest);

                    Progress.Report(messages);
                }

                // Only the send observes the token; a cancelled send throws
                // OperationCanceledException (TaskCanceledException derives from it), which the
                // first catch rethrows unchanged.
                HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                Log.DebugFormat("Ответ: {0}", response.StatusCode);

                // Status handling is left to the base class before the body is touched; everything
                // after this line assumes that call returned normally.
                await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(false);

                if (response.Content == null)
                {
                    throw new CloudOperationException(String.Format(MsgStrings.ResponseContentNull, reqStr));
                }
                
                // The body is copied into a byte array sized by the stream's Length and decoded as
                // UTF-8, the charset asked for in Accept-Charset.
                Stream memStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);

                byte[] byteArr = new byte[memStream.Length];
                memStream.Read(byteArr, 0, byteArr.Length);
                string strBuf = System.Text.Encoding.UTF8.GetString(byteArr, 0, byteArr.Length);

                AmAvailableResources jsonRes = null;
                // A parse error is wrapped so the caller gets the bad-format message with reqStr,
                // and the JSON exception is kept as the inner exception.
                try
                {
                    jsonRes = JsonConvert.DeserializeObject<AmAvailableResources>(strBuf);
                }
                catch (Exception exc)
                {
                    throw new CloudOperationException(String.Format(MsgStrings.ResponseContentBadFormat, reqStr), exc);
                }

                // A body that is the JSON literal null deserializes to null without throwing, so
                // this case needs its own check.
                if (jsonRes == null)
                {
                    throw new CloudOperationException(String.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                }

                // The success message is sent after parsing but before the mapping below, so a
                // mapping failure can still follow it.
                if (Progress != null)
                {
                    List<String> messages = new List<String>();
                    messages.Add(MsgStrings.ResponseOkProgressMsg);

                    Progress.Report(messages);
                }
                // Two-letter ISO code of the current culture, e.g. "ru" for ru-RU or "en" for
                // en-US; it is compared to each item's lang with plain case-sensitive string
                // equality.
                CultureInfo cultureInfo = CultureInfo.CurrentCulture;
                string currentLang = cultureInfo.TwoLetterISOLanguageName;

                // Scalar identity fields are copied as they are; nickname, company name and roles
                // are filled in below.
                IdentityParams identityParams = new IdentityParams
                {
                    IdentityKind = jsonRes.identityParams.identityKind,
                    Id = jsonRes.identityParams.id,
                    IdentityBehFlags = jsonRes.identityParams.identityBehFlags,
                    EmployeeId = jsonRes.identityParams.employeeId,
                    CompanyId = jsonRes.identityParams.companyId
                };

                // Lookup order example: current language "de", nickname items for "en" and "ru",
                // employeeDefaultLang "ru" gives the "ru" value. If neither language matches, the
                // reply counts as malformed. With duplicates, the first match wins.
                AmLocalStringItem resItem = jsonRes.identityParams.employeeNickNameResources.FirstOrDefault(item => item.lang == currentLang);
                if (resItem == null)
                {
                    resItem = jsonRes.identityParams.employeeNickNameResources.FirstOrDefault(item => item.lang == jsonRes.identityParams.employeeDefaultLang);
                }
                if(resItem == null)
                {
                    throw new CloudOperationException(String.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                }
                identityParams.EmployeeNickName = resItem.value;

                // Same two-step lookup for the company name, falling back to companyDefaultLang
                // instead of the employee's default language.
                resItem = jsonRes.identityParams.companyNameResources.FirstOrDefault(item => item.lang == currentLang);
                if (resItem == null)
                {
                    resItem = jsonRes.identityParams.companyNameResources.FirstOrDefault(item => item.lang == jsonRes.identityParams.companyDefaultLang);
                }
                if (resItem == null)
                {
                    throw new CloudOperationException(String.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                }
                identityParams.CompanyName = resItem.value;

                // identityParams.Roles is not set by the initializer above, so it must already
                // exist on a new IdentityParams; each roles area adds its rolesAreaId together
                // with its roles.
                foreach(AmRolesAreaRoles item in jsonRes.identityParams.roles)
                {
                    identityParams.Roles.Add(item.rolesAreaId, item.roles);
                }
                
                AvailableResources availableResources = new AvailableResources
                {
                    IdentityParams = identityParams
                };

                // Each entry of the first repository list needs an id that parses as a Guid, a
                // name and a description, each resolved current language first, then
                // repositoryDefaultLang. Any miss throws the bad-format exception and aborts the
                // whole call. Entries are appended in the order the server sent them.
                foreach (AmRepositoryRoles rr in jsonRes.cduRepositoryRoles)
                {
                    Guid id;
                    // TryParse accepts the standard Guid text forms, e.g.
                    // "3f2504e0-4f89-11d3-9a0c-0305e82c3301", with or without braces; anything
                    // else is treated as a malformed reply.
                    if (!Guid.TryParse(rr.RepositoryInfo.id, out id))
                    {
                        throw new CloudOperationException(String.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                    }
                    resItem = rr.RepositoryInfo.nameResources.FirstOrDefault(item => item.lang == currentLang);
                    if(resItem == null)
                    {
                        resItem = rr.RepositoryInfo.nameResources.FirstOrDefault(item => item.lang == rr.RepositoryInfo.repositoryDefaultLang);
                    }
                    if (resItem == null)
                    {
                        throw new CloudOperationException(String.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                    }
                    String name = resItem.value;

                    resItem = rr.RepositoryInfo.descResources.FirstOrDefault(item => item.lang == currentLang);
                    if (resItem == null)
                    {
                        resItem = rr.RepositoryInfo.descResources.FirstOrDefault(item => item.lang == rr.RepositoryInfo.repositoryDefaultLang);
                    }
                    if (resItem == null)
                    {
                        throw new CloudOperationException(String.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                    }
                    String description = resItem.value;
                    // Flags, location and interface pass through untouched; only id, name and
                    // description are derived on the client.
                    RepositoryInfo repInfo = new RepositoryInfo(id, rr.RepositoryInfo.behaviorFlags, rr.RepositoryInfo.repositoryLocation, rr.RepositoryInfo.reposInterface, name, description);

                    RepositoryRoles reposRoles = new RepositoryRoles
                    {
                        RepositoryInfo = repInfo,
                        Roles = rr.Roles
                    };
                    availableResources.CDURepositoryRoles.Add(reposRoles);
                }

                // Same steps as the loop above, applied to the fbCodedTemplateRepositoryRoles list
                // and stored in FBCodedTemplateRepositoryRoles.
                foreach (AmRepositoryRoles rr in jsonRes.fbCodedTemplateRepositoryRoles)
                {
                    Guid id;
                    if (!Guid.TryParse(rr.RepositoryInfo.id, out id))
                    {
                        throw new CloudOperationException(String.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                    }
                    resItem = rr.RepositoryInfo.nameResources.FirstOrDefault(item => item.lang == currentLang);
                    if (resItem == null)
                    {
                        resItem = rr.RepositoryInfo.nameResources.FirstOrDefault(item => item.lang == rr.RepositoryInfo.repositoryDefaultLang);
                    }
                    if (resItem == null)
                    {
                        throw new CloudOperationException(String.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                    }
                    String name = resItem.value;

                    resItem = rr.RepositoryInfo.descResources.FirstOrDefault(item => item.lang == currentLang);
                    if (resItem == null)
                    {
                        resItem = rr.RepositoryInfo.descResources.FirstOrDefault(item => item.lang == rr.RepositoryInfo.repositoryDefaultLang);
                    }
                    if (resItem == null)
                    {
                        throw new CloudOperationException(String.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                    }
                    String description = resItem.value;
                    RepositoryInfo repInfo = new RepositoryInfo(id, rr.RepositoryInfo.behaviorFlags, rr.RepositoryInfo.repositoryLocation, rr.RepositoryInfo.reposInterface, name, description);

                    RepositoryRoles reposRoles = new RepositoryRoles
                    {
                        RepositoryInfo = repInfo,
                        Roles = rr.Roles
                    };
                    availableResources.FBCodedTemplateRepositoryRoles.Add(reposRoles);
                }

                // Same steps again for lnTemplateRepositoryRoles, stored in
                // LNTemplateRepositoryRoles.
                foreach (AmRepositoryRoles rr in jsonRes.lnTemplateRepositoryRoles)
                {
                    Guid id;
                    if (!Guid.TryParse(rr.RepositoryInfo.id, out id))
                    {
                        throw new CloudOperationException(String.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                    }
                    resItem = rr.RepositoryInfo.nameResources.FirstOrDefault(item => item.lang == currentLang);
                    if (resItem == null)
                    {
                        resItem = rr.RepositoryInfo.nameResources.FirstOrDefault(item => item.lang == rr.RepositoryInfo.repositoryDefaultLang);
                    }
                    if (resItem == null)
                    {
                        throw new CloudOperationException(String.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                    }
                    String name = resItem.value;

                    resItem = rr.RepositoryInfo.descResources.FirstOrDefault(item => item.lang == currentLang);
                    if (resItem == null)
                    {
                        resItem = rr.RepositoryInfo.descResources.FirstOrDefault(item => item.lang == rr.RepositoryInfo.repositoryDefaultLang);
                    }
                    if (resItem == null)
                    {
                        throw new CloudOperationException(String.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                    }
                    String description = resItem.value;
                    RepositoryInfo repInfo = new RepositoryInfo(id, rr.RepositoryInfo.behaviorFlags, rr.RepositoryInfo.repositoryLocation, rr.RepositoryInfo.reposInterface, name, description);

                    RepositoryRoles reposRoles = new RepositoryRoles
                    {
                        RepositoryInfo = repInfo,
                        Roles = rr.Roles
                    };
                    availableResources.LNTemplateRepositoryRoles.Add(reposRoles);
                }

                return availableResources;
            }
            catch (OperationCanceledException exc)
            {
                // Cancellation is logged but rethrown unchanged, so callers can tell a cancel
                // apart from a service failure.
                Log.Error(exc.Message, exc);
                throw;
            }
            catch (CloudOperationException exc)
            {
                // Already in the caller-facing form, so it is rethrown without wrapping it a
                // second time.
                Log.Error(exc.Message, exc);
                throw;
            }
            catch (Exception exc)
            {
                // Anything else, such as a network failure or a missing array in the JSON, becomes
                // a CloudOperationException with the same message and the original as its inner
                // exception.
                Log.Error(exc.Message, exc);
                throw new CloudOperationException(exc.Message, exc);
            }
            finally
            {
                // Runs on success and on every failure path; the client is created per call, so
                // nothing is kept between requests.
                if (httpClient != null)
                {
                    httpClient.Dispose();
                }
            }
        }

        /// <inheritdoc/>
        public async Task<VersionInfo> GetVersionInfoAsync(CancellationToken cancellationToken)
        {
            // Same per-call lifetime as in GetAvailableResourcesAsync: null until created,
            // disposed in finally.
            HttpClient httpClient = null;
            try
            {
                httpClient = CreateClient(Uri);
                Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);

                // Resolved against BaseAddress like the resources request; only the endpoint path
                // differs.
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "api/info/versioninfo");

                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));

                // Used in log output and in every error message this method raises.
                string reqStr = String.Format("{0}: {1}", request.Method, request.RequestUri);
                Log.DebugFormat("Запрос {0}", reqStr);

                if (Progress != null)
                {
                    List<String> messages = new List<String>();
                    messages.Add(MsgStrings.SendRequest);

                    Progress.Report(messages);
                }

                // Only the send honours cancellation; the body read and parsing below do not take
                // the token.
                HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                Log.DebugFormat("Ответ: {0}", response.StatusCode);

                // Must run before the body is read, as in the other method, so the parsing below
                // only sees replies the base class accepted.
                await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(false);

                if (response.Content == null)
                {
                    throw new CloudOperationException(String.Format(MsgStrings.ResponseContentNull, reqStr));
                }

                Stream memStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);

                // Reads the full body by stream Length and decodes it as UTF-8, as in
                // GetAvailableResourcesAsync.
                byte[] byteArr = new byte[memStream.Length];
                memStream.Read(byteArr, 0, byteArr.Length);
                string strBuf = Encoding.UTF8.GetString(byteArr, 0, byteArr.Length);

                AmVersionInfo versionInfo = null;
                // Parse errors are wrapped with the bad-format message and reqStr; a literal null
                // body is caught by the check below.
                try
                {
                    versionInfo = JsonConvert.DeserializeObject<AmVersionInfo>(strBuf);
                }
                catch (Exception exc)
                {
                    throw new CloudOperationException(String.Format(MsgStrings.ResponseContentBadFormat, reqStr), exc);
                }

                if (versionInfo == null)
                {
                    throw new CloudOperationException(String.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                }

                // Sent only after a successful parse, just before the result is built.
                if (Progress != null)
                {
                    List<String> messages = new List<String>();
                    messages.Add(MsgStrings.ResponseOkProgressMsg);

                    Progress.Report(messages);
                }

                // Only CADLibVersion is carried over; this reply needs no localization.
                return new VersionInfo
                {
                    CADLibVersion = versionInfo.CADLibVersion
                };
            }
            catch (OperationCanceledException exc)
            {
                // Cancellation passes through unchanged after logging.
                Log.Error(exc.Message, exc);
                throw;
            }
            catch (CloudOperationException exc)
            {
                // Rethrown as is to avoid nesting one CloudOperationException inside another.
                Log.Error(exc.Message, exc);
                throw;
            }
            catch (Exception exc)
            {
                Log.Error(exc.Message, exc);
                // All other failures reach callers as CloudOperationException, with the original
                // kept as the inner exception.
                throw new CloudOperationException(exc.Message, exc);
            }
            finally
            {
                // Disposes the per-call client on every exit path.
                if (httpClient != null)
                {
                    httpClient.Dispose();
                }
            }
        }
    }
}
