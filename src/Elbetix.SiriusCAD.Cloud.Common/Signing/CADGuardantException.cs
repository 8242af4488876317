using System;

namespace Elbetix.SiriusCAD.Cloud.Common.Signing
{
    /// <summary>
    /// Ошибка работы с ключом защиты Guardant.
    /// </summary>
    public class CADGuardantException : Exception
    {
        /// <summary>
        /// Carries only a message; no constructor takes an inner exception.
        /// </summary>
        public CADGuardantException(string message)
            : base(message)
        {
        }
    }
}
