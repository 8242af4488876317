/*
 * Simulates a compile of a project. RunAsync finds the single .s4f project file in SourceDir and
 * reads its id, defaultLang, localized summary/desc names and LnProperties class. It then writes
 * two files into ResultDir: <id>.manifest, built by createManifest with Scl appended, and
 * <id>.cdu, filled with random bytes of random length. The id Guid is returned. Failed checks
 * raise SubstitutionException, which is logged and rethrown; any other exception is logged and
 * wrapped in SubstitutionException.
 */
using Elbetix.SiriusCAD.Cloud.Client.Substitution;
using Elbetix.SiriusCAD.Cloud.Common;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions {
    // Fake implementation of ICodeUnitGenClient.CompileAsync
    public class FakeCodeUnitGenClient_CompileAsync_ResultAction : WorkflowAction {
        #region private
        private static readonly ILog Log = LogManager.GetLogger(typeof(FakeCodeUnitGenClient_CompileAsync_ResultAction));
        /// <summary>
        /// Pairs a language code with its text, read from one desc/local element and written back
        /// as one displayName/local element.
        /// </summary>
        private class localItem {
            public string Lang { get; set; }
            public string Value { get; set; }
        }
        #endregion

        public FakeCodeUnitGenClient_CompileAsync_ResultAction() {
        }

        // Source directory containing project source files
        public string SourceDir { get; set; }

        // Result project scl
        public XElement Scl { get; set; }

        // Result directory containing generated files
        public string ResultDir { get; set; }

        /// <summary>
        /// Run action
        /// </summary>
        /// <returns></returns>
        public override async Task<object> RunAsync(CancellationToken cancellationToken) {
            return await Task.Run(() => {
                try {
                    var prj = openProjectFile(SourceDir);

                    // result code unit ID
                    Guid id;
                    var idAttr = prj.Attribute("id");
                    // A missing attribute and a value that is not a Guid both stop the run here,
                    // before any file is written.
                    if(idAttr == null || !Guid.TryParse(idAttr.Value, out id)) {
                        throw new SubstitutionException("[id] is not found or invalid");
                    }
                    
                    // result code unit default language
                    var defaultLangAttr = prj.Attribute("defaultLang");
                    if(defaultLangAttr == null) {
                        throw new SubstitutionException("[defaultLang] is not found or invalid");
                    }
                    // Only the attribute's presence is checked, so an empty defaultLang passes
                    // unchanged into the manifest.
                    var defaultLang = defaultLangAttr.Value;

                    // result code unit display name
                    // result code unit display name variants
                    var summaryElement = prj.Element("summary");
                    if(summaryElement == null) {
                        throw new SubstitutionException("<summary> is not found or invalid");
                    }
                    var descElement = summaryElement.Element("desc");
                    if(descElement == null) {
                        throw new SubstitutionException("<desc> is not found or invalid");
                    }
                    var displayNameItems = new List<localItem>();
                    // Each local child becomes one display-name entry in document order; a desc
                    // with no local children gives an empty displayName element in the manifest.
                    foreach(var localItemE in descElement.Elements("local")) {
                        var langAttr = localItemE.Attribute("lang");
                        if(langAttr == null) {
                            throw new SubstitutionException("desc.local[lang] is not found or invalid");
                        }
                        var item = new localItem() {
                            Lang = langAttr.Value,
                            Value = localItemE.Value
                        };
                        displayNameItems.Add(item);
                    }

                    var deprecated = false;
                    var lnPropertiesElement = prj.Element("LnProperties");
                    if(lnPropertiesElement == null) {
                        throw new SubstitutionException("<LnProperties> is not found");
                    }
                    var lnClassAttr = lnPropertiesElement.Attribute("class");
                    // Unlike defaultLang, the class value must also be non-empty.
                    if(lnClassAttr==null || String.IsNullOrEmpty(lnClassAttr.Value)) {
                        throw new SubstitutionException("<LnProperties>[class] is not found or invalid");
                    }
                    var lnClass = lnClassAttr.Value;
                    var studentMode = true;
                    // Issuer 2, deprecated false and studentMode true are fixed, so every manifest
                    // written by this action carries these same three values.
                    var manifest = createManifest(id, defaultLang, lnClass, displayNameItems, 2, deprecated, studentMode, Scl);
                    var manifestFileName = Path.Combine(ResultDir, id.ToString() + ".manifest");
                    if(File.Exists(manifestFileName)) {
                        File.Delete(manifestFileName);
                    }
                    manifest.Save(manifestFileName);
                    var cduFileName = Path.Combine(ResultDir, id.ToString() + ".cdu");
                    // The delete must come before the open below, because FileMode.CreateNew
                    // throws when the file exists; without it a second run for the same id would
                    // fail.
                    if(File.Exists(cduFileName)) {
                        File.Delete(cduFileName);
                    }
                    using(var cduFile = new FileStream(cduFileName, FileMode.CreateNew, FileAccess.Write)) {
                        // The seed is the millisecond part of the current time, 0 to 999, so both
                        // length and content vary between runs.
                        var rnd = new Random(DateTime.Now.Millisecond);
                        // Next excludes its upper bound, so length falls between 50000 and 149999
                        // bytes.
                        int length = rnd.Next(50000, 150000);
                        // For example, length 100000 gives 24 full blocks of 4096 bytes (98304
                        // bytes) and a remainder of 1696 bytes.
                        int blocks = length / 4096;
                        int remainder = length % 4096;
                        byte[] buffer = new byte[4096];
                        for(int i=0;i<blocks;i++) {
                            rnd.NextBytes(buffer);
                            cduFile.Write(buffer, 0, 4096);
                        }
                        // The buffer is refilled once more and only its first remainder bytes are
                        // written; when remainder is 0 nothing is written, so the file size always
                        // equals length.
                        rnd.NextBytes(buffer);
                        cduFile.Write(buffer, 0, remainder);
                    }
                    // Only the id is returned; a caller finds both files by combining ResultDir
                    // with it.
                    return id;
                }
                catch(SubstitutionException exc) {
                    // Failed checks from above are logged by message only and rethrown as they
                    // are, so the general handler below does not wrap them a second time.
                    Log.Error(exc.Message);
                    throw;
                }
                catch(Exception exc) {
                    // Other errors, such as file-system or XML load errors, are logged with their
                    // exception and wrapped, so callers see SubstitutionException.
                    Log.Error(exc.Message, exc);
                    throw new SubstitutionException(exc.Message, exc);
                }
               
            }).ConfigureAwait(false);
        }

        // Load action content from XML
        public override void FromXML(XElement element) {
        }

        /// <summary>
        /// GetFiles without a search option does not look in subfolders, so exactly one .s4f file
        /// must sit directly in sourceDir; zero files and several files both throw the same
        /// NotFoundException.
        /// </summary>
        XElement openProjectFile(string sourceDir) {
            var projectFiles = Directory.GetFiles(sourceDir, "*.s4f");
            if(1 != projectFiles.Length) {
                throw new NotFoundException(String.Format("Project file in \"{0}\" not found", sourceDir));
            }
            return XElement.Load(projectFiles[0]);
        }

        /// <summary>
        /// Builds a manifest with schemeVers and cduVers fixed at 1. Its summary holds lnClass, the
        /// localized displayName entries, issuer and the two flags. An empty environment element, a
        /// fixed sign element and the given scl element follow, in that order.
        /// </summary>
        XElement createManifest(Guid typeId, string defaultLang, string lnClass, List<localItem> displayNameItems, int issuer, bool deprecated, bool studentMode,XElement scl) {
            XElement root;
            XElement summaryE;
            root = new XElement("manifest",
                new XAttribute("typeId", typeId.ToString()),
                new XAttribute("defaultLang", defaultLang ?? "ru"),
                new XAttribute("schemeVers", "1"),
                new XAttribute("cduVers", "1"),
                summaryE = new XElement("summary")
            );
            summaryE.Add(new XElement("lnClass", lnClass));
            var displayNameE = new XElement("displayName");
            summaryE.Add(displayNameE);
            foreach(var item in displayNameItems) {
                var localItemE = new XElement("local",
                    new XAttribute("lang", item.Lang),
                    item.Value);
                displayNameE.Add(localItemE);
            }
            summaryE.Add(
                new XElement("issuer", issuer.ToString()),
                new XElement("deprecated", deprecated.ToString().ToLower()),
                new XElement("studentMode", studentMode.ToString().ToLower()));
            root.Add(new XElement("environment"));
            root.Add(new XElement("sign", "niFP8u2Ai/Z/Vll5h8EgMnuKrQo8S2GX4I6/F0ZkBFpOFcB4t1869HFK7YweyHQHT+ZKBl5iAu2z2VlkV0fIfEuS4DfJIN00kutfYUWF6CnJbC3S9ys7xAkqzLP/NuxCcw1hp2nTNKOBsiuwK5NoOcjRu/wPWpkGh0F2YiIgjgQ="));
            // Add ignores a null scl, leaving sign as the last child; an scl that already has a
            // parent is copied rather than moved.
            root.Add(scl);
            return root;
        }
    }
}
