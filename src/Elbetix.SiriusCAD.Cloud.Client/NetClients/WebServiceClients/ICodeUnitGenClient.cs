/*
 * Web service client contract: compiles a source directory plus an XElement into a result
 * directory and exposes a result handler.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    public interface ICodeUnitGenClient : IWEBServiceClient
    {
        ICodeGenResultHandler ResultHandler { get; }


        Task CompileAsync(CancellationToken cancellationToken, string sourceDir, XElement scl, string resultDir);

    }
}
