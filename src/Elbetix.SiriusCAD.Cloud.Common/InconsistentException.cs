using System;

namespace Elbetix.SiriusCAD.Cloud.Common
{
    /// <summary>
    /// Данные объекта несогласованы (HTTP 422).
    /// </summary>
    public class InconsistentException : Exception
    {
        public InconsistentException(string message)
            : base(message)
        {
        }
    }
}
