/*
 * Converts a license and its segments between the web-API form and the License model. Each segment
 * is delegated to AmLicenseSegment, which handles the segment fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel
{
  public class AmLicense
  {
    public int? id { get; set; }
    public int? employeeId { get; set; }
    public AmLicenseSegment[] licenseSegments { get; set; }
    public int? recVersion { get; set; }

    public License GetModel()
    {
      License model = new License() { Id = id, EmployeeId = employeeId, RecVersion = recVersion };
      // licenseSegments must be non-null. Segments are appended in array order, and
      // CreateFromModel preserves that order going the other way.
      foreach (AmLicenseSegment am_ls in licenseSegments)
      {
        LicenseSegment ls = am_ls.GetModel();
        model.LicenseSegments.Add(ls);
      }
      return model;
    }

    public static AmLicense CreateFromModel(License model)
    {
      if (model == null)
        throw new ArgumentNullException(nameof(model));

      AmLicense am = new AmLicense() { id = model.Id, employeeId = model.EmployeeId, recVersion = model.RecVersion };

      List<AmLicenseSegment> segments = new List<AmLicenseSegment>();
      foreach (LicenseSegment ls in model.LicenseSegments)
      {
        AmLicenseSegment am_ls = AmLicenseSegment.CreateFromModel(ls);
        segments.Add(am_ls);
      }
      am.licenseSegments = segments.ToArray();

      return am;
    }
  }
}
