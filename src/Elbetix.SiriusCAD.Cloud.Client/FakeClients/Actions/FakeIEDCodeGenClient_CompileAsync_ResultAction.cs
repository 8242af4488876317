using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Client;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Elbetix.SiriusCAD.Cloud.Client.Substitution;
using log4net;
using System.IO;

namespace Elbetix.SiriusCAD.Cloud.Client.FakeClients.Actions
{
    public class FakeIEDCodeGenClient_CompileAsync_ResultAction : WorkflowAction
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(FakeIEDCodeGenClient_CompileAsync_ResultAction));

        public FakeIEDCodeGenClient_CompileAsync_ResultAction()
        {

        }

        public string SourceDir { get; set; }
        public string ResultDir { get; set; }

        public override async Task<Object> RunAsync(CancellationToken cancellationToken)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // найдём cid-файл
                    var cidFiles = Directory.GetFiles(SourceDir, "*.cid");
                    // ICD files are only a fallback: when any .cid file exists, .icd files are
                    // ignored.
                    if (cidFiles.Length == 0)
                    {
                        cidFiles = Directory.GetFiles(SourceDir, "*.icd");
                    }
                    // Exactly one candidate file is required. Zero files fail here, and so do
                    // several, for example two .cid files in SourceDir.
                    if (1 != cidFiles.Length)
                    {
                        throw new ArgumentException("не найден файл CID/ICD");
                    }
                    var cidPath = cidFiles[0];

                    // The rewritten SCL keeps the source file name, so Save overwrites an existing
                    // file of that name in ResultDir.
                    var baseCidTargetPath = Path.Combine(ResultDir, Path.GetFileName(cidPath));

                    // Core1
                    var core1CidTargetPath = Path.Combine(
                        ResultDir, Path.GetFileNameWithoutExtension(baseCidTargetPath) + "_core1.bin"
                        );

                    // FileMode.CreateNew throws IOException if the file already exists, so any
                    // image left from an earlier run is deleted first.
                    if (File.Exists(core1CidTargetPath))
                    {
                        File.Delete(core1CidTargetPath);
                    }

                    using (var fs = new FileStream(core1CidTargetPath, FileMode.CreateNew, FileAccess.Write))
                    {
                        // The generator is seeded from the current millisecond, 0 to 999. The size
                        // is 70000 to 99999 bytes. For 75000, the loop writes 18 full 4096-byte
                        // blocks (73728 bytes) and the final write adds the remaining 1272.
                        var rnd = new Random(DateTime.Now.Millisecond);
                        var total = rnd.Next(70000, 100000);

                        var nblocks = total / 4096;
                        var lastBlockLen = total % 4096;
                        var blk = new byte[4096];

                        for (int i = 0; i < nblocks; i++)
                        {
                            rnd.NextBytes(blk);
                            fs.Write(blk, 0, 4096);
                        }
                        rnd.NextBytes(blk);
                        fs.Write(blk, 0, lastBlockLen);
                    }

                    // Core2
                    var core2CidTargetPath = Path.Combine(
                        ResultDir, Path.GetFileNameWithoutExtension(baseCidTargetPath) + "_core2.bin"
                        );
                     

                    if (File.Exists(core2CidTargetPath))
                    {
                        File.Delete(core2CidTargetPath);
                    }

                    using (var fs = new FileStream(core2CidTargetPath, FileMode.CreateNew, FileAccess.Write))
                    {
                        var rnd = new Random(DateTime.Now.Millisecond);
                        // Same block scheme as core1, with a size from 150000 to 249999 bytes.
                        var total = rnd.Next(150000, 250000);

                        var nblocks = total / 4096;
                        var lastBlockLen = total % 4096;
                        var blk = new byte[4096];

                        for (int i = 0; i < nblocks; i++)
                        {
                            rnd.NextBytes(blk);
                            fs.Write(blk, 0, 4096);
                        }
                        rnd.NextBytes(blk);
                        fs.Write(blk, 0, lastBlockLen);
                    }

                    // Add signature
                    var sclTargetDoc = XElement.Load(cidPath);
                    // A source file without an IED element leaves ied null, so the next query
                    // fails with NullReferenceException, which is wrapped below.
                    var ied = sclTargetDoc.Element(SclNs.scl + "IED");

                    var prevSign = from cn in ied.Elements(SclNs.scl + "Private")
                                   where (string)cn.Attribute("type") == "https://cad.vendor.example/schemas/cid/private/ied/sign/code"
                                   select cn;

                    // Existing signature entries are removed, so repeated compiles of the same
                    // file do not pile up. ToList is needed because removing nodes while
                    // enumerating the live query would break the iteration.
                    foreach (var cn in prevSign.ToList())
                    {
                        cn.Remove();
                    }
                    ied.AddFirst(new XElement(SclNs.scl + "Private",
                                             new XAttribute("type", "https://cad.vendor.example/schemas/cid/private/ied/sign/code"),
                                             new XAttribute("source", Path.GetFileName(core1CidTargetPath)),
                                             "========fake sign=================="));
                    // AddFirst prepends, so after both calls the core2 entry comes before the
                    // core1 entry, and both precede the IED's other children.
                    ied.AddFirst(new XElement(SclNs.scl + "Private",
                                             new XAttribute("type", "https://cad.vendor.example/schemas/cid/private/ied/sign/code"),
                                             new XAttribute("source", Path.GetFileName(core2CidTargetPath)),
                                             "========fake sign=================="));

                    sclTargetDoc.Save(baseCidTargetPath);

                    return new object();
                }
                catch (SubstitutionException ex)
                {
                    Log.Error(ex.Message);
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message, ex);
                    throw new SubstitutionException(ex.Message, ex);
                }
            })
         .ConfigureAwait(false);
        }

        public override void FromXML(XElement element)
        {
        }
    }
}
