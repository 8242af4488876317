using System;

namespace Elbetix.SiriusCAD.Cloud.Common
{
    /// <summary>
    /// Объект изменён другим пользователем: версия записи устарела (HTTP 409).
    /// </summary>
    public class ObjectExpiredException : Exception
    {
        public ObjectExpiredException(string message)
            : base(message)
        {
        }
    }
}
