using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Common.WebServiceModel
{
    /// <summary>
    /// Версия облачного сервиса.
    /// </summary>
    public class VersionInfo
    {
        public string CADLibVersion { get; set; }

        /// <summary>
        /// Читает версию из атрибута cadLibVersion элемента.
        /// </summary>
        /// <param name="element">Элемент с атрибутом cadLibVersion.</param>
        public void FromXML(XElement element)
        {
            CADLibVersion = (string)element.Attribute("cadLibVersion");
        }
    }
}
