/*
 * Holds what a signed-in user may access: identity parameters plus three lists of repositories
 * with the user's roles in each. FromXML fills these from child elements, and every part is
 * optional. A missing identityParams leaves IdentityParams null, and a missing list element leaves
 * that list unchanged. readRepositoryRoles parses each list, and readEnum turns attribute text
 * into enum values.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Common.WebServiceModel
{
    /// <summary>
    /// Ресурсы, доступные вошедшему пользователю: его параметры и доступные каталоги с ролями.
    /// </summary>
    public class AvailableResources
    {
        /// <summary>
        /// The lists are created here and have no setters, so they are never null and FromXML adds
        /// to them rather than replacing them.
        /// </summary>
        public AvailableResources()
        {
            CDURepositoryRoles = new List<RepositoryRoles>();
            FBCodedTemplateRepositoryRoles = new List<RepositoryRoles>();
            LNTemplateRepositoryRoles = new List<RepositoryRoles>();
        }

        public IdentityParams IdentityParams { get; set; }

        public List<RepositoryRoles> CDURepositoryRoles { get; }

        public List<RepositoryRoles> FBCodedTemplateRepositoryRoles { get; }

        public List<RepositoryRoles> LNTemplateRepositoryRoles { get; }

        /// <summary>
        /// Читает ресурсы из дочерних элементов &lt;identityParams&gt;, &lt;cduRepositoryRoles&gt;,
        /// &lt;fbCodedTemplateRepositoryRoles&gt;, &lt;lnTemplateRepositoryRoles&gt;.
        /// </summary>
        /// <param name="element">Элемент, содержащий описание ресурсов.</param>
        public void FromXML(XElement element)
        {
            var paramsE = element.Element("identityParams");
            if (paramsE != null)
            {
                // Missing numeric attributes become 0, missing strings stay null, and missing
                // enums take their default value.
                IdentityParams = new IdentityParams()
                {
                    IdentityKind = readEnum<IdentityKind>(paramsE, "identityKind"),
                    Id = (int?)paramsE.Attribute("id") ?? 0,
                    IdentityBehFlags = readEnum<BehaviorFlags>(paramsE, "identityBehFlags"),
                    EmployeeId = (int?)paramsE.Attribute("employeeId") ?? 0,
                    CompanyId = (int?)paramsE.Attribute("companyId") ?? 0,
                    EmployeeNickName = (string)paramsE.Attribute("employeeNickName"),
                    CompanyName = (string)paramsE.Attribute("companyName")
                };
                var rolesE = paramsE.Element("roles");
                if (rolesE != null)
                {
                    foreach (var itemE in rolesE.Elements("rolesAreaRoles"))
                    {
                        // rolesAreaId is cast to int without a fallback, so an item lacking it
                        // throws. For example, roles="CDURepoReader, InformationPresenter" maps
                        // that area to Role value 3.
                        IdentityParams.Roles.Add((int)itemE.Attribute("rolesAreaId"), readEnum<Role>(itemE, "roles"));
                    }
                }
            }

            readRepositoryRoles(element.Element("cduRepositoryRoles"), CDURepositoryRoles);
            readRepositoryRoles(element.Element("fbCodedTemplateRepositoryRoles"), FBCodedTemplateRepositoryRoles);
            readRepositoryRoles(element.Element("lnTemplateRepositoryRoles"), LNTemplateRepositoryRoles);
        }

        // <repositoryRoles roles="…"><repositoryInfo …/></repositoryRoles>
        private static void readRepositoryRoles(XElement listElement, List<RepositoryRoles> items)
        {
            if (listElement == null)
                return;
            foreach (var itemE in listElement.Elements("repositoryRoles"))
            {
                // Each repositoryRoles must contain a repositoryInfo element with an id, since
                // RepositoryInfo.Load reads the id from it without a null check.
                items.Add(new RepositoryRoles()
                {
                    RepositoryInfo = RepositoryInfo.Load(itemE.Element("repositoryInfo")),
                    Roles = readEnum<Role>(itemE, "roles")
                });
            }
        }

        /// <summary>
        /// A missing attribute gives default(T), i.e. 0. Otherwise Enum.Parse matches names
        /// case-insensitively, also accepts numbers and comma-separated flag names, and throws on
        /// an unknown name.
        /// </summary>
        private static T readEnum<T>(XElement element, string name) where T : struct
        {
            var attr = element.Attribute(name);
            return attr == null ? default(T) : Enum.Parse<T>(attr.Value, true);
        }
    }
}
