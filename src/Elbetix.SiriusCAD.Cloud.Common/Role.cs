using System;

namespace Elbetix.SiriusCAD.Cloud.Common
{
    /// <summary>
    /// Роли пользователя в области ролей (набор флагов).
    /// </summary>
    [Flags]
    public enum Role
    {
        None = 0,
        CDURepoReader = 1,
        InformationPresenter = 2
    }
}
