using System;

namespace Elbetix.SiriusCAD.Cloud.Common
{
    /// <summary>
    /// Ошибка работы с каталогом (единиц, шаблонов).
    /// </summary>
    public class RepositoryException : Exception
    {
        public RepositoryException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
