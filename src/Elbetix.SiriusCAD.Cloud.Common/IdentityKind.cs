namespace Elbetix.SiriusCAD.Cloud.Common
{
    /// <summary>
    /// Вид учётной записи.
    /// </summary>
    public enum IdentityKind
    {
        None = 0
    }
}
