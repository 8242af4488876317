namespace Elbetix.SiriusCAD.Cloud.Common.WebServiceModel
{
    /// <summary>
    /// Данные для прошивки ключа защиты.
    /// </summary>
    public class GuardKeyBurnData
    {
        /// <summary>
        /// Образ памяти ключа.
        /// </summary>
        public byte[] Mask { get; set; }

        /// <summary>
        /// Код доступа на запись.
        /// </summary>
        public uint PrivateWR { get; set; }

        /// <summary>
        /// Мастер-код.
        /// </summary>
        public uint PrivateMST { get; set; }

        /// <summary>
        /// Размер защищённой от записи области.
        /// </summary>
        public uint WrProtect { get; set; }

        /// <summary>
        /// Размер защищённой от чтения области.
        /// </summary>
        public uint RdProtect { get; set; }

        /// <summary>
        /// Число алгоритмов.
        /// </summary>
        public uint NumFunc { get; set; }

        /// <summary>
        /// Число элементов таблицы лицензий.
        /// </summary>
        public uint TableLMS { get; set; }

        /// <summary>
        /// Глобальные флаги.
        /// </summary>
        public uint GlobalFlags { get; set; }
    }
}
