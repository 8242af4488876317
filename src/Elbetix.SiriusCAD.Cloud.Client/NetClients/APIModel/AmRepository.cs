/*
 * Converts a repository between its web-API form and the Repository model. Only the id changes
 * type: it is a string on the wire and a Guid in the model. GetModel parses it, and
 * CreateFromModel formats it with Guid.ToString. Name and description resources are copied item by
 * item in both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel
{
  public class AmRepository
  {
    /// <summary>
    /// Must hold a GUID string. Guid.Parse in GetModel throws FormatException for other text and
    /// ArgumentNullException for null. CreateFromModel writes the hyphenated 32-hex-digit form,
    /// which Guid.Parse reads back.
    /// </summary>
    public string id { get; set; }
    public ReposInterface reposInterface { get; set; }
    public BehaviorFlags behaviorFlags { get; set; }
    public string defaultLang { get; set; }
    public AmLocalStringItem[] nameResources { get; set; }
    public AmLocalStringItem[] descResources { get; set; }
    public int? recVersion { get; set; }

    public Repository GetModel()
    {
      Repository model = new Repository()
      {
        Id = Guid.Parse(id),
        ReposInterface = reposInterface,
        BehaviorFlags = behaviorFlags,
        DefaultLang = defaultLang,
        RecVersion = recVersion
      };

      // nameResources and descResources must both be non-null arrays for these loops.
      foreach (AmLocalStringItem item in nameResources)
        model.NameResources.Add(new LocalStringItem() { Id = item.id, Lang = item.lang, Value = item.value, RecVersion = item.recVersion });

      foreach (AmLocalStringItem item in descResources)
        model.DescResources.Add(new LocalStringItem() { Id = item.id, Lang = item.lang, Value = item.value, RecVersion = item.recVersion });

      return model;
    }

    public static AmRepository CreateFromModel(Repository model)
    {
      if (model == null)
        throw new ArgumentNullException(nameof(model));

      AmRepository am = new AmRepository() { id = model.Id.ToString(), reposInterface = model.ReposInterface, behaviorFlags = model.BehaviorFlags, defaultLang = model.DefaultLang, recVersion = model.RecVersion };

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
        // Description resources, built the same way as the names above. An empty model collection
        // yields an empty array, not null.
        List<AmLocalStringItem> strings = new List<AmLocalStringItem>();
        foreach (LocalStringItem item in model.DescResources)
        {
          AmLocalStringItem si = new AmLocalStringItem() { id = item.Id, lang = item.Lang, value = item.Value, recVersion = item.RecVersion };
          strings.Add(si);
        }
        am.descResources = strings.ToArray();
      }

      return am;
    }
  }
}
