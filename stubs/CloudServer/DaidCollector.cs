// Stand-in for the SiriusCAD cloud web service, not the real service: DAID collection of an SCL (CID) file.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel;

namespace CloudServer
{
    /// <summary>
    /// Collects one item per DOI of each logical node (LN0 / LN) of each IED of an SCL document;
    /// the CDC and type come from the DataTypeTemplates, the data attribute path from the DAI / SDI under the DOI.
    /// </summary>
    public static class DaidCollector
    {
        public static List<AmDAIDCollectionItem> Collect(XDocument document)
        {
            XElement root = document.Root;
            XNamespace ns = root.Name.Namespace;
            XElement templates = root.Element(ns + "DataTypeTemplates");

            // тип LN -> (имя DO -> тип DO), тип DO -> CDC
            var lnTypes = new Dictionary<string, Dictionary<string, string>>();
            var doCdcs = new Dictionary<string, string>();
            if (templates != null)
            {
                foreach (XElement lnType in templates.Elements(ns + "LNodeType"))
                {
                    var dos = new Dictionary<string, string>();
                    foreach (XElement dataObject in lnType.Elements(ns + "DO"))
                    {
                        dos[(string)dataObject.Attribute("name") ?? string.Empty] = (string)dataObject.Attribute("type");
                    }
                    lnTypes[(string)lnType.Attribute("id") ?? string.Empty] = dos;
                }
                foreach (XElement doType in templates.Elements(ns + "DOType"))
                {
                    doCdcs[(string)doType.Attribute("id") ?? string.Empty] = (string)doType.Attribute("cdc");
                }
            }

            var items = new List<AmDAIDCollectionItem>();
            foreach (XElement ied in root.Elements(ns + "IED"))
            {
                foreach (XElement lDevice in ied.Descendants(ns + "LDevice"))
                {
                    foreach (XElement ln in lDevice.Elements().Where(e => e.Name == ns + "LN0" || e.Name == ns + "LN"))
                    {
                        lnTypes.TryGetValue((string)ln.Attribute("lnType") ?? string.Empty, out Dictionary<string, string> dos);
                        foreach (XElement doi in ln.Elements(ns + "DOI"))
                        {
                            string doName = (string)doi.Attribute("name");
                            string doType = null;
                            dos?.TryGetValue(doName ?? string.Empty, out doType);
                            string cdc = null;
                            if (doType != null)
                            {
                                doCdcs.TryGetValue(doType, out cdc);
                            }

                            items.Add(new AmDAIDCollectionItem
                            {
                                Id = items.Count + 1,
                                IedName = (string)ied.Attribute("name"),
                                LdInst = (string)lDevice.Attribute("inst"),
                                LnPrefix = (string)ln.Attribute("prefix") ?? string.Empty,
                                LnClass = (string)ln.Attribute("lnClass"),
                                LnInst = (string)ln.Attribute("inst") ?? string.Empty,
                                DoName = doName,
                                Cdc = cdc,
                                Type = doType,
                                DaPath = doi.Descendants(ns + "DAI").Select(dai => DaiPath(doi, dai)).ToList(),
                                CodeGenEna = false,
                                SgGroupNum = null
                            });
                        }
                    }
                }
            }
            return items;
        }

        // путь DAI внутри DOI: имена SDI и DAI через точку
        private static string DaiPath(XElement doi, XElement dai)
        {
            var names = new List<string>();
            for (XElement e = dai; e != null && e != doi; e = e.Parent)
            {
                names.Insert(0, (string)e.Attribute("name"));
            }
            return string.Join(".", names);
        }
    }
}
