/*
 * Returns a canned DAID collection. When a file exists at cidPath, it deserializes the JSON list
 * in FakeCollectionJsonPath into AmDAIDCollectionItem objects with Json.NET and returns them;
 * otherwise it returns null. Only the existence of cidPath is checked, and its content is never
 * read.
 */
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel.Task;
using Elbetix.SiriusCAD.Cloud.Client.Substitution;
using Elbetix.SiriusCAD.Cloud.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions {
    class FakeDAIDCollectionItemClient_postDAIDCollection_ResultAction : WorkflowAction {

        public string FakeCollectionJsonPath;
        public string cidPath;

        public override void FromXML(XElement element) {
        }

        public override async Task<object> RunAsync(CancellationToken cancellationToken) {
            return await Task.Run(() => {
                if (!File.Exists(cidPath)) {
                    // A missing cidPath produces a null result rather than an exception, so
                    // callers must handle null.
                    return null;
                }

                List<AmDAIDCollectionItem> collectionItems;
                using (StreamReader file = new StreamReader(FakeCollectionJsonPath)) {
                    // If the file holds the JSON literal null, the list is null, and that null is
                    // returned.
                    collectionItems = JsonConvert.DeserializeObject<List<AmDAIDCollectionItem>>(file.ReadToEnd());
                }

                return collectionItems;
            }).ConfigureAwait(false);
        }
    }
}
