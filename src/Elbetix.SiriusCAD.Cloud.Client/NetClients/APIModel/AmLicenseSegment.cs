/*
 * Copies one license segment field by field between its web-API form and the LicenseSegment model.
 * The begin date, duration and phase pass through unconverted.
 */
using System;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel
{
  public class AmLicenseSegment
  {
    public int? id { get; set; }
    /// <summary>
    /// Nullable on both sides, so a segment without a start date passes through as null.
    /// </summary>
    public DateTime? beginFrom { get; set; }
    public int duration { get; set; }
    public LicenseSegmentPhase phase { get; set; }
    public int? recVersion { get; set; }

    public LicenseSegment GetModel()
    {
      return new LicenseSegment() { Id = id, BeginFrom = beginFrom, Duration = duration, Phase = phase, RecVersion = recVersion };
    }

    public static AmLicenseSegment CreateFromModel(LicenseSegment model)
    {
      if (model == null)
        throw new ArgumentNullException(nameof(model));

      return new AmLicenseSegment() { id = model.Id, beginFrom = model.BeginFrom, duration = model.Duration, phase = model.Phase, recVersion = model.RecVersion };
    }
  }
}
