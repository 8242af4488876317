/*
 * One period of a license: start, length and phase. BeginFrom may be null, while Duration is not
 * nullable and reads as 0 when the XML omits it.
 */
using System;

namespace Elbetix.SiriusCAD.Cloud.Common.WebServiceModel
{
    /// <summary>
    /// Сегмент (период действия) лицензии.
    /// </summary>
    public class LicenseSegment
    {
        public int? Id { get; set; }

        public DateTime? BeginFrom { get; set; }

        public int Duration { get; set; }

        public LicenseSegmentPhase Phase { get; set; }

        public int? RecVersion { get; set; }
    }
}
