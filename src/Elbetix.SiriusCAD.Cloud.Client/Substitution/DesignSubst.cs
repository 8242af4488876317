/*
 * Reads an XML substitution file that tells the client factories whether to use Fake clients, and
 * gives the cloud base URI. LoadFromFile returns null when the file is absent. Otherwise it
 * requires <FakeEnabled> and <CloudBaseUri>, then for each <FakeClient> it creates the named type
 * by reflection, gives it the file's folder and lets it read its own element. Every failure during
 * loading ends as a SubstitutionException, and element-level errors name the element through
 * GetXElementPath. FilePath and SubstBaseDir are static, so every caller shares them, and
 * SubstBaseDir is overwritten on each load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Linq;
using log4net;
using Elbetix.SiriusCAD.Cloud.Client.FakeClients;

namespace Elbetix.SiriusCAD.Cloud.Client.Substitution
{
    /// <summary>
    /// Design substitution: the Fake clients that the client factories hand out instead of the Net clients.
    /// </summary>
    /// <remarks>
    /// The substitution file (<see cref="FilePath"/>):
    /// <code>
    /// &lt;DesignSubst&gt;
    ///   &lt;FakeEnabled&gt;true&lt;/FakeEnabled&gt;
    ///   &lt;CloudBaseUri&gt;http://127.0.0.1:5000/&lt;/CloudBaseUri&gt;
    ///   &lt;FakeClient type="Elbetix.SiriusCAD.Cloud.Client.FakeClients.FakeLoginClient"&gt;…&lt;/FakeClient&gt;
    /// &lt;/DesignSubst&gt;
    /// </code>
    /// The content of each &lt;FakeClient&gt; element is read by the FromXML of that Fake client.
    /// The data of the Fake clients lies in the folder of the substitution file (<see cref="SubstBaseDir"/>).
    /// </remarks>
    public class DesignSubst
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DesignSubst));

        /// <summary>
        /// Sets the default location inside the current user's application data folder. FilePath
        /// has a public setter, so it can be pointed elsewhere before LoadFromFile is called.
        /// </summary>
        static DesignSubst()
        {
            FilePath =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Vendor", "SiriusCAD", "Cloud", "Client", "DesignSubst.xml");
        }

        /// <summary>
        /// Path of the substitution file.
        /// </summary>
        public static string FilePath { get; set; }

        /// <summary>
        /// Folder of the last loaded substitution file: the base folder of the substitution data.
        /// </summary>
        public static string SubstBaseDir { get; private set; }

        /// <summary>
        /// Taken from &lt;FakeEnabled&gt;. Loading fails instead of defaulting when that element is
        /// missing or is not a boolean.
        /// </summary>
        public bool FakeEnabled { get; private set; }

        /// <summary>
        /// Always absolute, because a relative text in &lt;CloudBaseUri&gt; makes loading fail.
        /// </summary>
        public Uri CloudBaseUri { get; private set; }

        /// <summary>
        /// Fake clients by the full name of their type.
        /// </summary>
        public IDictionary<string, FakeWEBServiceClient> FakeClients { get; private set; } = new Dictionary<string, FakeWEBServiceClient>();

        /// <summary>
        /// Private, so instances come only from LoadFromFile.
        /// </summary>
        private DesignSubst()
        {
        }

        /// <summary>
        /// Loads the substitution file.
        /// </summary>
        /// <returns>null when there is no substitution file</returns>
        public static DesignSubst LoadFromFile()
        {
            string filePath = FilePath;
            // A null, empty or nonexistent path is not an error: it means no substitution and
            // returns null without logging.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return null;
            }

            try
            {
                Log.InfoFormat(@"DesignSubst.LoadFromFile({0}) started...", filePath);

                var root = XElement.Load(filePath);
                // Set before the clients are built because each Fake client copies it below.
                // GetFullPath makes it absolute even when FilePath is relative.
                SubstBaseDir = Path.GetDirectoryName(Path.GetFullPath(filePath));

                var result = new DesignSubst();

                var eEnabled = root.Element(@"FakeEnabled");
                if (eEnabled == null)
                {
                    throw new SubstitutionException(string.Format(@"Error substitution file loading: {0} <FakeEnabled> required",
                        GetXElementPath(root)));
                }
                bool fakeEnabled;
                // Trim allows whitespace or line breaks around the text. bool.TryParse accepts
                // true or false in any letter case; anything else fails.
                if (!bool.TryParse(eEnabled.Value.Trim(), out fakeEnabled))
                {
                    throw new SubstitutionException(string.Format(@"Error substitution file loading: {0} is not valid",
                        GetXElementPath(eEnabled)));
                }
                result.FakeEnabled = fakeEnabled;

                var eUri = root.Element(@"CloudBaseUri");
                if (eUri == null)
                {
                    throw new SubstitutionException(string.Format(@"Error substitution file loading: {0} <CloudBaseUri> required",
                        GetXElementPath(root)));
                }
                Uri cloudBaseUri;
                if (!Uri.TryCreate(eUri.Value.Trim(), UriKind.Absolute, out cloudBaseUri))
                {
                    throw new SubstitutionException(string.Format(@"Error substitution file loading: {0} is not valid",
                        GetXElementPath(eUri)));
                }
                result.CloudBaseUri = cloudBaseUri;

                // Zero FakeClient elements are allowed and leave FakeClients empty.
                foreach (var eFake in root.Elements(@"FakeClient"))
                {
                    var attrType = eFake.Attribute(@"type");
                    if (attrType == null || string.IsNullOrEmpty(attrType.Value))
                    {
                        throw new SubstitutionException(string.Format(@"Error substitution file loading: {0} [type] required",
                            GetXElementPath(eFake)));
                    }
                    // The type is looked up by full name only in the assembly that defines
                    // FakeWEBServiceClient, and it must derive from that class. Activator then
                    // needs a parameterless constructor, and a failure there is wrapped by the
                    // general catch.
                    var fakeType = typeof(FakeWEBServiceClient).Assembly.GetType(attrType.Value);
                    if (fakeType == null || !typeof(FakeWEBServiceClient).IsAssignableFrom(fakeType))
                    {
                        throw new SubstitutionException(string.Format(@"Error substitution file loading: {0}, type ""{1}"" is not valid",
                            GetXElementPath(eFake), attrType.Value));
                    }
                    var fake = (FakeWEBServiceClient)Activator.CreateInstance(fakeType);
                    // Assigned before FromXML, so the folder is already available while the client
                    // reads its element.
                    fake.SubstBaseDir = SubstBaseDir;
                    fake.FromXML(eFake);
                    // Keyed by full type name. A second FakeClient of the same type makes Add
                    // throw, and the general catch turns that into a SubstitutionException.
                    result.FakeClients.Add(fakeType.FullName, fake);
                }

                Log.InfoFormat(@"DesignSubst.LoadFromFile({0}) done: FakeEnabled={1}, {2} fake clients",
                    filePath, result.FakeEnabled, result.FakeClients.Count);
                return result;
            }
            catch (SubstitutionException ex)
            {
                // These errors already carry the element path, so they are logged and rethrown as
                // they are.
                Log.Error(ex.Message, ex);
                throw;
            }
            catch (Exception ex)
            {
                // All other failures, such as malformed XML or a client's own FromXML error, are
                // wrapped with the file path and the original message.
                Log.Error(ex.Message, ex);
                throw new SubstitutionException(string.Format(@"Error substitution file loading: {0}: {1}", filePath, ex.Message), ex);
            }
        }

        /// <summary>
        /// Builds a dotted path from the root down by recursing to the parents first. For example,
        /// &lt;FakeClient type="X"&gt; under &lt;DesignSubst&gt; gives
        /// "&lt;DesignSubst&gt;.&lt;FakeClient&gt; [type=X]". Null gives an empty string, and a
        /// type attribute is shown at any level.
        /// </summary>
        private static string GetXElementPath(XElement e)
        {
            if (e == null) return string.Empty;
            var result = new StringBuilder();
            if (e.Parent != null)
            {
                result.Append(GetXElementPath(e.Parent));
                result.Append(@".");
            }
            result.Append(@"<");
            result.Append(e.Name);
            result.Append(@">");
            var attr = e.Attribute(@"type");
            if (attr != null)
            {
                result.Append(@" [type=");
                result.Append(attr.Value);
                result.Append(@"]");
            }
            return result.ToString();
        }
    }
}
