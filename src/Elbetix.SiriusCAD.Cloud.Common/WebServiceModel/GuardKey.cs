using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Common.WebServiceModel
{
    /// <summary>
    /// Запись о ключе защиты.
    /// </summary>
    public class GuardKey
    {
        public uint Id { get; set; }

        public int? IdentityId { get; set; }

        public int? RecVersion { get; set; }

        /// <summary>
        /// Читает запись из элемента &lt;guardKey id="…" identityId="…" recVersion="…"/&gt;.
        /// </summary>
        /// <param name="element">Элемент &lt;guardKey&gt;.</param>
        public void FromXML(XElement element)
        {
            Id = (uint)element.Attribute("id");
            IdentityId = (int?)element.Attribute("identityId");
            RecVersion = (int?)element.Attribute("recVersion");
        }
    }
}
