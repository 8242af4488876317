/*
 * Describes a catalog record of a roles area: Guid id, interface kind, flags, default language and
 * lists of localized names and descriptions. Both lists are created in the constructor and have
 * only getters, so callers fill them in place.
 */
using System;
using System.Collections.Generic;

namespace Elbetix.SiriusCAD.Cloud.Common.WebServiceModel
{
    /// <summary>
    /// Каталог области ролей.
    /// </summary>
    public class Repository
    {
        public Repository()
        {
            NameResources = new List<LocalStringItem>();
            DescResources = new List<LocalStringItem>();
        }

        public Guid Id { get; set; }

        public ReposInterface ReposInterface { get; set; }

        public BehaviorFlags BehaviorFlags { get; set; }

        public string DefaultLang { get; set; }

        public int? RecVersion { get; set; }

        public List<LocalStringItem> NameResources { get; }

        public List<LocalStringItem> DescResources { get; }
    }
}
