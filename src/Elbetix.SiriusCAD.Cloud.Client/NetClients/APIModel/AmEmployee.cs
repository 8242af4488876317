/*
 * Converts an employee between the client's API shape and Common.WebServiceModel.Employee. The API
 * shape holds nick-name strings and properties as arrays, and the model holds them in collections.
 * GetModel builds the model and appends one converted item for each array element. CreateFromModel
 * goes the other way, gathering items into lists and turning those lists into arrays. In both
 * directions each item keeps its id, language, value and recVersion, and property items also keep
 * propertyKey.
 */
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel
{
    public class AmEmployee
    {
        public int? id { get; set; }
        public string defaultLang { get; set; }
        public AmLocalStringItem[] nickNameResources { get; set; }  //Словарь строковых данных
        public AmLocalPropertyItem[] propResources { get; set; }    //Словарь классифицированных данных
        public int? recVersion { get; set; }

        /// <summary>
        /// Both arrays must be set before this is called, because a foreach over a null array
        /// throws NullReferenceException. Element order is kept: element n of nickNameResources
        /// becomes the n-th item appended to NickNameResources.
        /// </summary>
        public Common.WebServiceModel.Employee GetModel()
        {
            Common.WebServiceModel.Employee e = new Common.WebServiceModel.Employee()
            {
                Id = id,
                DefaultLang = defaultLang,
                RecVersion = recVersion,
            };
            foreach (AmLocalStringItem st in nickNameResources)
            {
                Common.WebServiceModel.LocalStringItem si = new Common.WebServiceModel.LocalStringItem()
                {
                    Id = st.id,
                    Lang = st.lang,
                    Value = st.value,
                    RecVersion = st.recVersion
                };
                e.NickNameResources.Add(si);
            }
            foreach (AmLocalPropertyItem sp in propResources)
            {
                Common.WebServiceModel.LocalPropertyItem spi = new Common.WebServiceModel.LocalPropertyItem()
                {
                    Id = sp.id,
                    PropertyKey = sp.propertyKey,
                    Lang = sp.lang,
                    Value = sp.value,
                    RecVersion = sp.recVersion
                };
                e.PropResources.Add(spi);
            }
            return e;
        }

        /// <summary>
        /// A null model throws ArgumentNullException. Empty collections in the model produce empty
        /// arrays rather than null, so the result can be passed straight back to GetModel.
        /// </summary>
        public static AmEmployee CreateFromModel(Common.WebServiceModel.Employee model)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }
            AmEmployee e = new AmEmployee()
            {
                id = model.Id,
                defaultLang = model.DefaultLang,
                recVersion = model.RecVersion,
            };
            // Items go into a list first, and ToArray then fixes them into an array in the same
            // order as the model's collection.
            List<AmLocalStringItem> nickNameItems = new List<AmLocalStringItem>();
            foreach (LocalStringItem st in model.NickNameResources)
            {
                AmLocalStringItem si = new AmLocalStringItem()
                {
                    id = st.Id,
                    lang = st.Lang,
                    value = st.Value,
                    recVersion = st.RecVersion
                };
                nickNameItems.Add(si);
            }
            e.nickNameResources = nickNameItems.ToArray();

            // Property items are gathered the same way, and each one also keeps its propertyKey.
            List<AmLocalPropertyItem> propItems = new List<AmLocalPropertyItem>();
            foreach (LocalPropertyItem sp in model.PropResources)
            {
                AmLocalPropertyItem spi = new AmLocalPropertyItem()
                {
                    id = sp.Id,
                    propertyKey = sp.PropertyKey,
                    lang = sp.Lang,
                    value = sp.Value,
                    recVersion = sp.RecVersion
                };
                propItems.Add(spi);
            }
            e.propResources = propItems.ToArray();
            return e;
        }
    }
}
