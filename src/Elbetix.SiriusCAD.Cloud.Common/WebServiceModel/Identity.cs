/*
 * Converts a company user between its object form and an <identity> XML element. FromXML reads the
 * scalar attributes first, then the optional employee, account and license children with their
 * nested lists, and adds each identityRoles entry to Roles keyed by its rolesAreaId. ToXML writes
 * the same shape back, so the two round-trip. An absent nullable attribute reads as null and is
 * omitted on write, because SetAttributeValue removes an attribute whose value is null. Roles is
 * created once in the constructor and FromXML only adds to it, so FromXML expects a fresh
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Common.WebServiceModel
{
    /// <summary>
    /// Пользователь (учётная запись сотрудника компании).
    /// </summary>
    /// <remarks>
    /// XML (элемент &lt;identity&gt; файла Identities.xml): скалярные свойства записываются атрибутами,
    /// вложенные объекты элементами &lt;employee&gt;, &lt;account&gt;, &lt;license&gt;,
    /// роли элементом &lt;roles&gt; с элементами &lt;identityRoles rolesAreaId="…"&gt;.
    /// </remarks>
    public class Identity
    {
        /// <summary>
        /// Roles is the only member set here; Employee, Account and License stay null until FromXML
        /// or a caller assigns them.
        /// </summary>
        public Identity()
        {
            Roles = new Dictionary<int, IdentityRoles>();
        }

        public int? Id { get; set; }

        public int CompanyId { get; set; }

        public BehaviorFlags BehaviorFlags { get; set; }

        public Employee Employee { get; set; }

        public Account Account { get; set; }

        public License License { get; set; }

        public uint? GuardKeyId { get; set; }

        public int? RecVersion { get; set; }

        /// <summary>
        /// Роли пользователя по идентификаторам областей ролей.
        /// </summary>
        public Dictionary<int, IdentityRoles> Roles { get; }

        /// <summary>
        /// Читает пользователя из элемента &lt;identity&gt;.
        /// </summary>
        /// <param name="element">Элемент &lt;identity&gt;.</param>
        public void FromXML(XElement element)
        {
            Id = (int?)element.Attribute("id");
            // A missing companyId falls back to 0 because CompanyId is not nullable; a non-numeric
            // value throws FormatException.
            CompanyId = (int?)element.Attribute("companyId") ?? 0;
            // Enum attributes go through readEnum, so a missing attribute gives the enum's zero
            // value, and names are matched case-insensitively.
            BehaviorFlags = readEnum<BehaviorFlags>(element, "behaviorFlags");
            GuardKeyId = (uint?)element.Attribute("guardKeyId");
            RecVersion = (int?)element.Attribute("recVersion");

            var employeeE = element.Element("employee");
            if (employeeE != null)
            {
                Employee = new Employee()
                {
                    Id = (int?)employeeE.Attribute("id"),
                    DefaultLang = (string)employeeE.Attribute("defaultLang"),
                    RecVersion = (int?)employeeE.Attribute("recVersion")
                };
                // Both resource lists are optional on read, though ToXML always writes them,
                // possibly empty.
                var nickNamesE = employeeE.Element("nickNameResources");
                if (nickNamesE != null)
                {
                    foreach (var itemE in nickNamesE.Elements("local"))
                    {
                        var item = new LocalStringItem();
                        item.FromXML(itemE);
                        Employee.NickNameResources.Add(item);
                    }
                }
                var propsE = employeeE.Element("propResources");
                if (propsE != null)
                {
                    foreach (var itemE in propsE.Elements("local"))
                    {
                        // PropertyKey is set here because LocalStringItem.FromXML reads only id,
                        // lang, recVersion and the text.
                        var item = new LocalPropertyItem() { PropertyKey = (string)itemE.Attribute("propertyKey") };
                        item.FromXML(itemE);
                        Employee.PropResources.Add(item);
                    }
                }
            }

            var accountE = element.Element("account");
            if (accountE != null)
            {
                Account = new Account()
                {
                    Id = (int?)accountE.Attribute("id"),
                    Login = (string)accountE.Attribute("login"),
                    Password = (string)accountE.Attribute("password"),
                    RecVersion = (int?)accountE.Attribute("recVersion")
                };
            }

            var licenseE = element.Element("license");
            if (licenseE != null)
            {
                License = new License()
                {
                    Id = (int?)licenseE.Attribute("id"),
                    EmployeeId = (int?)licenseE.Attribute("employeeId"),
                    RecVersion = (int?)licenseE.Attribute("recVersion")
                };
                var segmentsE = licenseE.Element("licenseSegments");
                if (segmentsE != null)
                {
                    foreach (var segmentE in segmentsE.Elements("licenseSegment"))
                    {
                        License.LicenseSegments.Add(new LicenseSegment()
                        {
                            Id = (int?)segmentE.Attribute("id"),
                            BeginFrom = (DateTime?)segmentE.Attribute("beginFrom"),
                            Duration = (int?)segmentE.Attribute("duration") ?? 0,
                            Phase = readEnum<LicenseSegmentPhase>(segmentE, "phase"),
                            RecVersion = (int?)segmentE.Attribute("recVersion")
                        });
                    }
                }
            }

            var rolesE = element.Element("roles");
            if (rolesE != null)
            {
                foreach (var itemE in rolesE.Elements("identityRoles"))
                {
                    var roles = new IdentityRoles()
                    {
                        Id = (int?)itemE.Attribute("id"),
                        Roles = readEnum<Role>(itemE, "roles"),
                        RecVersion = (int?)itemE.Attribute("recVersion")
                    };
                    // The explicit int conversion throws ArgumentNullException when rolesAreaId is
                    // missing. Dictionary.Add throws ArgumentException when an area id repeats or
                    // is already in Roles, for example from an earlier FromXML call on this
                    // instance.
                    Roles.Add((int)itemE.Attribute("rolesAreaId"), roles);
                }
            }
        }

        /// <summary>
        /// Записывает пользователя в (пустой) элемент &lt;identity&gt;.
        /// </summary>
        /// <param name="element">Элемент &lt;identity&gt;.</param>
        public void ToXML(XElement element)
        {
            // A null value removes the attribute instead of writing an empty one, so an identity
            // whose Id is null gets no id attribute and reads back as null.
            element.SetAttributeValue("id", Id);
            element.SetAttributeValue("companyId", CompanyId);
            // The enum is written with ToString, which gives a name, comma-separated names or a
            // number; Enum.Parse in readEnum accepts each of these back.
            element.SetAttributeValue("behaviorFlags", BehaviorFlags);
            element.SetAttributeValue("guardKeyId", GuardKeyId);
            element.SetAttributeValue("recVersion", RecVersion);

            // Children are appended, not replaced, so the target must be empty. On an element that
            // already has children, FromXML would read only the first employee, account or license
            // child.
            if (Employee != null)
            {
                var employeeE = new XElement("employee");
                employeeE.SetAttributeValue("id", Employee.Id);
                employeeE.SetAttributeValue("defaultLang", Employee.DefaultLang);
                employeeE.SetAttributeValue("recVersion", Employee.RecVersion);
                var nickNamesE = new XElement("nickNameResources");
                foreach (var item in Employee.NickNameResources)
                {
                    nickNamesE.Add(item.ToXML());
                }
                employeeE.Add(nickNamesE);
                var propsE = new XElement("propResources");
                foreach (var item in Employee.PropResources)
                {
                    var itemE = item.ToXML();
                    // propertyKey is added after LocalStringItem.ToXML, which writes only the base
                    // fields.
                    itemE.SetAttributeValue("propertyKey", item.PropertyKey);
                    propsE.Add(itemE);
                }
                employeeE.Add(propsE);
                element.Add(employeeE);
            }

            if (Account != null)
            {
                var accountE = new XElement("account");
                accountE.SetAttributeValue("id", Account.Id);
                accountE.SetAttributeValue("login", Account.Login);
                accountE.SetAttributeValue("password", Account.Password);
                accountE.SetAttributeValue("recVersion", Account.RecVersion);
                element.Add(accountE);
            }

            if (License != null)
            {
                var licenseE = new XElement("license");
                licenseE.SetAttributeValue("id", License.Id);
                licenseE.SetAttributeValue("employeeId", License.EmployeeId);
                licenseE.SetAttributeValue("recVersion", License.RecVersion);
                var segmentsE = new XElement("licenseSegments");
                foreach (var segment in License.LicenseSegments)
                {
                    var segmentE = new XElement("licenseSegment");
                    segmentE.SetAttributeValue("id", segment.Id);
                    // A DateTime goes through XmlConvert in round-trip form, which matches the
                    // DateTime? conversion that FromXML uses.
                    segmentE.SetAttributeValue("beginFrom", segment.BeginFrom);
                    segmentE.SetAttributeValue("duration", segment.Duration);
                    segmentE.SetAttributeValue("phase", segment.Phase);
                    segmentE.SetAttributeValue("recVersion", segment.RecVersion);
                    segmentsE.Add(segmentE);
                }
                licenseE.Add(segmentsE);
                element.Add(licenseE);
            }

            // The roles element is written even when Roles is empty. Entries follow the
            // dictionary's enumeration order, with each key written as rolesAreaId.
            var rolesE = new XElement("roles");
            foreach (var kvp in Roles)
            {
                var itemE = new XElement("identityRoles");
                itemE.SetAttributeValue("rolesAreaId", kvp.Key);
                itemE.SetAttributeValue("id", kvp.Value.Id);
                itemE.SetAttributeValue("roles", kvp.Value.Roles);
                itemE.SetAttributeValue("recVersion", kvp.Value.RecVersion);
                rolesE.Add(itemE);
            }
            element.Add(rolesE);
        }

        /// <summary>
        /// Returns default(T), the zero value, when the attribute is absent. Otherwise Enum.Parse
        /// ignores case and throws ArgumentException for an empty or unknown name. Example: a
        /// missing phase attribute gives the LicenseSegmentPhase whose value is 0.
        /// </summary>
        private static T readEnum<T>(XElement element, string name) where T : struct
        {
            var attr = element.Attribute(name);
            return attr == null ? default(T) : Enum.Parse<T>(attr.Value, true);
        }
    }
}
