namespace Elbetix.SiriusCAD.Cloud.Common.WebServiceModel
{
    /// <summary>
    /// Параметры ключа защиты: номер ключа, логин и пароль.
    /// </summary>
    public class GuardKeyParams
    {
        public uint Id { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }
    }
}
