/*
 * Wire entry for an identity's Role value within one roles area, with its record id and version.
 */
using Elbetix.SiriusCAD.Cloud.Common;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel
{
  public class AmIdentityRoles
  {
    public int? id { get; set; }
    public int rolesAreaId { get; set; }
    public Role roles { get; set; }
    public int? recVersion { get; set; }
  }
}
