using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;

namespace Elbetix.SiriusCAD.Cloud.Client.Guardant
{
    /// <summary>
    /// Результат диагностики ключа защиты.
    /// </summary>
    public enum GuardKeyDiagResult
    {
        /// <summary>
        /// Статус неизвестен
        /// </summary>
        Unknown,

        /// <summary>
        /// Успех.
        /// </summary>
        Success,

        /// <summary>
        /// Ключ не обнаружен.
        /// </summary>
        DongleNotFound,

        /// <summary>
        /// Неисправность ключа защиты
        /// </summary>
        DongleFault,

        /// <summary>
        /// Другая ошибка.
        /// </summary>
        Error,
    }
}
