// Stand-in for the SiriusCAD cloud web service, not the real service: a code generation task.
using System.Collections.Generic;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel.Task;

namespace CloudServer
{
    /// <summary>
    /// A task of a code generator: state, progress messages, input and, once done, result and result files.
    /// </summary>
    public class GeneratorTask
    {
        public GeneratorTask(int id)
        {
            Id = id;
            State = AmState.waitForInputData;
        }

        public int Id { get; }

        public AmState State { get; set; }

        public List<string> Messages { get; } = new List<string>();

        public List<GeneratorInputFile> InputFiles { get; } = new List<GeneratorInputFile>();

        /// <summary>SCL element sent with the input (code-unit generator), or null.</summary>
        public string Scl { get; set; }

        public AmResult Result { get; set; }

        /// <summary>Content of the result files; file id n is element n - 1.</summary>
        public List<byte[]> ResultFiles { get; } = new List<byte[]>();
    }
}
