using System;

namespace Elbetix.SiriusCAD.Cloud.Common
{
    /// <summary>
    /// Совокупные роли пользователя по всем областям ролей (набор флагов).
    /// </summary>
    [Flags]
    public enum UserRoles
    {
        None = 0,
        CDURepoReader = 1,
        InformationPresenter = 2
    }
}
