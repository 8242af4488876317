// Stand-in for the SiriusCAD cloud web service, not the real service: the first account created at start.
using System;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel;
using Elbetix.SiriusCAD.Cloud.Common;

namespace CloudServer
{
    /// <summary>
    /// Creates the first company (one roles area with one repository of each kind) and the first user,
    /// who has the roles CDURepoReader and InformationPresenter in that roles area.
    /// </summary>
    public static class FirstAccount
    {
        public const string Lang = "en";

        /// <summary>CDU repository of the first company.</summary>
        public static readonly Guid CDURepositoryId = new Guid("c0de0000-0000-4000-8000-000000000001");

        /// <summary>FB coded template repository of the first company (templates in &lt;TemplateDir&gt;/&lt;id&gt;/*.s4l).</summary>
        public static readonly Guid FBCodedTemplateRepositoryId = new Guid("fb000000-0000-4000-8000-000000000002");

        /// <summary>LN template repository of the first company (templates in &lt;TemplateDir&gt;/&lt;id&gt;/*.lnt).</summary>
        public static readonly Guid LNTemplateRepositoryId = new Guid("1e000000-0000-4000-8000-000000000003");

        /// <summary>
        /// Creates the first company and user; nothing when <paramref name="login"/> is empty.
        /// </summary>
        /// <returns>Id of the first user, or null.</returns>
        public static int? Create(DataStore data, string login, string password)
        {
            if (string.IsNullOrEmpty(login))
            {
                return null;
            }

            AmCompany company = data.SaveCompany(new AmCompany
            {
                defaultLang = Lang,
                nameResources = new[] { Text("Stand-in company") },
                propResources = new AmLocalPropertyItem[0],
                quotaMaxReposCDU = 10,
                quotaMaxTotalCDU = 1000,
                rolesAreas = new[]
                {
                    new AmRolesArea
                    {
                        defaultLang = Lang,
                        nameResources = new[] { Text("Stand-in roles area") },
                        descResources = new[] { Text("Roles area of the first account") },
                        applicableRoles = Role.CDURepoReader | Role.InformationPresenter,
                        repositories = new[]
                        {
                            Repository(CDURepositoryId, ReposInterface.CDU, "Code units", "CDU repository of the stand-in company"),
                            Repository(FBCodedTemplateRepositoryId, ReposInterface.FBCodedTemplate, "FB coded templates", "FB coded template repository of the stand-in company"),
                            Repository(LNTemplateRepositoryId, ReposInterface.LNTemplate, "LN templates", "LN template repository of the stand-in company")
                        }
                    }
                }
            });

            AmIdentity identity = data.SaveIdentity(new AmIdentity
            {
                companyId = company.id.Value,
                employee = new AmEmployee
                {
                    defaultLang = Lang,
                    nickNameResources = new[] { Text(login) },
                    propResources = new AmLocalPropertyItem[0]
                },
                account = new AmAccount { login = login, password = password },
                roles = new[]
                {
                    new AmIdentityRoles
                    {
                        rolesAreaId = company.rolesAreas[0].id.Value,
                        roles = Role.CDURepoReader | Role.InformationPresenter
                    }
                }
            });
            return identity.id;
        }

        private static AmRepository Repository(Guid id, ReposInterface reposInterface, string name, string description)
        {
            return new AmRepository
            {
                id = id.ToString(),
                reposInterface = reposInterface,
                defaultLang = Lang,
                nameResources = new[] { Text(name) },
                descResources = new[] { Text(description) }
            };
        }

        private static AmLocalStringItem Text(string value)
        {
            return new AmLocalStringItem { lang = Lang, value = value };
        }
    }
}
