namespace Elbetix.SiriusCAD.Cloud.Common
{
    /// <summary>
    /// Уровень публичности объекта.
    /// </summary>
    public enum PublicLevel
    {
        None = 0
    }
}
