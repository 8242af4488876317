/*
 * Converts an account between the client's API shape, which uses lower-camel-case properties, and
 * Common.WebServiceModel.Account, copying fields one to one in each direction.
 */
using System;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel
{
    public class AmAccount
    {
        public int? id { get; set; }
        public string login { get; set; }
        public string password { get; set; }
        public string salt { get; set; }
        public string passwordHash { get; set; }
        public int? recVersion { get; set; }

        /// <summary>
        /// Only id, login, password and recVersion are copied into the model; salt and passwordHash
        /// are not carried over.
        /// </summary>
        public Common.WebServiceModel.Account GetModel()
        {
            Common.WebServiceModel.Account m = new Common.WebServiceModel.Account()
            {
                Id = id,
                Login = login,
                Password = password,
                RecVersion = recVersion
            };
            return m;
        }

        /// <summary>
        /// A null model throws ArgumentNullException. On the returned object, salt and passwordHash
        /// stay null.
        /// </summary>
        public static AmAccount CreateFromModel(Common.WebServiceModel.Account model)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }
            AmAccount am = new AmAccount()
            {
                id = model.Id,
                login = model.Login,
                password = model.Password,
                recVersion = model.RecVersion,
            };
            return am;
        }
    }
}
