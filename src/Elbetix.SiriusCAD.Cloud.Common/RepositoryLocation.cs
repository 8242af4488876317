namespace Elbetix.SiriusCAD.Cloud.Common
{
    /// <summary>
    /// Расположение каталога: локальная папка или облачный сервис.
    /// </summary>
    public enum RepositoryLocation
    {
        Local = 0,
        Cloud = 1
    }
}
