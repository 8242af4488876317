using System.Collections.Generic;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Common.WebServiceModel
{
    /// <summary>
    /// Сообщения о ходе выполнения операции.
    /// </summary>
    public class Progress
    {
        public Progress()
        {
            Items = new List<string>();
        }

        /// <summary>
        /// Сообщения.
        /// </summary>
        public List<string> Items { get; }

        /// <summary>
        /// Читает сообщения из дочерних элементов &lt;item&gt;.
        /// </summary>
        /// <param name="element">Элемент с дочерними элементами &lt;item&gt;.</param>
        public void FromXML(XElement element)
        {
            foreach (var itemE in element.Elements("item"))
            {
                Items.Add(itemE.Value);
            }
        }
    }
}
