using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Elbetix.SiriusCAD.Cloud.Client.Substitution;

namespace Elbetix.SiriusCAD.Cloud.Client.Tests
{
    /// <summary>
    /// Temp folder of one test: substitution file and data, local CDU repositories, user config.
    /// Points <see cref="DesignSubst.FilePath"/> at DesignSubst.xml inside the folder (absent until
    /// <see cref="WriteSubst(string[])"/>) and <see cref="UserConfigStore.FilePath"/> at a file inside it;
    /// restores both and deletes the folder on Dispose.
    /// </summary>
    internal sealed class SubstitutionFolder : IDisposable
    {
        /// <summary>URI given to the factories where nothing must be called.</summary>
        public const string Unreachable = "http://127.0.0.1:1/";

        private readonly string _oldSubstPath = DesignSubst.FilePath;
        private readonly string _oldConfigPath = UserConfigStore.FilePath;

        public SubstitutionFolder()
        {
            // A fresh GUID folder per instance keeps tests from seeing each other's files. The two
            // static paths are process-wide, though, so only one instance should be alive at a
            // time.
            Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            DesignSubst.FilePath = Combine("DesignSubst.xml");
            UserConfigStore.FilePath = Combine("UserConfigStore.xml");
        }

        public string Dir { get; }

        /// <summary>
        /// Tests write paths like "fb/a.s4l"; the slash is turned into the platform separator.
        /// </summary>
        public string Combine(string relativePath) => Path.Combine(Dir, relativePath.Replace('/', Path.DirectorySeparatorChar));

        public string CreateDir(string relativePath) => Directory.CreateDirectory(Combine(relativePath)).FullName;

        public string Write(string relativePath, string content)
        {
            var path = Combine(relativePath);
            // This creates any parent folders. For a bare file name the parent is Dir itself,
            // which already exists, so the call does nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        public void WriteSubst(params string[] fakeClients) => WriteSubst(Unreachable, true, fakeClients);

        public void WriteSubst(string cloudBaseUri, bool fakeEnabled, params string[] fakeClients)
        {
            // Values and fragments go in unescaped, so callers must pass well-formed XML.
            // bool.ToString gives "True"/"False", lowercased here to "true"/"false".
            Write("DesignSubst.xml",
                $"<DesignSubst><FakeEnabled>{fakeEnabled.ToString().ToLowerInvariant()}</FakeEnabled>" +
                $"<CloudBaseUri>{cloudBaseUri}</CloudBaseUri>{string.Concat(fakeClients)}</DesignSubst>");
        }

        /// <summary>Lists the given local repository folders in the user config.</summary>
        public void WriteUserConfig(params string[] repositoryDirs)
        {
            // This overwrites any earlier config. An empty array still writes an empty
            // FileSysCDURepositories element.
            new XElement("UserConfigStore",
                new XElement("FileSysCDURepositories", repositoryDirs.Select(d => new XElement("item", d))))
                .Save(UserConfigStore.FilePath);
        }

        /// <summary>&lt;FakeClient type="…FakeClients.<paramref name="fake"/>"&gt;, with <paramref name="extra"/> before its methods.</summary>
        public static string Fake(string fake, string extra, params string[] methods) =>
            $"<FakeClient type=\"Elbetix.SiriusCAD.Cloud.Client.FakeClients.{fake}\">{extra}<methods>{string.Concat(methods)}</methods></FakeClient>";

        /// <summary>A method whose active workflow runs the given actions.</summary>
        public static string Method(string name, params string[] actions) =>
            $"<method name=\"{name}\" activeWorkflow=\"ok\"><workflow name=\"ok\">{string.Concat(actions)}</workflow></method>";

        /// <summary>A method that only runs its result action <c>&lt;fake&gt;_&lt;method&gt;_ResultAction</c>.</summary>
        public static string Result(string fake, string method) => Method(method, Action($"{fake}_{method}_ResultAction"));

        /// <summary>
        /// The attributes go in verbatim after the type. When empty, they leave only a harmless
        /// trailing space.
        /// </summary>
        public static string Action(string type, string content = "", string attributes = "") =>
            $"<action type=\"Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions.{type}\" {attributes}>{content}</action>";

        /// <summary>Writes repository.xml of a CDU repository folder.</summary>
        public static void WriteRepository(string dir, Guid id, string name, string location = "Local")
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "repository.xml"),
                $"<repositoryInfo id=\"{id}\" repositoryLocation=\"{location}\" reposInterface=\"CDU\"><name>{name}</name></repositoryInfo>");
        }

        /// <summary>Writes a code unit (manifest + cdu) into a folder, by default under the repository's file names.</summary>
        public static void WriteCodeUnit(string dir, Guid typeId, string exportFileName, string body, string fileName = null)
        {
            // Without fileName, the files are named by typeId in its default hyphenated form, e.g.
            // "<guid>.manifest" and "<guid>.cdu".
            var path = Path.Combine(dir, fileName ?? typeId.ToString());
            File.WriteAllText(path + ".manifest", $"<manifest typeId=\"{typeId}\" exportFileName=\"{exportFileName}\"><summary /></manifest>");
            File.WriteAllText(path + ".cdu", body);
        }

        public void Dispose()
        {
            // The paths are restored before the delete, so later code never points into a removed
            // folder, even if the delete fails.
            DesignSubst.FilePath = _oldSubstPath;
            UserConfigStore.FilePath = _oldConfigPath;
            // An IOException, e.g. from a file still held open, is ignored and leaves the folder
            // in temp.
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>Progress receiver that keeps every reported message, in order.</summary>
    internal sealed class ProgressLog : IProgress<List<string>>
    {
        public List<string> Items { get; } = new List<string>();

        public void Report(List<string> value)
        {
            // Report may arrive from other threads; the lock keeps concurrent AddRange calls from
            // corrupting the list.
            lock (Items)
            {
                Items.AddRange(value);
            }
        }
    }
}
