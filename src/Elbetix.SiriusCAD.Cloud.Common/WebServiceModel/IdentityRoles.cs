namespace Elbetix.SiriusCAD.Cloud.Common.WebServiceModel
{
    /// <summary>
    /// Роли пользователя в одной области ролей.
    /// </summary>
    public class IdentityRoles
    {
        public int? Id { get; set; }

        public Role Roles { get; set; }

        public int? RecVersion { get; set; }
    }
}
