/*
 * Web service client contract: compiles a source directory into a result directory and exposes a
 * result handler; unlike ICodeUnitGenClient, it takes no XElement.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    public interface IIEDCodeGenClient : IWEBServiceClient
    {
        ICodeGenResultHandler ResultHandler { get; }


        Task CompileAsync(CancellationToken cancellationToken, string sourceDir, string resultDir);


    }
}
