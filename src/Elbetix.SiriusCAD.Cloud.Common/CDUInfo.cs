using System;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Common
{
    /// <summary>
    /// Информация о единице из её файла .manifest.
    /// </summary>
    public class CDUInfo
    {
        private CDUInfo(Guid typeId, string exportFileName)
        {
            TypeId = typeId;
            ExportFileName = exportFileName;
        }

        /// <summary>
        /// Идентификатор типа единицы (атрибут typeId).
        /// </summary>
        public Guid TypeId { get; }

        /// <summary>
        /// Имя файлов единицы при выгрузке (атрибут exportFileName; если его нет, идентификатор типа).
        /// </summary>
        public string ExportFileName { get; }

        /// <summary>
        /// Читает информацию о единице из корневого элемента &lt;manifest&gt;.
        /// </summary>
        /// <param name="element">Элемент &lt;manifest&gt;.</param>
        public static CDUInfo FromXML(XElement element)
        {
            var typeId = (Guid)element.Attribute("typeId");
            var exportFileName = (string)element.Attribute("exportFileName") ?? typeId.ToString("D");
            return new CDUInfo(typeId, exportFileName);
        }

        /// <summary>
        /// Читает информацию о единице из файла .manifest.
        /// </summary>
        /// <param name="path">Путь к файлу .manifest.</param>
        public static CDUInfo FromFile(string path)
        {
            return FromXML(XElement.Load(path));
        }
    }
}
