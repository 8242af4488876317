namespace Elbetix.SiriusCAD.Cloud.Common.WebServiceModel
{
    /// <summary>
    /// Результат проверки параметров ключа защиты.
    /// </summary>
    public class GuardKeyVerifyResult
    {
    }
}
