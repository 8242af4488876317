/*
 * Fake saving of guard key parameters, backed by GuardKeys.xml in AdminFilesPath. RunAsync loads
 * the file on a pool thread and looks for the guardKey element whose parsed Id equals id. If none
 * matches, it appends a new element with recVersion 1; otherwise it raises the existing recVersion
 * by one. The file is then saved, and the element is parsed back into the returned GuardKey.
 */
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.IO;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions
{
    class FakeGuardKeyRepositoryClient_SaveParamsAsync_ResultAction : WorkflowAction
    {
        public string AdminFilesPath;
        public uint id;

        public FakeGuardKeyRepositoryClient_SaveParamsAsync_ResultAction()
        {

        }
        /// <summary>
        /// FromXML reads nothing; AdminFilesPath and id are set directly by the caller.
        /// </summary>
        public override void FromXML(XElement element)
        {

        }

        public override async Task<Object> RunAsync(CancellationToken cancellationToken)
        {
            return await Task.Run(() =>
            {
                var keysFile = Path.Combine(AdminFilesPath, "GuardKeys.xml");
                XElement mainElement = XElement.Load(keysFile);

                // найти запись ключа с этим id
                XElement keyElement = null;
                // Set together with keyElement, so it is non-null exactly when keyElement was
                // found, which the else branch relies on.
                GuardKey guardKey = null;
                foreach (var element in mainElement.Elements("guardKey"))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var item = new GuardKey();
                    item.FromXML(element);
                    if (item.Id == id)
                    {
                        keyElement = element;
                        guardKey = item;
                        break;
                    }
                }

                if (keyElement == null)
                {
                    // новый ключ
                    keyElement = new XElement("guardKey",
                        new XAttribute("id", id.ToString()),
                        new XAttribute("recVersion", "1"));
                    mainElement.Add(keyElement);
                }
                else
                {
                    // обновление параметров существующего ключа
                    int recVersion = (guardKey.RecVersion ?? 0) + 1;
                    keyElement.SetAttributeValue("recVersion", recVersion.ToString());
                }

                // Cancelling here, before Save, leaves the file as it was even though the element
                // was already changed in memory.
                cancellationToken.ThrowIfCancellationRequested();
                mainElement.Save(keysFile);

                // Parsing the saved element again makes the result carry exactly the attributes
                // now in the file, including the new recVersion.
                var result = new GuardKey();
                result.FromXML(keyElement);
                return result;
            })
          .ConfigureAwait(false);
        }
    }
}
