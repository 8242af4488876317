/*
 * Receives the AmResult that a code generation client hands over.
 */
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel.Task;

namespace Elbetix.SiriusCAD.Cloud.Client
{

    public interface ICodeGenResultHandler
    {
        void HandleResult(AmResult result);
    }


}
