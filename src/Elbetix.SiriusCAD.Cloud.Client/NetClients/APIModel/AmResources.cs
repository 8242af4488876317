/*
 * Holds the web-API shapes of what an identity can reach. AmAvailableResources bundles the
 * identity's parameters with per-repository role lists for three kinds of repository. The info
 * classes describe individual CDU items, templates and repositories. Only AmCDUInfo converts to a
 * model, by parsing its XML manifest; the others are plain data holders.
 */
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel
{
  public class AmAvailableResources
  {
    public AmIdentityParams identityParams { get; set; }

    /// <summary>
    /// Each entry pairs a repository description with the Role value the identity holds for it.
    /// </summary>
    public AmRepositoryRoles[] cduRepositoryRoles { get; set; }
    public AmRepositoryRoles[] fbCodedTemplateRepositoryRoles { get; set; }
    public AmRepositoryRoles[] lnTemplateRepositoryRoles { get; set; }
  }

  public class AmCDUInfo
  {
    public string id { get; set; }
    public string repositoryId { get; set; }
    public string manifest { get; set; }

    public CDUInfo GetModel()
    {
      // manifest holds the whole XML text. XElement.Parse throws on malformed text, and
      // CDUInfo.FromXML builds the model from the root element alone, so id and repositoryId play
      // no part here.
      return CDUInfo.FromXML(XElement.Parse(manifest));
    }
  }

  public class AmFBCodedTemplateInfo
  {
    public string id { get; set; }
    public string repositoryId { get; set; }
    public string category { get; set; }
    public string name { get; set; }
    public string typeName { get; set; }
    public string defaultLang { get; set; }
    public AmLocalStringItem[] descResources { get; set; }
    public AmLocalStringItem[] palettePathResources { get; set; }
    public bool deprecated { get; set; }
  }

  public class AmIdentityParams
  {
    public IdentityKind identityKind { get; set; }
    public int id { get; set; }
    public BehaviorFlags identityBehFlags { get; set; }

    public int employeeId { get; set; }
    public string employeeDefaultLang { get; set; }
    public AmLocalStringItem[] employeeNickNameResources { get; set; }

    public int companyId { get; set; }
    public string companyDefaultLang { get; set; }
    public AmLocalStringItem[] companyNameResources { get; set; }

    /// <summary>
    /// Role value per roles area, in the same shape as AmIdentityRoles but without a record id or
    /// version.
    /// </summary>
    public AmRolesAreaRoles[] roles { get; set; }
  }

  public class AmLNTemplateInfo
  {
    public string id { get; set; }
    public string repositoryId { get; set; }
    public string lnClass { get; set; }
    public string defaultLang { get; set; }
    public AmLocalStringItem[] descResources { get; set; }
    public AmLocalStringItem[] palettePathResources { get; set; }
    public bool deprecated { get; set; }
  }

  /// <summary>
  /// Extends a localized string with the key of the property its value belongs to.
  /// </summary>
  public class AmLocalPropertyItem : AmLocalStringItem { public string propertyKey { get; set; } }

  public class AmRepositoryInfo
  {
    public string id { get; set; }

    public int rolesAreaId { get; set; }
    public BehaviorFlags behaviorFlags { get; set; }

    public RepositoryLocation repositoryLocation { get; set; }
    public ReposInterface reposInterface { get; set; }
    public string repositoryDefaultLang { get; set; }
    public AmLocalStringItem[] nameResources { get; set; }
    public AmLocalStringItem[] descResources { get; set; }
  }

  public class AmRepositoryRoles
  {
    public AmRepositoryInfo RepositoryInfo { get; set; }
    public Role Roles { get; set; }
  }

  public class AmRolesAreaRoles
  {
    public int rolesAreaId { get; set; }
    public Role roles { get; set; }
  }

  public class AmVersionInfo
  {
    public string CADLibVersion { get; set; }
  }
}
