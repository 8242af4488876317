using System;

namespace Elbetix.SiriusCAD.Cloud.Common
{
    /// <summary>
    /// Ошибка, относящаяся к элементу проекта.
    /// </summary>
    public class ProjectItemException : Exception
    {
        /// <summary>
        /// Создаёт исключение.
        /// </summary>
        /// <param name="message">Текст ошибки.</param>
        /// <param name="itemName">Имя элемента проекта, к которому относится ошибка.</param>
        public ProjectItemException(string message, string itemName)
            : base(message)
        {
            ItemName = itemName;
        }

        /// <summary>
        /// Имя элемента проекта, к которому относится ошибка.
        /// </summary>
        public string ItemName { get; }
    }
}
