using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Common
{
    /// <summary>
    /// Пространства имён XML файлов SCL (IEC 61850-6).
    /// </summary>
    public static class SclNs
    {
        /// <summary>
        /// Пространство имён SCL.
        /// </summary>
        public static readonly XNamespace scl = "http://www.iec.ch/61850/2003/SCL";
    }
}
