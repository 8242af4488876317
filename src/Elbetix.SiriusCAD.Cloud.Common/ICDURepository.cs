using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Common
{
    /// <summary>
    /// Каталог единиц (на сервере или в локальной папке).
    /// </summary>
    public interface ICDURepository
    {
        /// <summary>
        /// Получение информации о каталоге.
        /// </summary>
        /// <param name="cancellationToken">Токен для прерывания операции.</param>
        Task<RepositoryInfo> GetRepositoryInfoAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Возвращает список единиц каталога.
        /// </summary>
        /// <param name="cancellationToken">Токен для прерывания операции.</param>
        Task<List<CDUInfo>> EnumCodeUnitsAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Записывает файлы единицы в папку <paramref name="destDir"/>.
        /// </summary>
        /// <param name="cancellationToken">Токен для прерывания операции.</param>
        /// <param name="typeId">Идентификатор типа единицы.</param>
        /// <param name="destDir">Путь к папке для записи файлов единицы.</param>
        /// <param name="useExportFileName">Использовать в выходном каталоге имя, заданное в поле ExportFileName файла Manifest.</param>
        Task GetCodeUnitAsync(CancellationToken cancellationToken, Guid typeId, string destDir, bool useExportFileName);

        /// <summary>
        /// Записывает в каталог файлы .manifest и .cdu единицы <paramref name="typeId"/> из папки <paramref name="srcDir"/>.
        /// </summary>
        /// <param name="cancellationToken">Токен для прерывания операции.</param>
        /// <param name="typeId">Идентификатор типа единицы.</param>
        /// <param name="srcDir">Папка с исходными файлами.</param>
        Task PutCodeUnitAsync(CancellationToken cancellationToken, Guid typeId, string srcDir);

        /// <summary>
        /// Удаляет единицу <paramref name="typeId"/> из каталога.
        /// </summary>
        /// <param name="cancellationToken">Токен для прерывания операции.</param>
        /// <param name="typeId">Идентификатор типа единицы.</param>
        Task DeleteCodeUnitAsync(CancellationToken cancellationToken, Guid typeId);
    }
}
