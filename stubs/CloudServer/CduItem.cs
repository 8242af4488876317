// Stand-in for the SiriusCAD cloud web service, not the real service: a code unit kept in a CDU repository.
using System;

namespace CloudServer
{
    /// <summary>
    /// A code unit as uploaded: its manifest and cdu files, and the manifest text.
    /// </summary>
    public class CduItem
    {
        public CduItem(Guid typeId, byte[] manifest, string manifestText, byte[] cdu)
        {
            TypeId = typeId;
            Manifest = manifest;
            ManifestText = manifestText;
            Cdu = cdu;
        }

        public Guid TypeId { get; }

        public byte[] Manifest { get; }

        public string ManifestText { get; }

        public byte[] Cdu { get; }
    }
}
