/*
 * An employee's license with its list of segments. The list is created in the constructor and has
 * only a getter, so callers fill it in place, as Identity.FromXML does.
 */
using System.Collections.Generic;

namespace Elbetix.SiriusCAD.Cloud.Common.WebServiceModel
{
    /// <summary>
    /// Лицензия сотрудника.
    /// </summary>
    public class License
    {
        public License()
        {
            LicenseSegments = new List<LicenseSegment>();
        }

        public int? Id { get; set; }

        public int? EmployeeId { get; set; }

        public int? RecVersion { get; set; }

        public List<LicenseSegment> LicenseSegments { get; }
    }
}
