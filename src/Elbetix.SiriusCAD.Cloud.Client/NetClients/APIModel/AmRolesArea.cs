/*
 * Converts a roles area between its web-API form and the RolesArea model. Scalar fields and the
 * two role values are copied directly, name and description resources are rebuilt item by item,
 * and each repository is delegated to AmRepository. AmCompany converts its roles areas through
 * this class, so a company converted in either direction carries its whole tree of areas and
 * repositories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel
{
  public class AmRolesArea
  {
    public int? id { get; set; }
    public string defaultLang { get; set; }
    public AmLocalStringItem[] nameResources { get; set; }
    public AmLocalStringItem[] descResources { get; set; }
    public PublicLevel publicLevel { get; set; }
    /// <summary>
    /// applicableRoles and publicAvailableRoles are passed through as Role values, with no check on
    /// how they relate.
    /// </summary>
    public Role applicableRoles { get; set; }
    public Role publicAvailableRoles { get; set; }
    public BehaviorFlags behaviorFlags { get; set; }
    /// <summary>
    /// GetModel converts each repository through AmRepository.GetModel. Every id must therefore be
    /// a parsable GUID string, or the conversion of the whole area fails.
    /// </summary>
    public AmRepository[] repositories { get; set; }
    public int? recVersion { get; set; }

    public RolesArea GetModel()
    {
      RolesArea model = new RolesArea()
      {
        Id = id,
        DefaultLang = defaultLang,
        PublicLevel = publicLevel,
        ApplicableRoles = applicableRoles,
        PublicAvailableRoles = publicAvailableRoles,
        BehaviorFlags = behaviorFlags,
        RecVersion = recVersion
      };

      // All three arrays must be non-null for GetModel; empty arrays give empty collections.
      foreach (AmLocalStringItem item in nameResources)
        model.NameResources.Add(new LocalStringItem() { Id = item.id, Lang = item.lang, Value = item.value, RecVersion = item.recVersion });

      foreach (AmLocalStringItem item in descResources)
        model.DescResources.Add(new LocalStringItem() { Id = item.id, Lang = item.lang, Value = item.value, RecVersion = item.recVersion });
      
      foreach (AmRepository rr in repositories)
      {
        Repository mRepos = rr.GetModel();
        model.Repositories.Add(mRepos);
      }

      return model;
    }

    /// <summary>
    /// Rejects null. AmCompany.CreateFromModel calls this for each area in the model's collection
    /// in turn.
    /// </summary>
    public static AmRolesArea CreateFromModel(RolesArea model)
    {
      if (model == null)
        throw new ArgumentNullException(nameof(model));

      AmRolesArea am = new AmRolesArea() { id = model.Id, defaultLang = model.DefaultLang, publicLevel = model.PublicLevel, applicableRoles = model.ApplicableRoles, publicAvailableRoles = model.PublicAvailableRoles, behaviorFlags = model.BehaviorFlags, recVersion = model.RecVersion};

      // NameResources
      {
        List<AmLocalStringItem> strings = new List<AmLocalStringItem>();
        foreach (LocalStringItem item in model.NameResources)
        {
          AmLocalStringItem si = new AmLocalStringItem() { id = item.Id, lang = item.Lang, value = item.Value, recVersion = item.RecVersion };
          strings.Add(si);
        }
        am.nameResources = strings.ToArray();
      }

      {
        List<AmLocalStringItem> strings = new List<AmLocalStringItem>();
        foreach (LocalStringItem item in model.DescResources)
        {
          AmLocalStringItem si = new AmLocalStringItem() { id = item.Id, lang = item.Lang, value = item.Value, recVersion = item.RecVersion };
          strings.Add(si);
        }
        am.descResources = strings.ToArray();
      }

      {
        // Repository ids are turned from Guid into string by AmRepository.CreateFromModel.
        List<AmRepository> repositories = new List<AmRepository>();
        foreach (Repository repo in model.Repositories)
        {
          AmRepository am_repo = AmRepository.CreateFromModel(repo);
          repositories.Add(am_repo);
        }
        am.repositories = repositories.ToArray();
      }

      return am;
    }
  }
}
