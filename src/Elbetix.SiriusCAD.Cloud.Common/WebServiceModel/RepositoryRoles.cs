namespace Elbetix.SiriusCAD.Cloud.Common.WebServiceModel
{
    /// <summary>
    /// Доступный пользователю каталог и его роли в нём.
    /// </summary>
    public class RepositoryRoles
    {
        public RepositoryInfo RepositoryInfo { get; set; }

        /// <summary>
        /// The user's roles in RepositoryInfo, held as one Role value.
        /// </summary>
        public Role Roles { get; set; }
    }
}
