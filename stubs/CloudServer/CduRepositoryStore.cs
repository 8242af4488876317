// Stand-in for the SiriusCAD cloud web service, not the real service: in-memory contents of the CDU repositories.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel;
using Elbetix.SiriusCAD.Cloud.Common;
using Microsoft.AspNetCore.Http;

namespace CloudServer
{
    /// <summary>
    /// Code units of each CDU repository, keyed by the type id of their manifest.
    /// </summary>
    public class CduRepositoryStore
    {
        private readonly object _sync = new object();
        private readonly Dictionary<Guid, SortedDictionary<Guid, CduItem>> _repositories = new Dictionary<Guid, SortedDictionary<Guid, CduItem>>();

        public List<AmCDUInfo> GetItems(Guid repositoryId)
        {
            lock (_sync)
            {
                return Items(repositoryId).Values
                    .Select(item => new AmCDUInfo { id = item.TypeId.ToString(), repositoryId = repositoryId.ToString(), manifest = item.ManifestText })
                    .ToList();
            }
        }

        public CduItem Find(Guid repositoryId, Guid typeId)
        {
            lock (_sync)
            {
                Items(repositoryId).TryGetValue(typeId, out CduItem item);
                return item;
            }
        }

        /// <summary>
        /// Adds or replaces the code unit whose manifest is given; the type id is read from the manifest.
        /// </summary>
        public CduItem Put(Guid repositoryId, byte[] manifest, byte[] cdu)
        {
            string manifestText;
            Guid typeId;
            try
            {
                using (var reader = new StreamReader(new MemoryStream(manifest), Encoding.UTF8, true))
                {
                    manifestText = reader.ReadToEnd();
                }
                typeId = CDUInfo.FromXML(XElement.Parse(manifestText)).TypeId;
            }
            catch (Exception ex)
            {
                throw new StoreException(StatusCodes.Status400BadRequest, "The manifest can't be read: " + ex.Message);
            }

            var item = new CduItem(typeId, manifest, manifestText, cdu);
            lock (_sync)
            {
                Items(repositoryId)[typeId] = item;
            }
            return item;
        }

        public void Delete(Guid repositoryId, Guid typeId)
        {
            lock (_sync)
            {
                if (!Items(repositoryId).Remove(typeId))
                {
                    throw new StoreException(StatusCodes.Status404NotFound, $"Code unit {typeId} not found");
                }
            }
        }

        private SortedDictionary<Guid, CduItem> Items(Guid repositoryId)
        {
            if (!_repositories.TryGetValue(repositoryId, out SortedDictionary<Guid, CduItem> items))
            {
                items = new SortedDictionary<Guid, CduItem>();
                _repositories[repositoryId] = items;
            }
            return items;
        }
    }
}
