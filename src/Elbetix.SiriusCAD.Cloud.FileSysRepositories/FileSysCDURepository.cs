/*
 * Keeps code units in a local folder as pairs of files with the same base name, a .manifest and a
 * .cdu, next to a repository.xml that describes the folder. The constructor checks the folder,
 * reads repository.xml once and keeps the result, so GetRepositoryInfoAsync does no I/O. The unit
 * methods do their file work inside Task.Run: listing parses every top-level manifest, and
 * getting, putting and deleting locate units by a lowercase type-id file name. Each failure is
 * logged. Cancellation and, where caught, argument and not-found exceptions are rethrown
 * unchanged, and any other exception is wrapped in RepositoryException.
 */
using log4net;
using Elbetix.SiriusCAD.Cloud.Client;
using Elbetix.SiriusCAD.Cloud.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.FileSysRepositories
{
    /// <summary>
    /// Каталог единиц в локальной папке.
    /// </summary>
    /// <remarks>
    /// Папка содержит описание каталога repository.xml (элемент &lt;repositoryInfo&gt;)
    /// и единицы в виде пар файлов &lt;typeId&gt;.manifest и &lt;typeId&gt;.cdu.
    /// </remarks>
    public class FileSysCDURepository : ICDURepository
    {
        /// <summary>
        /// The static initializer runs in this class, so ReflectedType is FileSysCDURepository and
        /// log entries carry that type's name.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().ReflectedType);

        /// <summary>
        /// Looked up only in the root of the repository folder.
        /// </summary>
        private const string InfoFileName = "repository.xml";

        /// <summary>
        /// Both fields are set once in the constructor. Later edits to repository.xml are not seen
        /// by this instance.
        /// </summary>
        private readonly string _repositoryDir;
        private readonly RepositoryInfo _info;

        /// <summary>
        /// Открывает каталог единиц в папке <paramref name="repositoryDir"/>.
        /// </summary>
        /// <param name="repositoryDir">Папка каталога.</param>
        public FileSysCDURepository(string repositoryDir)
        {
            // A null, empty or missing folder is refused. The folder is never created.
            if (String.IsNullOrEmpty(repositoryDir) || !Directory.Exists(repositoryDir))
            {
                throw new ArgumentException(String.Format(MsgStrings.DirectoryNotFound, repositoryDir ?? String.Empty));
            }

            var infoPath = Path.Combine(repositoryDir, InfoFileName);
            // The message names the full path, not only the file name.
            if (!File.Exists(infoPath))
            {
                throw new NotFoundException(String.Format(MsgStrings.NotFoundMsg, infoPath));
            }

            // The constructor has no try block, so an unreadable or malformed repository.xml
            // propagates as it is, not as RepositoryException.
            _info = RepositoryInfo.Load(XElement.Load(infoPath));
            _repositoryDir = repositoryDir;
            Log.DebugFormat("Открыт каталог единиц {0}: {1}", _repositoryDir, _info.Id);
        }

        /// <summary>
        /// Возвращает информацию о каталоге.
        /// </summary>
        /// <param name="cancellationToken">Токен для прерывания операции.</param>
        public Task<RepositoryInfo> GetRepositoryInfoAsync(CancellationToken cancellationToken)
        {
            // Cancellation is checked once, before the cached info is returned.
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(_info);
        }

        /// <summary>
        /// Возвращает список единиц каталога.
        /// </summary>
        /// <param name="cancellationToken">Токен для прерывания операции.</param>
        public async Task<List<CDUInfo>> EnumCodeUnitsAsync(CancellationToken cancellationToken)
        {
            try
            {
                return await Task.Run(() =>
                {
                    var result = new List<CDUInfo>();
                    // Only the top level is scanned. A matching .cdu is not checked here, so a
                    // manifest without its .cdu is still listed.
                    foreach (var manifestPath in Directory.GetFiles(_repositoryDir, "*.manifest", SearchOption.TopDirectoryOnly))
                    {
                        // Checked before each manifest, so a cancelled call stops between files
                        // and the partial list is discarded.
                        cancellationToken.ThrowIfCancellationRequested();
                        // One unreadable manifest fails the whole listing with
                        // RepositoryException. findManifest skips such files instead.
                        result.Add(CDUInfo.FromFile(manifestPath));
                    }
                    return result;
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation is kept distinct from other failures so that callers can tell the
                // two apart.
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
        /// Записывает файлы единицы в папку <paramref name="destDir"/>.
        /// </summary>
        /// <param name="cancellationToken">Токен для прерывания операции.</param>
        /// <param name="typeId">Идентификатор типа единицы.</param>
        /// <param name="destDir">Путь к папке для записи файлов единицы.</param>
        /// <param name="useExportFileName">Использовать в выходном каталоге имя, заданное в поле ExportFileName файла Manifest.</param>
        public async Task GetCodeUnitAsync(CancellationToken cancellationToken, Guid typeId, String destDir, Boolean useExportFileName)
        {
            try
            {
                // The destination must already exist. A null, empty or missing path is an
                // ArgumentException.
                if (String.IsNullOrEmpty(destDir) || !Directory.Exists(destDir))
                {
                    throw new ArgumentException(String.Format(MsgStrings.DirectoryNotFound, destDir ?? String.Empty));
                }

                await Task.Run(() =>
                {
                    // The source is found by its lowercase type-id name, the name PutCodeUnitAsync
                    // writes, and not by scanning manifest contents.
                    String manifestPath = getManifestPath(typeId);
                    String cduPath = Path.ChangeExtension(manifestPath, ".cdu");
                    if (!File.Exists(manifestPath) || !File.Exists(cduPath))
                    {
                        throw new NotFoundException(String.Format(MsgStrings.NotFoundMsg, typeId.ToString()));
                    }

                    // Scanning before the copy matters. Done afterwards, the scan could return the
                    // manifest that was just copied and the cleanup step would delete it.
                    String sameDirManifest = findManifest(destDir, typeId);

                    // This is the last cancellation point. Once copying starts, it runs to the
                    // end.
                    cancellationToken.ThrowIfCancellationRequested();

                    // The default name matches the repository's own file naming.
                    String exportFileName = typeId.ToString().ToLower();
                    if (useExportFileName)
                    {
                        // This costs one more parse of the source manifest. A failure here
                        // surfaces as RepositoryException.
                        exportFileName = CDUInfo.FromFile(manifestPath).ExportFileName;
                    }
                    // файлы единицы этого типа под тем же именем заменяются
                    String destManifestPath = Path.Combine(destDir, exportFileName + ".manifest");
                    // An existing destination file is overwritten only if it is a manifest of this
                    // same type. If another type's unit has that name, File.Copy throws and the
                    // call ends in RepositoryException.
                    Boolean replace = File.Exists(destManifestPath) && CDUInfo.FromFile(destManifestPath).TypeId == typeId;
                    // The manifest is copied before the .cdu. If the second copy fails, the new
                    // manifest is left without its .cdu.
                    File.Copy(manifestPath, destManifestPath, replace);
                    // The .cdu uses the manifest's replace flag, so an existing .cdu of that name
                    // is overwritten only when its manifest is of this type.
                    File.Copy(cduPath, Path.Combine(destDir, exportFileName + ".cdu"), replace);
                    // удалить файлы единицы этого типа, уже лежащие в папке
                    if (sameDirManifest != null && !replace)
                    {
                        // Example: the folder holds old.manifest of this type, the new files go to
                        // the type-id name, and replace is false, so old.manifest and old.cdu are
                        // removed. When replace is true nothing is removed, because the manifest
                        // found earlier may be the file that was just overwritten.
                        File.Delete(sameDirManifest);
                        // An older manifest alone is enough to trigger this. Its .cdu is deleted
                        // only if present.
                        String sameDirCdu = Path.ChangeExtension(sameDirManifest, ".cdu");
                        if (File.Exists(sameDirCdu))
                        {
                            File.Delete(sameDirCdu);
                        }
                    }
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (ArgumentException ex)
            {
                // Argument, not-found and cancellation errors are logged and rethrown as they are.
                // Only other failures are wrapped.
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
        }

        /// <summary>
        /// Записывает в каталог файлы <paramref name="typeId"/>.manifest и <paramref name="typeId"/>.cdu.
        /// </summary>
        /// <param name="cancellationToken">Токен для прерывания операции.</param>
        /// <param name="typeId">Идентификатор типа единицы.</param>
        /// <param name="srcDir">Папка с исходными файлами.</param>
        public async Task PutCodeUnitAsync(CancellationToken cancellationToken, Guid typeId, String srcDir)
        {
            try
            {
                // The source folder must exist. Its files may have any names.
                if (String.IsNullOrEmpty(srcDir) || !Directory.Exists(srcDir))
                {
                    throw new ArgumentException(String.Format(MsgStrings.DirectoryNotFound, srcDir ?? String.Empty));
                }

                await Task.Run(() =>
                {
                    // найдём в этом каталоге манифест, соответствующий требуемому типу
                    String manifestPath = findManifest(srcDir, typeId);
                    // The source manifest is found by the type id inside it, so a unit exported
                    // under an ExportFileName can be put back.
                    if (manifestPath == null)
                        throw new NotFoundException(String.Format(MsgStrings.NotFoundMsg, ".manifest"));

                    // The .cdu must lie beside the manifest with the same base name.
                    var cduPath = Path.ChangeExtension(manifestPath, ".cdu");
                    if (!File.Exists(cduPath))
                        throw new NotFoundException(String.Format(MsgStrings.NotFoundMsg, ".cdu"));

                    // Cancellation is checked once, before any file in the repository changes.
                    cancellationToken.ThrowIfCancellationRequested();

                    // The unit is always stored under the lowercase type-id name and overwrites an
                    // existing unit of that type. The manifest is written first.
                    String destManifestPath = getManifestPath(typeId);
                    File.Copy(manifestPath, destManifestPath, true);
                    File.Copy(cduPath, Path.ChangeExtension(destManifestPath, ".cdu"), true);
                }, cancellationToken).ConfigureAwait(false);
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
        }

        /// <summary>
        /// Удаляет единицу <paramref name="typeId"/> из каталога.
        /// </summary>
        /// <param name="cancellationToken">Токен для прерывания операции.</param>
        /// <param name="typeId">Идентификатор типа единицы.</param>
        public async Task DeleteCodeUnitAsync(CancellationToken cancellationToken, Guid typeId)
        {
            try
            {
                // The token only goes to Task.Run. A cancellation requested after the task starts
                // does not stop the deletion.
                await Task.Run(() =>
                {
                    String manifestPath = getManifestPath(typeId);
                    // Only the manifest has to exist. A .cdu without a manifest counts as not
                    // found.
                    if (!File.Exists(manifestPath))
                    {
                        throw new NotFoundException(String.Format(MsgStrings.NotFoundMsg, typeId.ToString()));
                    }

                    // The manifest goes first, so if deleting the .cdu fails, the unit no longer
                    // appears in EnumCodeUnitsAsync.
                    File.Delete(manifestPath);
                    String cduPath = Path.ChangeExtension(manifestPath, ".cdu");
                    if (File.Exists(cduPath))
                    {
                        File.Delete(cduPath);
                    }
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (NotFoundException ex)
            {
                // There is no ArgumentException case here because this method takes no folder
                // argument.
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
        }

        // манифест единицы типа typeId в папке dir (null, если его нет)
        private static String findManifest(String dir, Guid typeId)
        {
            // Only the top level is searched, and the first match in Directory.GetFiles order is
            // returned. Callers check that the folder exists before calling.
            foreach (String file in Directory.GetFiles(dir, "*.manifest", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    // An unreadable manifest is skipped, so one bad file does not stop the search.
                    if (CDUInfo.FromFile(file).TypeId == typeId)
                        return file;
                }
                catch
                {
                    //Ошибка чтения манифеста
                }
            }
            // Null means the folder holds no readable manifest of this type.
            return null;
        }

        private String getManifestPath(Guid typeId)
        {
            // The .cdu path is derived from this one by ChangeExtension. Example: a type id
            // 0f8fad5b-d9cb-469f-a165-70867728950e gives
            // <repositoryDir>/0f8fad5b-d9cb-469f-a165-70867728950e.manifest.
            return Path.Combine(_repositoryDir, typeId.ToString().ToLower() + ".manifest");
        }
    }
}
