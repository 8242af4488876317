/*
 * A single localized string, read from and written to a <local> element whose text is the value
 * and whose id, lang and recVersion are attributes. Identity uses both methods for nickname and
 * property resources.
 */
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Common.WebServiceModel
{
    /// <summary>
    /// Строка на одном из языков.
    /// </summary>
    public class LocalStringItem
    {
        public int? Id { get; set; }

        public string Lang { get; set; }

        public string Value { get; set; }

        public int? RecVersion { get; set; }

        // <local id="…" lang="…" recVersion="…">значение</local>
        internal void FromXML(XElement element)
        {
            Id = (int?)element.Attribute("id");
            Lang = (string)element.Attribute("lang");
            Value = element.Value;
            RecVersion = (int?)element.Attribute("recVersion");
        }

        internal XElement ToXML()
        {
            // A null Value adds no content, so the element is empty and FromXML reads Value back
            // as an empty string, not null.
            var element = new XElement("local", Value);
            element.SetAttributeValue("id", Id);
            element.SetAttributeValue("lang", Lang);
            element.SetAttributeValue("recVersion", RecVersion);
            return element;
        }
    }
}
