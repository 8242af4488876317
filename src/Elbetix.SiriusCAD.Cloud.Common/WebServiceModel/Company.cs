/*
 * Company record stored as a company element, read by FromXML and written by ToXML. Scalars map to
 * attributes. Localized names, properties and roles areas, each area with its own repositories,
 * map to nested elements through the private read/write helper pairs. Both directions use the same
 * element and attribute names, so writing and reading back gives the same values. Missing
 * attributes read as null for nullable ids and versions, 0 for quotas and the default value for
 * enums.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Common.WebServiceModel
{
    /// <summary>
    /// Компания.
    /// </summary>
    /// <remarks>
    /// XML (элемент &lt;company&gt; файла companies.xml): скалярные свойства записываются атрибутами,
    /// коллекции вложенными элементами &lt;nameResources&gt;, &lt;propResources&gt;, &lt;rolesAreas&gt;.
    /// </remarks>
    public class Company
    {
        /// <summary>
        /// Collections are created here and have no setters, so they are never null and FromXML
        /// appends to them.
        /// </summary>
        public Company()
        {
            NameResources = new List<LocalStringItem>();
            PropResources = new List<LocalPropertyItem>();
            RolesAreas = new List<RolesArea>();
        }

        public int? Id { get; set; }

        public PublicLevel PublicLevel { get; set; }

        public string DefaultLang { get; set; }

        public int QuotaMaxReposCDU { get; set; }

        public int QuotaMaxTotalCDU { get; set; }

        public BehaviorFlags BehaviorFlags { get; set; }

        public int? RecVersion { get; set; }

        public List<LocalStringItem> NameResources { get; }

        public List<LocalPropertyItem> PropResources { get; }

        public List<RolesArea> RolesAreas { get; }

        /// <summary>
        /// Читает компанию из элемента &lt;company&gt;.
        /// </summary>
        /// <param name="element">Элемент &lt;company&gt;.</param>
        public void FromXML(XElement element)
        {
            Id = (int?)element.Attribute("id");
            PublicLevel = readEnum<PublicLevel>(element, "publicLevel");
            DefaultLang = (string)element.Attribute("defaultLang");
            QuotaMaxReposCDU = (int?)element.Attribute("quotaMaxReposCDU") ?? 0;
            QuotaMaxTotalCDU = (int?)element.Attribute("quotaMaxTotalCDU") ?? 0;
            BehaviorFlags = readEnum<BehaviorFlags>(element, "behaviorFlags");
            RecVersion = (int?)element.Attribute("recVersion");

            readStrings(element.Element("nameResources"), NameResources);

            var propsE = element.Element("propResources");
            if (propsE != null)
            {
                foreach (var itemE in propsE.Elements("local"))
                {
                    // propertyKey is read here at the company level, before item.FromXML, matching
                    // ToXML, which writes it after item.ToXML.
                    var item = new LocalPropertyItem() { PropertyKey = (string)itemE.Attribute("propertyKey") };
                    item.FromXML(itemE);
                    PropResources.Add(item);
                }
            }

            var rolesAreasE = element.Element("rolesAreas");
            if (rolesAreasE != null)
            {
                // Only children named rolesArea are read; any other child is skipped.
                foreach (var raE in rolesAreasE.Elements("rolesArea"))
                {
                    RolesAreas.Add(readRolesArea(raE));
                }
            }
        }

        /// <summary>
        /// Записывает компанию в (пустой) элемент &lt;company&gt;.
        /// </summary>
        /// <param name="element">Элемент &lt;company&gt;.</param>
        public void ToXML(XElement element)
        {
            // SetAttributeValue with a null value writes no attribute, so a null Id, DefaultLang
            // or RecVersion is left out and FromXML reads it back as null.
            element.SetAttributeValue("id", Id);
            // Enums are written by name, e.g. PublicLevel.None as "None", which readEnum parses
            // back.
            element.SetAttributeValue("publicLevel", PublicLevel);
            element.SetAttributeValue("defaultLang", DefaultLang);
            element.SetAttributeValue("quotaMaxReposCDU", QuotaMaxReposCDU);
            element.SetAttributeValue("quotaMaxTotalCDU", QuotaMaxTotalCDU);
            element.SetAttributeValue("behaviorFlags", BehaviorFlags);
            element.SetAttributeValue("recVersion", RecVersion);

            // Every collection element is written even when its list is empty, and each is
            // appended after any children the element already has.
            element.Add(writeStrings("nameResources", NameResources));

            var propsE = new XElement("propResources");
            foreach (var item in PropResources)
            {
                var itemE = item.ToXML();
                // Set after item.ToXML, so it replaces any propertyKey that method may have
                // produced.
                itemE.SetAttributeValue("propertyKey", item.PropertyKey);
                propsE.Add(itemE);
            }
            element.Add(propsE);

            var rolesAreasE = new XElement("rolesAreas");
            foreach (var ra in RolesAreas)
            {
                rolesAreasE.Add(writeRolesArea(ra));
            }
            element.Add(rolesAreasE);
        }

        /// <summary>
        /// Builds a RolesArea from a rolesArea element, including its name and description strings
        /// and each nested repository. A missing repositories element adds no repositories.
        /// </summary>
        private static RolesArea readRolesArea(XElement element)
        {
            var ra = new RolesArea()
            {
                Id = (int?)element.Attribute("id"),
                DefaultLang = (string)element.Attribute("defaultLang"),
                PublicLevel = readEnum<PublicLevel>(element, "publicLevel"),
                ApplicableRoles = readEnum<Role>(element, "applicableRoles"),
                PublicAvailableRoles = readEnum<Role>(element, "publicAvailableRoles"),
                BehaviorFlags = readEnum<BehaviorFlags>(element, "behaviorFlags"),
                RecVersion = (int?)element.Attribute("recVersion")
            };
            readStrings(element.Element("nameResources"), ra.NameResources);
            readStrings(element.Element("descResources"), ra.DescResources);

            var reposE = element.Element("repositories");
            if (reposE != null)
            {
                foreach (var repoE in reposE.Elements("repository"))
                {
                    // A repository id is required: casting a missing attribute to Guid throws.
                    var repo = new Repository()
                    {
                        Id = (Guid)repoE.Attribute("id"),
                        ReposInterface = readEnum<ReposInterface>(repoE, "reposInterface"),
                        BehaviorFlags = readEnum<BehaviorFlags>(repoE, "behaviorFlags"),
                        DefaultLang = (string)repoE.Attribute("defaultLang"),
                        RecVersion = (int?)repoE.Attribute("recVersion")
                    };
                    readStrings(repoE.Element("nameResources"), repo.NameResources);
                    readStrings(repoE.Element("descResources"), repo.DescResources);
                    ra.Repositories.Add(repo);
                }
            }
            return ra;
        }

        /// <summary>
        /// Mirror of readRolesArea using the same names, so a written area reads back with the same
        /// values.
        /// </summary>
        private static XElement writeRolesArea(RolesArea ra)
        {
            var element = new XElement("rolesArea");
            element.SetAttributeValue("id", ra.Id);
            element.SetAttributeValue("defaultLang", ra.DefaultLang);
            element.SetAttributeValue("publicLevel", ra.PublicLevel);
            // Flag values are written as their names, e.g. Role 3 becomes "CDURepoReader,
            // InformationPresenter", which readEnum parses back to 3.
            element.SetAttributeValue("applicableRoles", ra.ApplicableRoles);
            element.SetAttributeValue("publicAvailableRoles", ra.PublicAvailableRoles);
            element.SetAttributeValue("behaviorFlags", ra.BehaviorFlags);
            element.SetAttributeValue("recVersion", ra.RecVersion);
            element.Add(writeStrings("nameResources", ra.NameResources));
            element.Add(writeStrings("descResources", ra.DescResources));

            var reposE = new XElement("repositories");
            foreach (var repo in ra.Repositories)
            {
                var repoE = new XElement("repository");
                repoE.SetAttributeValue("id", repo.Id);
                repoE.SetAttributeValue("reposInterface", repo.ReposInterface);
                repoE.SetAttributeValue("behaviorFlags", repo.BehaviorFlags);
                repoE.SetAttributeValue("defaultLang", repo.DefaultLang);
                repoE.SetAttributeValue("recVersion", repo.RecVersion);
                repoE.Add(writeStrings("nameResources", repo.NameResources));
                repoE.Add(writeStrings("descResources", repo.DescResources));
                reposE.Add(repoE);
            }
            element.Add(reposE);
            return element;
        }

        /// <summary>
        /// Reads each local child through LocalStringItem.FromXML. A null list element adds
        /// nothing, which lets optional resource lists be absent.
        /// </summary>
        private static void readStrings(XElement listElement, List<LocalStringItem> items)
        {
            if (listElement == null)
                return;
            foreach (var itemE in listElement.Elements("local"))
            {
                var item = new LocalStringItem();
                item.FromXML(itemE);
                items.Add(item);
            }
        }

        /// <summary>
        /// Always returns an element, empty when the list is empty, so ToXML writes every resource
        /// list.
        /// </summary>
        private static XElement writeStrings(string name, List<LocalStringItem> items)
        {
            var element = new XElement(name);
            foreach (var item in items)
            {
                element.Add(item.ToXML());
            }
            return element;
        }

        /// <summary>
        /// A missing attribute yields default(T). Present text is parsed case-insensitively by name
        /// or number, and an unrecognised name throws.
        /// </summary>
        private static T readEnum<T>(XElement element, string name) where T : struct
        {
            var attr = element.Attribute(name);
            return attr == null ? default(T) : Enum.Parse<T>(attr.Value, true);
        }
    }
}
