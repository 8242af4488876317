/*
 * Holds one employee's data: nullable id and record version, a default language, and lists of
 * localized nickname strings and localized properties.
 */
using System.Collections.Generic;

namespace Elbetix.SiriusCAD.Cloud.Common.WebServiceModel
{
    /// <summary>
    /// Сотрудник.
    /// </summary>
    public class Employee
    {
        public Employee()
        {
            // Both lists start empty and have no setter, so callers add items to these instances
            // rather than assign new lists.
            NickNameResources = new List<LocalStringItem>();
            PropResources = new List<LocalPropertyItem>();
        }

        public int? Id { get; set; }

        public string DefaultLang { get; set; }

        public int? RecVersion { get; set; }

        public List<LocalStringItem> NickNameResources { get; }

        public List<LocalPropertyItem> PropResources { get; }
    }
}
