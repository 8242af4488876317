using System.IO;

namespace Elbetix.SiriusCAD.Cloud.Common
{
    /// <summary>
    /// Входной файл, передаваемый генератору кода.
    /// </summary>
    public class InputFileDescr
    {
        private readonly string _baseDir;

        /// <summary>
        /// Создаёт описание входного файла.
        /// </summary>
        /// <param name="baseDir">Папка проекта, относительно которой задаётся имя файла.</param>
        /// <param name="filePath">Путь к файлу.</param>
        public InputFileDescr(string baseDir, string filePath)
        {
            _baseDir = baseDir;
            FilePath = filePath;
        }

        /// <summary>
        /// Путь к файлу.
        /// </summary>
        public string FilePath { get; }

        /// <summary>
        /// Возвращает имя файла для передачи: путь относительно папки проекта с разделителями '/'.
        /// </summary>
        public string GetName()
        {
            return Path.GetRelativePath(_baseDir, FilePath).Replace(Path.DirectorySeparatorChar, '/');
        }
    }
}
