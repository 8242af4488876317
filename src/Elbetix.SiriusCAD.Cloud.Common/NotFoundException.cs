using System;

namespace Elbetix.SiriusCAD.Cloud.Common
{
    /// <summary>
    /// Объект не найден (HTTP 404).
    /// </summary>
    public class NotFoundException : Exception
    {
        public NotFoundException(string message)
            : base(message)
        {
        }
    }
}
