/*
 * Converts a company between its web-API shape (lowercase properties, arrays) and the Company
 * model from the common library, in both directions. GetModel builds the model from this object:
 * it copies the scalar fields, rebuilds the name and property resources, and hands each roles area
 * to AmRolesArea.GetModel, which in turn converts its repositories through AmRepository.
 * CreateFromModel takes the reverse path through the matching CreateFromModel methods. recVersion
 * is copied unchanged each way, so a round trip keeps the record version the model carried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel
{
  public class AmCompany
  {
    public int? id { get; set; }
    public PublicLevel publicLevel { get; set; }
    public string defaultLang { get; set; }
    /// <summary>
    /// Localized names. GetModel enumerates this array directly, so it must be non-null or the loop
    /// throws NullReferenceException; an empty array gives an empty collection.
    /// </summary>
    public AmLocalStringItem[] nameResources { get; set; }
    /// <summary>
    /// Property resources, where each item also carries a propertyKey. The same non-null
    /// requirement applies in GetModel.
    /// </summary>
    public AmLocalPropertyItem[] propResources { get; set; }
    /// <summary>
    /// Roles areas, each converted through AmRolesArea. Each one must in turn carry non-null
    /// resource and repository arrays.
    /// </summary>
    public AmRolesArea[] rolesAreas { get; set; }
    public int quotaMaxReposCDU { get; set; }
    public int quotaMaxTotalCDU { get; set; }
    public BehaviorFlags behaviorFlags { get; set; }
    public int? recVersion { get; set; }

    public Company GetModel()
    {
      Company model = new Company() {
        Id = id, 
        PublicLevel = publicLevel, 
        DefaultLang = defaultLang, 
        QuotaMaxReposCDU = quotaMaxReposCDU,
        QuotaMaxTotalCDU = quotaMaxTotalCDU,
        BehaviorFlags = behaviorFlags,
        RecVersion = recVersion
      };

      // Items are appended to the collections the new Company exposes, in array order. Nothing is
      // deduplicated, so two items with the same lang both reach the model.
      foreach (AmLocalStringItem item in nameResources)
        model.NameResources.Add(new LocalStringItem() { Id = item.id, Lang = item.lang, Value = item.value, RecVersion = item.recVersion });

      foreach (AmLocalPropertyItem item in propResources)
        model.PropResources.Add(new LocalPropertyItem() { Id = item.id, PropertyKey = item.propertyKey, Lang = item.lang, Value = item.value, RecVersion = item.recVersion });

      foreach (AmRolesArea am in rolesAreas)
      {
        RolesArea ra = am.GetModel();
        model.RolesAreas.Add(ra);
      }

      return model;
    }

    /// <summary>
    /// Rejects a null model up front. Whenever this method returns, all three arrays are non-null,
    /// because ToArray on an empty list yields an empty array.
    /// </summary>
    public static AmCompany CreateFromModel(Company model)
    {
      if (model == null)
        throw new ArgumentNullException(nameof(model));

      AmCompany am = new AmCompany() {
        id = model.Id, 
        publicLevel = model.PublicLevel,
        defaultLang = model.DefaultLang,
        quotaMaxReposCDU = model.QuotaMaxReposCDU,
        quotaMaxTotalCDU = model.QuotaMaxTotalCDU,
        behaviorFlags = model.BehaviorFlags,
        recVersion = model.RecVersion,
      };

      // NameResources
      {
        List<AmLocalStringItem> strings = new List<AmLocalStringItem>();
        foreach (LocalStringItem item in model.NameResources)
        {
          AmLocalStringItem si = new AmLocalStringItem() { id = item.Id, lang = item.Lang, value = item.Value, recVersion = item.RecVersion};
          strings.Add(si);
        }
        am.nameResources = strings.ToArray();
      }

      // PropResources
      {
        List<AmLocalPropertyItem> strings = new List<AmLocalPropertyItem>();
        foreach (LocalPropertyItem item in model.PropResources)
        {
          AmLocalPropertyItem si = new AmLocalPropertyItem() { id = item.Id, propertyKey = item.PropertyKey, lang = item.Lang, value = item.Value, recVersion = item.RecVersion };
          strings.Add(si);
        }
        am.propResources = strings.ToArray();
      }

      // RolesAreas
      {
        List<AmRolesArea> rolesAreas = new List<AmRolesArea>();
        foreach (RolesArea ra in model.RolesAreas)
        {
          AmRolesArea am_ra = AmRolesArea.CreateFromModel(ra);
          rolesAreas.Add(am_ra);
        }
        am.rolesAreas = rolesAreas.ToArray();
      }

      return am;
    }
  }
}
