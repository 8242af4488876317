/*
 * Merges several code-unit repositories, local file-system ones and cloud clients, behind one set
 * of lookup and download calls. Create asks the info service what the user may see, attaches each
 * configured local folder (pruning folders that fail to open from the user settings) and then one
 * client per cloud repository role, each through AttachRepositoryAsync. Attached repositories live
 * in four dictionaries keyed by repository id, an info map and a repository map for each location,
 * filled in pairs. The enumeration and download methods walk a snapshot from EnumRepositories,
 * local maps before cloud ones, and each public async method logs failures, rethrowing known
 * exception types and wrapping any other in RepositoryException.
 */
using Elbetix.SiriusCAD.Cloud.Client.NetClients;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using Elbetix.SiriusCAD.Cloud.FileSysRepositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    /// <summary>
    /// NOT thread-safe
    /// </summary>
    public class CDURepositoryAggregator
    {
        /// <summary>
        /// Builds and fills a new aggregator; progress and the base URI are handed to every client
        /// factory it calls. A repository id that reaches AttachRepositoryAsync twice raises
        /// ArgumentException there, which the final catch below wraps in RepositoryException, so
        /// the whole call fails instead of skipping the duplicate.
        /// </summary>
        public static async Task<CDURepositoryAggregator> Create(CancellationToken cancellationToken,
                                IProgress<List<string>> progress, string cloudBaseURI)
        {
            // This check sits outside the try, so an empty URI reaches the caller as a plain
            // ArgumentException, before any network call.
            if (String.IsNullOrEmpty(cloudBaseURI))
                throw new ArgumentException("cloudBaseURI");

            try
            {
                // Получаем список коллекций, к-ую может видеть пользователь
                var infoClient = InfoClientFactory.CreateInstance(progress, cloudBaseURI);
                var availableResources = await infoClient.GetAvailableResourcesAsync(cancellationToken).ConfigureAwait(false);

                List<string> repList;
                var indRoles = availableResources.IdentityParams.IntegralUserRoles;
                // The bitwise test passes when either flag is set in the combined role mask; a
                // user with neither gets no local repositories at all, while cloud ones are still
                // attached below.
                if ((indRoles & (UserRoles.CDURepoReader | UserRoles.InformationPresenter)) != 0)
                    repList = UserConfigStore.Create().FileSysCDURepositories;
                else
                    repList = new List<string>();

                CDURepositoryAggregator res = new CDURepositoryAggregator();

                //Подключение локальных БД
                foreach (var repositoryDir in repList)
                {
                    FileSysCDURepository cdRep = null;
                    bool fail = false;
                    // Any exception while opening the folder counts as unavailable; only
                    // construction is guarded, so a failure inside AttachRepositoryAsync still
                    // aborts Create.
                    try
                    {
                        cdRep = new FileSysCDURepository(repositoryDir);
                    }
                    catch
                    {
                        fail = true;
                    }

                    if (!fail)
                        await res.AttachRepositoryAsync(cancellationToken, cdRep).ConfigureAwait(false);
                    else
                    {
                        //Удаляем файл-коллекцию из настроек, если он недоступен
                        var conf = UserConfigStore.Create();
                        var index = conf.FileSysCDURepositories.FindIndex(x => x == repositoryDir);
                        if (index >= 0)
                            conf.FileSysCDURepositories.RemoveAt(index);
                        conf.Save();
                    }
                }

                //Подключение облачных БД
                if (availableResources != null)
                {
                    // Each role entry yields a separate client bound to that role's repository id;
                    // the location the client reports through GetRepositoryInfoAsync decides which
                    // maps it is stored in.
                    foreach (RepositoryRoles role in availableResources.CDURepositoryRoles)
                    {
                        ICDURepositoryClient subCl = CDURepositoryClientFactory.CreateInstance(progress, cloudBaseURI, role.RepositoryInfo.Id);
                        await res.AttachRepositoryAsync(cancellationToken, subCl).ConfigureAwait(false);
                    }
                }                

                return res;
            }
            catch (SecurityException ex)  // в отличие от UnauthorizedAccessException выбрасывается сразу при вызове функции
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (OperationCanceledException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (RepositoryException ex)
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
                throw new RepositoryException(ex.Message, ex);
            }
        }
        #region Data members

        public CDURepositoryAggregator()
        {
        }

        /// <summary>
        /// Local and cloud repositories are kept apart, each location with an info map and a
        /// repository map under the same id; AttachRepositoryAsync adds to both maps of one
        /// location inside one lock, so their key sets match.
        /// </summary>
        readonly Dictionary<Guid, RepositoryInfo> _localInfoDict = new Dictionary<Guid, RepositoryInfo>();
        readonly Dictionary<Guid, RepositoryInfo> _cloudInfoDict = new Dictionary<Guid, RepositoryInfo>();
        readonly Dictionary<Guid, ICDURepository> _localRepDict = new Dictionary<Guid, ICDURepository>();
        readonly Dictionary<Guid, ICDURepository> _cloudRepDict = new Dictionary<Guid, ICDURepository>();
        #endregion Data members


        #region ICDURepository
        /// <summary>
        /// Thread-safety
        /// </summary>
        public List<ICDURepository> EnumRepositories()
        {
            var res = new List<ICDURepository>();
            // Copies the attached repositories into a new list under the lock, local before cloud,
            // so callers can await each entry without holding the lock or seeing later
            // attachments.
            lock (this)
            {
                foreach (var pair in this._localInfoDict)
                {
                    ICDURepository rep;
                    // Walks the info map and picks the matching repository, so only ids present in
                    // both maps of a location are returned.
                    if (_localRepDict.TryGetValue(pair.Value.Id, out rep))
                        res.Add(rep);
                }
                foreach (var pair in this._cloudInfoDict)
                {
                    ICDURepository rep;
                    if (_cloudRepDict.TryGetValue(pair.Value.Id, out rep))
                        res.Add(rep);
                }
            }

            return res;
        }

        /// <summary>
        /// Thread-safety
        /// </summary>
        public List<RepositoryInfo> EnumRepositoryInfo()
        {
            // Returns the stored info objects themselves, local ones first, in a new list.
            var res = new List<RepositoryInfo>();
            lock (this)
            {
                foreach (var pair in this._localInfoDict)
                    res.Add(pair.Value);
                foreach (var pair in this._cloudInfoDict)
                    res.Add(pair.Value);
            }
            return res;
        }

        /// <summary>
        /// Thread-safety
        /// </summary>
        public ICDURepository GetRepository(Guid repositoryId)
        {
            // Local repositories are checked first; an id found in neither map gives null rather
            // than an exception.
            ICDURepository rep = null;
            if (_localRepDict.TryGetValue(repositoryId, out rep) ||
                _cloudRepDict.TryGetValue(repositoryId, out rep))
                return rep;
            return null;
        }

        /// <summary>
        /// Thread-safety
        /// </summary>
        public RepositoryInfo GetRepositoryInfo(Guid repositoryId)
        {
            // Same lookup order as GetRepository, returning the info captured when the repository
            // was attached; null for an unknown id.
            RepositoryInfo info = null;
            if (_localInfoDict.TryGetValue(repositoryId, out info) ||
                _cloudInfoDict.TryGetValue(repositoryId, out info))
                return info;
            return null;
        }
        #endregion ICDURepository

        /// <summary>
        /// Registers a repository under the id and location it reports about itself. A null
        /// repository, an id already attached, or a location other than Local or Cloud raises
        /// ArgumentException, which is logged and rethrown unchanged.
        /// </summary>
        public async Task AttachRepositoryAsync(CancellationToken cancellationToken, ICDURepository repository)
        {
            try
            {
                if (repository == null)
                    throw new ArgumentException("repository");

                // The info is fetched before taking the lock because a lock statement cannot
                // contain an await.
                var info = await repository.GetRepositoryInfoAsync(cancellationToken).ConfigureAwait(false);
                lock (this)
                {
                    // An id already attached in either location is refused; since each location's
                    // two maps share keys, checking one map per location covers both.
                    if (_localRepDict.ContainsKey(info.Id) || _cloudInfoDict.ContainsKey(info.Id))
                        throw new ArgumentException(String.Format(MsgStrings.RepositoryAttached, info.Name));

                    if (RepositoryLocation.Local == info.RepositoryLocation)
                    {
                        _localRepDict.Add(info.Id, repository);
                        _localInfoDict.Add(info.Id, info);
                    }
                    else if (RepositoryLocation.Cloud == info.RepositoryLocation)
                    {
                        _cloudRepDict.Add(info.Id, repository);
                        _cloudInfoDict.Add(info.Id, info);
                    }
                    else
                        throw new ArgumentException(MsgStrings.RepositoryTypeNotSupport);
                }
            }
            catch (ArgumentException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (SecurityException ex)  // в отличие от UnauthorizedAccessException выбрасывается сразу при вызове функции
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (OperationCanceledException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (RepositoryException ex)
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
                throw new RepositoryException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Hint: in cured repository doesn't find CDU's with the same TypeId in different repositories.
        /// these CDU's contain copies of mechatronic functional-block collection elements.
        /// </summary>
        /// <returns></returns>
        public async Task<List<CDUInfo>> EnumCodeUnitsAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Keeps only the first unit seen for each TypeId across repositories in snapshot
                // order. Example: a local repository listing types A and B and a cloud one listing
                // B and C give A, B from the local one, and C. The Exists check scans the growing
                // result, so the cost grows with the square of the unit count.
                List<CDUInfo> res = new List<CDUInfo>();
                List<ICDURepository> repList = EnumRepositories();
                foreach (var rep in repList)
                {
                    // Cancellation is checked between repositories as well as being passed into
                    // each call.
                    cancellationToken.ThrowIfCancellationRequested();
                    List<CDUInfo> sublist = await rep.EnumCodeUnitsAsync(cancellationToken).ConfigureAwait(false);
                    foreach (var info in sublist)
                        if (!res.Exists(x => x.TypeId == info.TypeId))
                            res.Add(info);
                }

                return res;
            }
            catch (SecurityException ex)  // в отличие от UnauthorizedAccessException выбрасывается сразу при вызове функции
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (OperationCanceledException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (RepositoryException ex)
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
                throw new RepositoryException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Return's list of RepositoryInfo containing CDU's with specified by typeId function-block Id.
        /// </summary>
        public async Task<List<RepositoryInfo>> EnumSimilarAsync(CancellationToken cancellationToken, Guid typeId)
        {
            try
            {
                // Lists the info of every repository holding at least one unit with the given
                // TypeId, in snapshot order; each repository's full unit list is fetched to
                // decide.
                List<RepositoryInfo> res = new List<RepositoryInfo>();
                List<ICDURepository> repList = EnumRepositories();
                foreach (var rep in repList)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    List<CDUInfo> cduList = await rep.EnumCodeUnitsAsync(cancellationToken).ConfigureAwait(false);
                    if (cduList.Exists(x => x.TypeId == typeId))
                    {
                        // The info is requested from the repository again here rather than read
                        // from the stored maps.
                        RepositoryInfo info = await rep.GetRepositoryInfoAsync(cancellationToken).ConfigureAwait(false);
                        res.Add(info);
                    }
                }

                return res;
            }
            catch (SecurityException ex)  // в отличие от UnauthorizedAccessException выбрасывается сразу при вызове функции
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (OperationCanceledException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (RepositoryException ex)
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
                throw new RepositoryException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Если такая CDU есть в нескольких репозиториях, загрузка будет такой, какой ответит первый репозиторий в списке.
        /// destDir - должен существовать
        /// </summary>
        public async Task GetCodeUnitAsync(CancellationToken cancellationToken, Guid typeId, string destDir,
            bool useExportFileName)
        {
            try
            {
                // destDir must already exist; a null or missing directory is reported with its
                // text, or an empty string for null.
                if (String.IsNullOrEmpty(destDir) || !System.IO.Directory.Exists(destDir))
                    throw new ArgumentException(String.Format(MsgStrings.DirectoryNotFound, destDir ?? String.Empty));

                List<ICDURepository> repList = EnumRepositories();
                foreach (var rep in repList)
                {
                    // A repository lacking the unit throws NotFoundException and the next one is
                    // tried; any other exception leaves the loop for the handlers below, so later
                    // repositories are not tried.
                    try
                    {
                        await rep.GetCodeUnitAsync(cancellationToken, typeId, destDir, useExportFileName).ConfigureAwait(false);
                        return; //главный выход
                    }
                    catch (NotFoundException)
                    {
                    }
                }

                // Reached only when every attached repository reported NotFoundException, or when
                // none is attached.
                throw new NotFoundException(String.Format(MsgStrings.NotFoundMsg, typeId.ToString()));
            }
            catch (ArgumentException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (SecurityException ex)  // в отличие от UnauthorizedAccessException выбрасывается сразу при вызове функции
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (OperationCanceledException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (NotFoundException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (RepositoryException ex)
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
                throw new RepositoryException(ex.Message, ex);
            }
        }

        /// <summary>
        /// destDir - должен существовать
        /// </summary>
        public async Task GetCodeUnitCollectionAsync(CancellationToken cancellationToken,
                                IEnumerable<Guid> typeIdList, string destDir, bool useExportFileName)
        {
            try
            {
                // Both arguments are validated before any download starts; these
                // ArgumentExceptions are logged and rethrown unchanged.
                if (typeIdList == null)
                    throw new ArgumentException("typeIdList");
                if (String.IsNullOrEmpty(destDir) || !System.IO.Directory.Exists(destDir))
                    throw new ArgumentException(String.Format(MsgStrings.DirectoryNotFound, destDir ?? String.Empty));

                // An empty list returns without touching any repository.
                if (typeIdList.Count() == 0)
                    return;

                // Units are fetched one at a time in list order through GetCodeUnitAsync; the
                // first missing TypeId throws NotFoundException and stops the batch, and nothing
                // done for earlier units is rolled back.
                foreach (var typeId in typeIdList)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await GetCodeUnitAsync(cancellationToken, typeId, destDir, useExportFileName).ConfigureAwait(false);
                }
            }
            catch (ArgumentException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (SecurityException ex)  // в отличие от UnauthorizedAccessException выбрасывается сразу при вызове функции
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (OperationCanceledException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (NotFoundException ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (RepositoryException ex)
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
                throw new RepositoryException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Shared logger used by every handler in this class.
        /// </summary>
        readonly static log4net.ILog Log =
                log4net.LogManager.GetLogger("Elbetix.SiriusCAD.Cloud.Client.CDURepositoryAggregator");
    }
}
