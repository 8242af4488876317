/*
 * Exception for a failed cloud service operation, built from a message alone or from a message
 * plus the exception that caused it.
 */
using System;

namespace Elbetix.SiriusCAD.Cloud.Common
{
    /// <summary>
    /// Ошибка выполнения операции облачного сервиса.
    /// </summary>
    public class CloudOperationException : Exception
    {
        public CloudOperationException(string message)
            : base(message)
        {
        }

        public CloudOperationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
