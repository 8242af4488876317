/*
 * Client-side shape of a guard key record, with a one-way conversion to
 * Common.WebServiceModel.GuardKey.
 */
namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel
{
    public class AmGuardKey
    {
        public uint id { get; set; }
        public string login { get; set; }
        public int? identityId { get; set; }
        public string salt { get; set; }
        public string passwordHash { get; set; }
        public int? recVersion { get; set; }

        /// <summary>
        /// Only id, identityId and recVersion are carried into the model; login, salt and
        /// passwordHash are not copied.
        /// </summary>
        public Common.WebServiceModel.GuardKey GetModel()
        {
            Common.WebServiceModel.GuardKey m = new Common.WebServiceModel.GuardKey()
            {
                Id = id,
                IdentityId = identityId,
                RecVersion = recVersion
            };
            return m;
        }
    }
}
