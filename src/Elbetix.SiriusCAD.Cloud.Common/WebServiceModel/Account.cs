namespace Elbetix.SiriusCAD.Cloud.Common.WebServiceModel
{
    /// <summary>
    /// Учётная запись для входа по логину и паролю.
    /// </summary>
    public class Account
    {
        public int? Id { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        public int? RecVersion { get; set; }
    }
}
