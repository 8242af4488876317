namespace Elbetix.SiriusCAD.Cloud.Common
{
    /// <summary>
    /// Фаза сегмента лицензии.
    /// </summary>
    public enum LicenseSegmentPhase
    {
        None = 0
    }
}
