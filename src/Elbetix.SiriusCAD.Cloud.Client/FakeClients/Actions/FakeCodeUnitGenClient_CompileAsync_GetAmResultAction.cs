/*
 * Replays a stored compile result. FromXML takes the text of the amResFileName element and places
 * it under the FakeCodeUnitGenClient folder of DesignSubst.SubstBaseDir. RunAsync later loads that
 * XML file, fills an AmResult from it and passes it to ResultHandler. FromXML must therefore run
 * before RunAsync, and the caller must set ResultHandler.
 */
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel.Task;
using Elbetix.SiriusCAD.Cloud.Client.Substitution;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using log4net;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions {
    // Fake implementation of ICodeUnitGenClient.CompileAsync.GetAmResult
    class FakeCodeUnitGenClient_CompileAsync_GetAmResultAction : WorkflowAction {
        #region private
        private static readonly ILog Log = LogManager.GetLogger(typeof(FakeCodeUnitGenClient_CompileAsync_GetAmResultAction));
        #endregion

        public FakeCodeUnitGenClient_CompileAsync_GetAmResultAction() {
        }

        // Handler that supports processing compiling result
        public ICodeGenResultHandler ResultHandler { get; set; }

        // Domain model results XML file of code units
        public string AmResFilePath { get; set; }

        /// <summary>
        /// Run action
        /// </summary>
        /// <returns></returns>
        public override async Task<object> RunAsync(CancellationToken cancellationToken) {
            return await Task.Run(() => {
                var result = XElement.Load(AmResFilePath);
                var amresult = new AmResult();
                amresult.FromXML(result);
                ResultHandler.HandleResult(amresult);
                // The compile result reaches the caller only through the handler; the task itself
                // yields null.
                return (object)null;
            }).ConfigureAwait(false);
        }

        // Load action content from XML
        public override void FromXML(XElement element) {
            if(element == null) {
                throw new ArgumentNullException(nameof(element));
            }
            try {
                // When amResFileName is missing, Element returns null and reading Value throws;
                // that error is caught below and rethrown as SubstitutionException.
                var amResFileName = element.Element("amResFileName").Value;
                AmResFilePath = Path.Combine(Elbetix.SiriusCAD.Cloud.Client.Substitution.DesignSubst.SubstBaseDir, "FakeCodeUnitGenClient", amResFileName);
            }
            catch(Exception exc) {
                throw new SubstitutionException(exc.Message, exc);
            }
        }

    }
}
