/*
 * Holds the parameters of a signed-in user: kind, ids, flags, names and one Role per roles area,
 * from which IntegralUserRoles derives a single combined value.
 */
using System.Collections.Generic;

namespace Elbetix.SiriusCAD.Cloud.Common.WebServiceModel
{
    /// <summary>
    /// Параметры вошедшего пользователя.
    /// </summary>
    public class IdentityParams
    {
        public IdentityParams()
        {
            Roles = new Dictionary<int, Role>();
        }

        public IdentityKind IdentityKind { get; set; }

        public int Id { get; set; }

        public BehaviorFlags IdentityBehFlags { get; set; }

        public int EmployeeId { get; set; }

        public int CompanyId { get; set; }

        public string EmployeeNickName { get; set; }

        public string CompanyName { get; set; }

        /// <summary>
        /// Роли пользователя по идентификаторам областей ролей.
        /// </summary>
        public Dictionary<int, Role> Roles { get; }

        /// <summary>
        /// Совокупные роли пользователя: объединение ролей всех областей ролей.
        /// </summary>
        public UserRoles IntegralUserRoles
        {
            get
            {
                // Starts from None, so a user with no areas has no roles. Each area's Role is
                // converted by its numeric value and OR-ed in, so areas holding 1 and 4 give 5.
                UserRoles result = UserRoles.None;
                foreach (var roles in Roles.Values)
                {
                    result |= (UserRoles)roles;
                }
                return result;
            }
        }
    }
}
