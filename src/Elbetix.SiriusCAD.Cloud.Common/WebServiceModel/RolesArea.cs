/*
 * Describes a company's roles area: its public level, two Role sets, flags and default language,
 * plus lists of localized names and descriptions and the repositories it contains. All three lists
 * are created in the constructor and have only getters, so callers fill them in place.
 */
using System.Collections.Generic;

namespace Elbetix.SiriusCAD.Cloud.Common.WebServiceModel
{
    /// <summary>
    /// Область ролей компании.
    /// </summary>
    public class RolesArea
    {
        public RolesArea()
        {
            NameResources = new List<LocalStringItem>();
            DescResources = new List<LocalStringItem>();
            Repositories = new List<Repository>();
        }

        public int? Id { get; set; }

        public string DefaultLang { get; set; }

        public PublicLevel PublicLevel { get; set; }

        public Role ApplicableRoles { get; set; }

        public Role PublicAvailableRoles { get; set; }

        public BehaviorFlags BehaviorFlags { get; set; }

        public int? RecVersion { get; set; }

        public List<LocalStringItem> NameResources { get; }

        public List<LocalStringItem> DescResources { get; }

        public List<Repository> Repositories { get; }
    }
}
