namespace Elbetix.SiriusCAD.Cloud.Common.Signing
{
    /// <summary>
    /// Режим лицензирования: через сервер (ключ не найден) или по ключу защиты.
    /// </summary>
    public enum LicenseMode
    {
        ServerClient,
        BinaryClient
    }
}
