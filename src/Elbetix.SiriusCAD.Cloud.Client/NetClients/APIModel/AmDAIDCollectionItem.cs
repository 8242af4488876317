/*
 * Plain data holder with one settable property per field and no logic. DaPath holds a list of
 * strings, and SgGroupNum is the only nullable number, so it may be absent while Id always has a
 * value.
 */
using System.Collections.Generic;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel
{
    public class AmDAIDCollectionItem
    {
        public string Cdc { get; set; }
        public bool CodeGenEna { get; set; }
        public List<string> DaPath { get; set; }
        public string DoName { get; set; }
        public string Fc { get; set; }
        public int Id { get; set; }
        public string IedName { get; set; }
        public string LdInst { get; set; }
        public string LnClass { get; set; }
        public string LnInst { get; set; }
        public string LnPrefix { get; set; }
        public int? SgGroupNum { get; set; }
        public string Type { get; set; }
    }
}
