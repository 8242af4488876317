/*
 * Maps an identity between its web-API form and the Identity model. The nested employee, account
 * and license are each converted by their own Am class, and only when present. Roles travel as an
 * array of AmIdentityRoles on the wire but are keyed by roles area id in the model: GetModel turns
 * each entry's rolesAreaId into the key, and CreateFromModel puts the key back into rolesAreaId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel
{
  public class AmIdentity
  {
    public int? id { get; set; }
    public int companyId { get; set; }
    public BehaviorFlags behaviorFlags { get; set; }
    public AmIdentityRoles[] roles { get; set; }
    public AmEmployee employee { get; set; }
    public AmAccount account { get; set; }
    public AmLicense license { get; set; }
    public uint? guardKeyId { get; set; }
    public int? recVersion { get; set; }

    public Identity GetModel()
    {
      Identity model = new Identity()
      {
        Id = id,
        CompanyId = companyId,
        BehaviorFlags = behaviorFlags,
        Employee = employee?.GetModel(),
        Account = account?.GetModel(),
        License = license?.GetModel(),
        GuardKeyId = guardKeyId,
        RecVersion = recVersion
      };

      // roles must be non-null here. rolesAreaId serves only as the key into model.Roles and is
      // not copied into IdentityRoles itself.
      foreach (AmIdentityRoles amIdRole in roles)
      {
        IdentityRoles mRoles = new IdentityRoles() { Id = amIdRole.id, Roles = amIdRole.roles, RecVersion = amIdRole.recVersion };
        model.Roles.Add(amIdRole.rolesAreaId, mRoles);
      }

      return model;
    }

    public static AmIdentity CreateFromModel(Identity model)
    {
      if (model == null)
        throw new ArgumentNullException(nameof(model));

      AmIdentity am = new AmIdentity()
      {
        id = model.Id,
        companyId = model.CompanyId,
        behaviorFlags = model.BehaviorFlags,
        employee = (model.Employee != null) ? AmEmployee.CreateFromModel(model.Employee) : null,
        account = (model.Account != null) ? AmAccount.CreateFromModel(model.Account) : null,
        license = (model.License != null) ? AmLicense.CreateFromModel(model.License) : null,
        guardKeyId = model.GuardKeyId,
        recVersion = model.RecVersion
      };

      List<AmIdentityRoles> roles = new List<AmIdentityRoles>();
      foreach (var kvp in model.Roles)
      {
        AmIdentityRoles am_r = new AmIdentityRoles() { id = kvp.Value.Id, rolesAreaId = kvp.Key, roles = kvp.Value.Roles, recVersion = kvp.Value.RecVersion };
        roles.Add(am_r);
      }
      am.roles = roles.ToArray();

      return am;
    }
  }
}
