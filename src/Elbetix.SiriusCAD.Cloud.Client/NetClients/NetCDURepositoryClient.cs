/*
 * Client for a server-side repository of code units, addressed by a repository Guid. It reads the
 * repository's description, lists its units, downloads a unit's manifest and cdu files into a
 * folder, uploads them, and deletes a unit. Each request builds its own HttpClient through the
 * base class's CreateClient, sends one request under "api/cdurepository/{id}", hands the response
 * to HandleResponseStatusCodeError, and disposes the client in finally. Messages go to the
 * optional Progress callback, and transfers poll TransferProgressPercentage every two seconds.
 * Known exception types are logged and rethrown, while any other exception is wrapped in
 * RepositoryException.
 */
using log4net;
using Newtonsoft.Json;
using Elbetix.SiriusCAD.Cloud.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients
{
    /// <summary>
    /// Позволяет работать с каталогами единиц.
    /// </summary>
    public interface ICDURepositoryClient : ICDURepository
    {
        /// <summary>
        /// Получение информации о каталоге.
        /// </summary>
        /// <param name="cancellationToken">Токен для прерывания операции.</param>
        Task<RepositoryInfo> GetRepositoryInfoAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// Позволяет работать с каталогами единиц на сервере.
    /// </summary>
    public class NetCDURepositoryClient : NetWEBServiceClient, ICDURepositoryClient
    {
        /// <summary>
        /// Logger named after the declaring type, which is found through reflection on the method
        /// running the static initializer.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().ReflectedType);

        /// <summary>
        /// Set only in the constructor. Every request path is built from it, so one instance always
        /// talks to one repository.
        /// </summary>
        private Guid _repositoryId;

        /// <summary>
        /// Создаёт экземпляр класса используя указанный <paramref name="uri"/>.
        /// </summary>
        /// <param name="progress">Отображает обратную связь.</param>
        /// <param name="uri">Адрес сервера.</param>
        /// <param name="repositoryId">Идентификатор репозитория.</param>
        public NetCDURepositoryClient(IProgress<List<string>> progress, Uri uri, Guid repositoryId)
            : base(progress, uri)
        {
            _repositoryId = repositoryId;
        }
        /// <summary>
        /// Возвращает информацию о текущем репозитории.
        /// </summary>
        /// <param name="cancellationToken">Токен для прерывания операции.</param>
        public async Task<RepositoryInfo> GetRepositoryInfoAsync(CancellationToken cancellationToken)
        {
            // Starts as null so the finally block disposes only a client that CreateClient
            // actually returned.
            HttpClient httpClient = null;

            try
            {
                // A new client is made for each call and is disposed in finally; no client is kept
                // between calls.
                httpClient = CreateClient(this.Uri);
                Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);

                // The URI is relative, so HttpClient resolves it against the client's BaseAddress,
                // which is logged just above.
                var request = new HttpRequestMessage(HttpMethod.Get, $"api/cdurepository/{_repositoryId.ToString()}");
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
                // Text such as "GET: api/cdurepository/<guid>" that every error message below
                // includes to name the failed request.
                var reqStr = string.Format("{0}: {1}", request.Method, request.RequestUri);
                Log.DebugFormat("Запрос {0}", reqStr);

                if (Progress != null)
                    Progress.Report(new List<string> { MsgStrings.SendRequest });
                // ConfigureAwait(false) lets the continuations run off the caller's
                // synchronization context. Cancellation through the token surfaces as an
                // OperationCanceledException.
                var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                Log.DebugFormat("Ответ: {0}", response.StatusCode);
                // The status is checked by the base class before any content is read, so the
                // parsing below only sees responses that passed that check.
                await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(continueOnCapturedContext: false);
                if (response.Content == null)
                    throw new CloudOperationException(string.Format(MsgStrings.ResponseContentNull, reqStr));
                var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(continueOnCapturedContext: false);
                // The whole body goes into one buffer sized from the stream's Length and is then
                // decoded as UTF-8 into JSON text.
                var buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                var responseText = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
                APIModel.AmRepositoryInfo jsonRes = null;
                // A parse failure becomes a CloudOperationException with the original as inner, so
                // the outer catch rethrows it instead of wrapping it in RepositoryException.
                try
                {
                    jsonRes = JsonConvert.DeserializeObject<APIModel.AmRepositoryInfo>(responseText);
                }
                catch (Exception ex)
                {
                    throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr), ex);
                }
                // JsonConvert returns null for a body such as "null", which is treated as the same
                // bad-format error.
                if (jsonRes == null)
                    throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr));

                if (Progress != null)
                    Progress.Report(new List<string> { MsgStrings.ResponseOkProgressMsg });

                Guid id;
                // The id must parse as a Guid. Otherwise the response is rejected before the
                // localized strings are examined.
                if (!Guid.TryParse(jsonRes.id, out id))
                    throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                // Name and description are each chosen by the culture's two-letter language, for
                // example "ru", then by repositoryDefaultLang. If neither matches, the response is
                // rejected. A null resource list makes FirstOrDefault throw, and the general catch
                // wraps that in RepositoryException.
                var currentLang = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                var locString = jsonRes.nameResources.FirstOrDefault(item => item.lang == currentLang);
                if (locString == null)
                    locString = jsonRes.nameResources.FirstOrDefault(item => item.lang == jsonRes.repositoryDefaultLang);
                if (locString == null)
                    throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                var name = locString.value;
                locString = jsonRes.descResources.FirstOrDefault(item => item.lang == currentLang);
                if (locString == null)
                    locString = jsonRes.descResources.FirstOrDefault(item => item.lang == jsonRes.repositoryDefaultLang);
                if (locString == null)
                    throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                var desc = locString.value;

                // The result combines the parsed id, fields passed through from JSON, and the two
                // chosen localized strings.
                return new RepositoryInfo(id, jsonRes.behaviorFlags, jsonRes.repositoryLocation, jsonRes.reposInterface, name, desc);
            }
            catch (CloudOperationException ex)
            {
                // These catches only log and rethrow, keeping the caller-visible type. They must
                // stay above the general catch, which would otherwise wrap them.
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
                // Anything else, for example a network failure from SendAsync, is reported as
                // RepositoryException with the original kept as inner.
                throw new RepositoryException(ex.Message, ex);
            }
            finally
            {
                // Runs on success and failure alike. The check covers a failure inside
                // CreateClient itself.
                if (httpClient != null)
                    httpClient.Dispose();
            }
        }
        /// <summary>
        /// Возвращает список единиц репозитория.
        /// </summary>
        /// <param name="cancellationToken">Токен для прерывания операции.</param>
        public async Task<List<CDUInfo>> EnumCodeUnitsAsync(CancellationToken cancellationToken)
        {
            HttpClient httpClient = null;

            try
            {
                httpClient = CreateClient(this.Uri);
                Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);

                // Same request shape as the repository-info call, but aimed at the items
                // collection. The answer is a JSON array of units.
                var request = new HttpRequestMessage(HttpMethod.Get, $"api/cdurepository/{_repositoryId.ToString()}/items");
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
                var reqStr = string.Format("{0}: {1}", request.Method, request.RequestUri);
                Log.DebugFormat("Запрос {0}", reqStr);

                if (Progress != null)
                    Progress.Report(new List<string> { MsgStrings.SendRequest });
                var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                Log.DebugFormat("Ответ: {0}", response.StatusCode);
                await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(continueOnCapturedContext: false);
                if (response.Content == null)
                    throw new CloudOperationException(string.Format(MsgStrings.ResponseContentNull, reqStr));
                var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(continueOnCapturedContext: false);
                var buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                var responseText = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
                List<APIModel.AmCDUInfo> jsonRes = null;
                try
                {
                    // A malformed array is reported as bad format with the parse error as inner
                    // exception.
                    jsonRes = JsonConvert.DeserializeObject<List<APIModel.AmCDUInfo>>(responseText);
                }
                catch (Exception ex)
                {
                    throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr), ex);
                }

                // A literal null body is rejected, while an empty JSON array passes and yields an
                // empty list.
                if (jsonRes == null)
                    throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr));

                if (Progress != null)
                    Progress.Report(new List<string> { MsgStrings.ResponseOkProgressMsg });

                // Each item is converted with GetModel. If any one conversion throws, the whole
                // listing fails with a bad-format error and no partial list is returned.
                var data = new List<CDUInfo>();
                foreach (var am in jsonRes)
                {
                    try
                    {
                        var info = am.GetModel();
                        data.Add(info);
                    }
                    catch
                    {
                        throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, reqStr));
                    }
                }
                // The order of the returned list follows the order of the server's array.
                return data;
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
                    httpClient.Dispose();
            }
        }
        /// <summary>
        /// Читает файлы единицы с сервера и записывает их в папку
        /// </summary>
        /// <param name="cancellationToken">Токен для прерывания операции.</param>
        /// <param name="typeId">Идентификатор типа единицы.</param>
        /// <param name="destDir">Путь к папке для записи файлов единицы.</param>
        /// <param name="useExportFileName">Использовать в выходном каталоге имя, заданное в поле ExportFileName файла Manifest.</param>
        public async Task GetCodeUnitAsync(CancellationToken cancellationToken, Guid typeId, String destDir, Boolean useExportFileName)
        {
            // A temporary folder with a random name is created before the try, so the finally
            // block can remove it even when validation fails.
            String tempDir = Path.Combine(Path.GetTempPath(), "Elbetix", "CDURepositoryClient", Path.GetRandomFileName());
            Directory.CreateDirectory(tempDir);
            try
            {
                // The destination must be an existing folder. The check runs before any download
                // is made.
                if (String.IsNullOrEmpty(destDir) || !Directory.Exists(destDir))
                {
                    throw new ArgumentException(String.Format(MsgStrings.DirectoryNotFound, destDir ?? String.Empty));
                }

                // Manifest and cdu are fetched one after another into the temporary folder, each
                // as <guid>.<part>. A failure in either, including NotFoundException for a 404,
                // leaves the destination untouched.
                String tempManifestFilePath = await getCodeUnitPart(cancellationToken, "manifest", tempDir, this._repositoryId, typeId);
                String tempCDUFilePath = await getCodeUnitPart(cancellationToken, "cdu", tempDir, this._repositoryId, typeId);

                // Looks for a manifest already in the destination that describes this type under
                // any file name. The first match in enumeration order wins, and manifests that
                // fail to read are skipped.
                String[] dirFiles = Directory.GetFiles(destDir, "*.manifest", SearchOption.TopDirectoryOnly);
                String sameDirManifest = null;
                for (Int32 i = 0; sameDirManifest == null && i < dirFiles.Length; ++i)
                {
                    try
                    {
                        if (CDUInfo.FromFile(dirFiles[i]).TypeId == typeId)
                            sameDirManifest = dirFiles[i];
                    }
                    catch
                    {
                        //Ошибка чтения манифеста
                    }
                }

                // Last cancellation point. Once copying into the destination begins, the token is
                // no longer checked.
                cancellationToken.ThrowIfCancellationRequested();

                // By default the files are named after the lower-case Guid, giving
                // "<guid>.manifest" and "<guid>.cdu".
                String exportFileName = typeId.ToString().ToLower();
                if (useExportFileName)
                {
                    // With useExportFileName set, the name comes from the downloaded manifest, so
                    // the server's data decides the file names.
                    exportFileName = CDUInfo.FromFile(tempManifestFilePath).ExportFileName;
                }
                String destManifestPath = Path.Combine(destDir, exportFileName + ".manifest");
                String destCDUPath = Path.Combine(destDir, exportFileName + ".cdu");
                // Rejects names that resolve outside the destination. For example, an
                // ExportFileName of "..\x" would point one level up, and that is reported as bad
                // format naming the temporary manifest.
                if (!isInsideDirectory(destDir, destManifestPath) || !isInsideDirectory(destDir, destCDUPath))
                    throw new CloudOperationException(string.Format(MsgStrings.ResponseContentBadFormat, tempManifestFilePath));
                // файлы единицы этого типа под тем же именем заменяются
                Boolean replace = File.Exists(destManifestPath) && CDUInfo.FromFile(destManifestPath).TypeId == typeId;
                // Overwriting is allowed only when the existing target describes the same type. A
                // same-named file of another type makes File.Copy throw, which ends up as
                // RepositoryException.
                File.Copy(tempManifestFilePath, destManifestPath, replace);
                File.Copy(tempCDUFilePath, destCDUPath, replace);
                // удалить файлы в тех папках, которые будут записаны
                if (sameDirManifest != null && !replace)
                {
                    // Removes the same type's old files stored under another name, after the new
                    // copies are in place. This step is skipped when replace is true, because the
                    // scan may then have found the very file just overwritten.
                    File.Delete(sameDirManifest);
                    // The old cdu is expected beside its manifest with the same base name and is
                    // deleted only if present.
                    String cduPath = Path.ChangeExtension(sameDirManifest, ".cdu");
                    if (File.Exists(cduPath))
                    {
                        File.Delete(cduPath);
                    }
                }
            }
            catch (ArgumentException ex)
            {
                // Covers the missing-folder error above and argument errors raised by path
                // handling, both rethrown without wrapping.
                Log.Error(ex.Message, ex);
                throw;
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
                // A 404 from either part download reaches the caller as NotFoundException.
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
                // A recursive delete removes the downloaded parts whether or not the copy
                // succeeded.
                Directory.Delete(tempDir, true);
            }
        }
        /// <summary>
        /// Записывает файлы <paramref name="typeId"/>.manifest и <paramref name="typeId"/>.cdu на сервер.
        /// </summary>
        /// <param name="cancellationToken">Токен для прерывания операции.</param>
        /// <param name="typeId">Идентификатор типа единицы.</param>
        /// <param name="srcDir">Папка с исходными файлами.</param>
        public async Task PutCodeUnitAsync(CancellationToken cancellationToken, Guid typeId, String srcDir)
        {
            HttpClient httpClient = null;

            try
            {
                // The source must be an existing folder, otherwise ArgumentException is raised
                // before any request is made.
                if (String.IsNullOrEmpty(srcDir) || !Directory.Exists(srcDir))
                {
                    throw new ArgumentException(String.Format(MsgStrings.DirectoryNotFound, srcDir ?? String.Empty));
                }

                // найдём в этом каталоге манифест, соответствующий требуемому типу
                String[] findFiles = Directory.GetFiles(srcDir, "*.manifest", SearchOption.TopDirectoryOnly);
                // The manifest is located by its TypeId, not its file name. The first readable
                // match wins, and unreadable manifests are skipped.
                String manifestPath = null;
                for (Int32 i = 0; manifestPath == null && i < findFiles.Length; ++i)
                {
                    try
                    {
                        if (CDUInfo.FromFile(findFiles[i]).TypeId == typeId)
                            manifestPath = findFiles[i];
                    }
                    catch
                    {
                        //Ошибка чтения манифеста
                    }
                }
                // Neither a matching manifest nor the cdu beside it may be missing, and each
                // absence is reported as NotFoundException before any request is made.
                if (manifestPath == null)
                    throw new NotFoundException(String.Format(MsgStrings.NotFoundMsg, ".manifest"));

                // The cdu must share the manifest's base name, for example "unit.manifest" and
                // "unit.cdu".
                var cduPath = Path.ChangeExtension(manifestPath, ".cdu");
                if (!File.Exists(cduPath))
                    throw new NotFoundException(String.Format(MsgStrings.NotFoundMsg, ".cdu"));

                // Cancellation is checked before the progress report and again before the client
                // is created, so nothing is sent after a cancel that arrives during the folder
                // scan.
                cancellationToken.ThrowIfCancellationRequested();
                Log.Debug("Отправка данных на сервер...");
                if (Progress != null)
                    Progress.Report(new List<string> { MsgStrings.SendRequest });

                cancellationToken.ThrowIfCancellationRequested();
                httpClient = CreateClient(this.Uri);
                Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);

                // A PUT to the items collection. The unit's identity is carried by the uploaded
                // parts, not by the URL.
                var request = new HttpRequestMessage(HttpMethod.Put, $"api/cdurepository/{_repositoryId.ToString()}/items");
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
                var reqStr = string.Format("{0}: {1}", request.Method, request.RequestUri);
                Log.DebugFormat("Запрос {0}", reqStr);

                HttpResponseMessage response = null;
                // Leaving the using disposes the multipart content and, through it, the two parts
                // and their file streams. This happens only after the send has finished.
                using (var mpfdContent = new MultipartFormDataContent())
                {
                    // The file is streamed rather than loaded into memory.
                    var manifestSubContent = new StreamContent(File.OpenRead(manifestPath));
                    manifestSubContent.Headers.Add("Content-Type", "application/octet-stream");
                    // The part names "manifest" and "cdu" identify the pieces. Their file names
                    // are always the lower-case Guid, whatever the local files are called.
                    mpfdContent.Add(manifestSubContent, "manifest", typeId.ToString().ToLower() + ".manifest");

                    var cduSubContent = new StreamContent(File.OpenRead(cduPath));
                    cduSubContent.Headers.Add("Content-Type", "application/octet-stream");
                    mpfdContent.Add(cduSubContent, "cdu", typeId.ToString().ToLower() + ".cdu");

                    request.Content = mpfdContent;

                    // Captured by the timer callback so a percentage is reported only when it
                    // changes, for example 10, 10, 35 gives two messages.
                    int lastPercentage = -1;
                    System.Threading.Timer progressTimer = null;
                    if (Progress != null)
                    {
                        // The first tick comes after two seconds, then one every two seconds on a
                        // thread-pool thread. It reads TransferProgressPercentage kept by the base
                        // class during the transfer.
                        progressTimer = new Timer((state) =>
                        {
                            int percentage = this.TransferProgressPercentage;
                            if (percentage != lastPercentage)
                            {
                                lastPercentage = percentage;
                                Progress.Report(new List<string> { string.Format(MsgStrings.SendedPercent, percentage) });
                            }
                        }, null, 2000, 2000);
                    }

                    // The finally block stops the timer even when sending fails or is cancelled,
                    // so no progress is reported after the call ends.
                    try
                    {
                        response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    }
                    finally
                    {
                        if (progressTimer != null)
                        {
                            // Callbacks are switched off before disposal so no further tick is
                            // scheduled.
                            progressTimer.Change(Timeout.Infinite, Timeout.Infinite);
                            progressTimer.Dispose();
                        }
                    }
                }

                // The response outlives the using block. Only the status is inspected afterwards,
                // so no response body is read.
                Log.DebugFormat("Ответ: {0}", response.StatusCode);
                await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(continueOnCapturedContext: false);

                if (Progress != null)
                    Progress.Report(new List<string> { MsgStrings.ResponseOkProgressMsg });
            }
            catch (ArgumentException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (NotFoundException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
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
                    httpClient.Dispose();
            }
        }
        /// <summary>
        /// Удаляет единицу с {<paramref name="typeId"/>}.
        /// </summary>
        /// <param name="cancellationToken">Токен для прерывания операции.</param>
        /// <param name="typeId">Идентификатор типа единицы.</param>
        public async Task DeleteCodeUnitAsync(CancellationToken cancellationToken, Guid typeId)
        {
            HttpClient httpClient = null;

            try
            {
                httpClient = CreateClient(this.Uri);
                Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);

                // The unit is addressed directly by its Guid in the path, and no Accept headers
                // are set since no body is read.
                var request = new HttpRequestMessage(HttpMethod.Delete, $"api/cdurepository/{_repositoryId.ToString()}/items/{typeId.ToString()}");
                var reqStr = string.Format("{0}: {1}", request.Method, request.RequestUri);
                Log.DebugFormat("Запрос {0}", reqStr);

                if (Progress != null)
                    Progress.Report(new List<string> { MsgStrings.SendRequest });
                var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                Log.DebugFormat("Ответ: {0}", response.StatusCode);
                // A 404 is turned into NotFoundException before the generic handler sees it, so
                // callers can tell a missing unit from other failures.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    throw new NotFoundException(String.Format(MsgStrings.NotFoundMsg, typeId.ToString()));
                await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(continueOnCapturedContext: false);

                if (Progress != null)
                    Progress.Report(new List<string> { MsgStrings.ResponseOkProgressMsg });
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
                    httpClient.Dispose();
            }
        }

        /// <summary>
        /// Both paths are made absolute. The base gets exactly one trailing separator, so "C:\out"
        /// and "C:\out\" both become "C:\out\". A path such as "C:\outside\a" then fails the prefix
        /// test, and the comparison ignores case.
        /// </summary>
        private static Boolean isInsideDirectory(String baseDir, String path)
        {
            String fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Has no catch of its own, so its exceptions reach the caller's handlers unchanged. It
        /// returns the path of the written file.
        /// </summary>
        private async Task<String> getCodeUnitPart(CancellationToken cancellationToken, String partName, String tempDir, Guid repositoryId, Guid typeId)
        {
            HttpClient httpClient = null;

            try
            {
                httpClient = CreateClient(this.Uri);
                Log.DebugFormat("Создан HttpClient, BaseAddress={0}", httpClient.BaseAddress);

                // Each part is a sub-resource of the item, for example
                // ".../items/<guid>/manifest".
                var request = new HttpRequestMessage(HttpMethod.Get, $"api/cdurepository/{repositoryId.ToString()}/items/{typeId.ToString()}/{partName}");
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
                var reqStr = string.Format("{0}: {1}", request.Method, request.RequestUri);
                Log.DebugFormat("Запрос {0}", reqStr);

                Log.Debug("Приём данных с сервера...");
                if (Progress != null)
                    Progress.Report(new List<string> { MsgStrings.ReceiveData });

                // Same two-second progress polling as in the upload, but reported with the
                // received-percentage message.
                int lastPercentage = -1;
                System.Threading.Timer progressTimer = null;
                if (Progress != null)
                {
                    progressTimer = new Timer((state) =>
                    {
                        int percentage = TransferProgressPercentage;
                        if (percentage != lastPercentage)
                        {
                            lastPercentage = percentage;
                            Progress.Report(new List<string> { string.Format(MsgStrings.ReceivedPercent, percentage) });
                        }
                    }, null, 2000, 2000);
                }
                HttpResponseMessage response;
                try
                {
                    response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                finally
                {
                    if (progressTimer != null)
                    {
                        progressTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        progressTimer.Dispose();
                    }
                }
                Log.DebugFormat("Ответ: {0}", response.StatusCode);
                // Cancellation is checked again after the response arrives and before the status
                // is judged, so a cancel during the send is not masked by a status error.
                cancellationToken.ThrowIfCancellationRequested();
                // A missing unit or part is reported as NotFoundException, which the downloading
                // method rethrows.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    throw new NotFoundException(String.Format(MsgStrings.NotFoundMsg, typeId.ToString()));
                await HandleResponseStatusCodeError(httpClient, request, response).ConfigureAwait(continueOnCapturedContext: false);
                if (response.Content == null)
                    throw new CloudOperationException(string.Format(MsgStrings.ResponseContentNull, reqStr));

                if (Progress != null)
                    Progress.Report(new List<string> { MsgStrings.ResponseOkProgressMsg });

                cancellationToken.ThrowIfCancellationRequested();
                // The file is named <guid>.<part> inside the call's temporary folder. The
                // downloading method relies on this name.
                var resPath = Path.Combine(tempDir, typeId.ToString().ToLower() + "." + partName);

                // The body is copied to disk in 32 KiB chunks until Read returns zero. An empty
                // body therefore produces an empty file.
                await Task.Run(async () =>
                {
                    var stream = await response.Content.ReadAsStreamAsync();
                    using (var f = new FileStream(resPath, FileMode.Create, FileAccess.Write))
                    {
                        var buffer = new byte[32768];
                        int localLen = 0;
                        int fullLen = 0;
                        do
                        {
                            localLen = stream.Read(buffer, 0, buffer.Length);
                            fullLen += localLen;
                            if (localLen > 0)
                                f.Write(buffer, 0, localLen);
                        }
                        while (localLen > 0);
                    }
                }).ConfigureAwait(continueOnCapturedContext: false); // не надо в главном потоке читать, ждать завершения
                // The returned path is only valid until the calling method deletes the temporary
                // folder.
                return resPath;
            }
            finally
            {
                if (httpClient != null)
                    httpClient.Dispose();
            }
        }
    }
}
