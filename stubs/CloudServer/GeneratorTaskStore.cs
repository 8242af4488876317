// Stand-in for the SiriusCAD cloud web service, not the real service: the task workflow of a code generator
// (create -> input -> progress -> result -> result files) with a plain generator that returns its input.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel.Task;
using Microsoft.AspNetCore.Http;

namespace CloudServer
{
    /// <summary>
    /// Tasks of one code generator. A task waits for input until a batch says the data loading is done,
    /// then it is generated in the background: every input file comes back as a result file under its
    /// part name; a task without input files ends with an error message and no files.
    /// </summary>
    public class GeneratorTaskStore
    {
        private readonly object _sync = new object();
        private readonly Dictionary<int, GeneratorTask> _tasks = new Dictionary<int, GeneratorTask>();
        private readonly string _generatorName;
        private int _lastTaskId;

        /// <param name="generatorName">Name of the generator in the messages.</param>
        public GeneratorTaskStore(string generatorName)
        {
            _generatorName = generatorName;
        }

        public AmCreateResult Create()
        {
            lock (_sync)
            {
                var task = new GeneratorTask(++_lastTaskId);
                task.Messages.Add($"{_generatorName}: task {task.Id} created, waiting for input data.");
                _tasks[task.Id] = task;
                return new AmCreateResult { id = task.Id, state = task.State, verifyClientAsk = null };
            }
        }

        public AmProgress PostInput(int taskId, List<GeneratorInputFile> files, string scl, bool dataLoadingDone, int progressSkip)
        {
            GeneratorTask task;
            lock (_sync)
            {
                task = Get(taskId);
                if (task.State != AmState.waitForInputData)
                {
                    throw new StoreException(StatusCodes.Status409Conflict, $"Task {taskId} does not wait for input data");
                }

                foreach (GeneratorInputFile file in files)
                {
                    task.InputFiles.Add(file);
                    task.Messages.Add($"Received {file.Name} ({file.Data.Length} bytes).");
                }
                if (!string.IsNullOrEmpty(scl))
                {
                    task.Scl = scl;
                    task.Messages.Add("Received the SCL element.");
                }
                if (dataLoadingDone)
                {
                    task.State = AmState.pending;
                    task.Messages.Add($"Input data loaded: {task.InputFiles.Count} file(s).");
                }
            }

            if (dataLoadingDone)
            {
                Task.Run(() => Generate(task));
            }

            return GetProgress(taskId, progressSkip);
        }

        public AmProgress GetProgress(int taskId, int progressSkip)
        {
            lock (_sync)
            {
                GeneratorTask task = Get(taskId);
                return new AmProgress
                {
                    state = task.State,
                    messages = task.Messages.Skip(progressSkip).ToList()
                };
            }
        }

        public AmResult GetResult(int taskId)
        {
            lock (_sync)
            {
                GeneratorTask task = Get(taskId);
                if (task.State != AmState.done)
                {
                    throw new StoreException(StatusCodes.Status409Conflict, $"Task {taskId} is not done");
                }
                return task.Result;
            }
        }

        public byte[] GetResultFile(int taskId, int fileId)
        {
            lock (_sync)
            {
                GeneratorTask task = Get(taskId);
                if (task.State != AmState.done || fileId < 1 || fileId > task.ResultFiles.Count)
                {
                    throw new StoreException(StatusCodes.Status404NotFound, $"Result file {fileId} of task {taskId} not found");
                }
                return task.ResultFiles[fileId - 1];
            }
        }

        private GeneratorTask Get(int taskId)
        {
            if (!_tasks.TryGetValue(taskId, out GeneratorTask task))
            {
                throw new StoreException(StatusCodes.Status404NotFound, $"Task {taskId} not found");
            }
            return task;
        }

        private void Generate(GeneratorTask task)
        {
            List<GeneratorInputFile> inputFiles;
            lock (_sync)
            {
                task.State = AmState.inProgress;
                task.Messages.Add($"{_generatorName}: generating.");
                inputFiles = task.InputFiles.ToList();
            }

            var result = new AmResult
            {
                resultData = new List<AmDataItemDescriptor>(),
                infoMessages = new List<AmMessage>(),
                warningMessages = new List<AmMessage>(),
                errorMessages = new List<AmMessage>(),
                workflowStepResults = new List<AmWorkflowStepResult>()
            };
            var resultFiles = new List<byte[]>();

            if (inputFiles.Count == 0)
            {
                result.errorMessages.Add(Message(1, "No input files: nothing to generate."));
            }
            else
            {
                foreach (GeneratorInputFile file in inputFiles)
                {
                    int slash = file.Name.LastIndexOf('/');
                    resultFiles.Add(file.Data);
                    result.resultData.Add(new AmDataItemDescriptor
                    {
                        id = resultFiles.Count,
                        name = file.Name,
                        fileName = file.Name.Substring(slash + 1),
                        fileDir = slash < 0 ? string.Empty : file.Name.Substring(0, slash)
                    });
                }
                result.infoMessages.Add(Message(1, $"{_generatorName}: {resultFiles.Count} result file(s) generated from {inputFiles.Count} input file(s)."));
            }

            lock (_sync)
            {
                task.Result = result;
                task.ResultFiles.AddRange(resultFiles);
                task.State = AmState.done;
                task.Messages.Add(result.errorMessages.Count > 0
                    ? $"{_generatorName}: finished with errors."
                    : $"{_generatorName}: finished.");
            }
        }

        private static AmMessage Message(int id, string text)
        {
            return new AmMessage { id = id, code = 0, argsDescr = AmArgsDescr.empty, text = text, args = new List<string>() };
        }
    }
}
