// Stand-in for the SiriusCAD cloud web service, not the real service: FB coded and LN templates read from a folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel;
using Elbetix.SiriusCAD.Cloud.Common;

namespace CloudServer
{
    /// <summary>
    /// Templates of the template repositories: &lt;folder&gt;/&lt;repositoryId&gt;/*.s4l (FB coded) and *.lnt (LN),
    /// described by the attributes of their root element as <see cref="FBCodedTemplateInfo.Load"/> and
    /// <see cref="LNTemplateInfo.Load"/> read them. A repository without a folder has no templates.
    /// </summary>
    public class TemplateFolder
    {
        private readonly string _baseDir;

        /// <param name="baseDir">Folder of the template repositories (the TemplateDir setting), may be empty.</param>
        public TemplateFolder(string baseDir)
        {
            _baseDir = baseDir;
        }

        public List<AmFBCodedTemplateInfo> GetFBCodedTemplates(AmRepositoryInfo repository)
        {
            var result = new List<AmFBCodedTemplateInfo>();
            foreach (string file in Files(Guid.Parse(repository.id), "*.s4l"))
            {
                FBCodedTemplateInfo info = FBCodedTemplateInfo.Load(XElement.Load(file));
                result.Add(new AmFBCodedTemplateInfo
                {
                    id = info.Id.ToString(),
                    repositoryId = repository.id,
                    category = info.Category,
                    name = info.Name,
                    typeName = info.TypeName,
                    defaultLang = repository.repositoryDefaultLang,
                    descResources = new[] { new AmLocalStringItem { lang = repository.repositoryDefaultLang, value = info.Description } },
                    palettePathResources = new[] { new AmLocalStringItem { lang = repository.repositoryDefaultLang, value = info.PalettePath } },
                    deprecated = false
                });
            }
            return result;
        }

        public List<AmLNTemplateInfo> GetLNTemplates(AmRepositoryInfo repository)
        {
            var result = new List<AmLNTemplateInfo>();
            foreach (string file in Files(Guid.Parse(repository.id), "*.lnt"))
            {
                LNTemplateInfo info = LNTemplateInfo.Load(XElement.Load(file));
                result.Add(new AmLNTemplateInfo
                {
                    id = info.Id.ToString(),
                    repositoryId = repository.id,
                    lnClass = info.LnClass,
                    defaultLang = repository.repositoryDefaultLang,
                    descResources = new[] { new AmLocalStringItem { lang = repository.repositoryDefaultLang, value = info.Description } },
                    palettePathResources = new[] { new AmLocalStringItem { lang = repository.repositoryDefaultLang, value = info.PalettePath } },
                    deprecated = false
                });
            }
            return result;
        }

        /// <summary>
        /// Content of the *.s4l file of the template; null when there is none.
        /// </summary>
        public byte[] FindFBCodedTemplate(Guid repositoryId, Guid id)
        {
            string file = Files(repositoryId, "*.s4l").FirstOrDefault(f => FBCodedTemplateInfo.Load(XElement.Load(f)).Id == id);
            return file == null ? null : File.ReadAllBytes(file);
        }

        /// <summary>
        /// Content of the *.lnt file of the template; null when there is none.
        /// </summary>
        public byte[] FindLNTemplate(Guid repositoryId, Guid id)
        {
            string file = Files(repositoryId, "*.lnt").FirstOrDefault(f => LNTemplateInfo.Load(XElement.Load(f)).Id == id);
            return file == null ? null : File.ReadAllBytes(file);
        }

        private IEnumerable<string> Files(Guid repositoryId, string pattern)
        {
            if (string.IsNullOrEmpty(_baseDir))
            {
                return Enumerable.Empty<string>();
            }
            string dir = Path.Combine(_baseDir, repositoryId.ToString());
            if (!Directory.Exists(dir))
            {
                return Enumerable.Empty<string>();
            }
            return Directory.GetFiles(dir, pattern).OrderBy(f => f, StringComparer.Ordinal);
        }
    }
}
