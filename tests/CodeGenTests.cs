using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel.Task;
using Elbetix.SiriusCAD.Cloud.Common;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Xunit;

namespace Elbetix.SiriusCAD.Cloud.Client.Tests
{
    /// <summary>
    /// Cloud code generation (IED and code unit) through the factories: the task workflow, the result files and
    /// the result handler. Each workflow step pauses 1 s, so the runs are few.
    /// </summary>
    public class CodeGenTests : CloudServerTests
    {
        public CodeGenTests(CloudServerFixture server)
            : base(server)
        {
        }

        [Fact]
        public async Task IEDProjectIsCompiledAndItsResultFilesAreWrittenIntoTheResultDir()
        {
            // Both folders come from NewDir, so the base class deletes them when the test is
            // disposed.
            string source = NewDir(), result = NewDir();
            TempDir.Write(source, "bay.cid", "<SCL>bay</SCL>");
            TempDir.Write(source, "logic/breaker.st", "trip := 1;");
            var handler = new ResultRecorder();
            var progress = new ProgressLog();

            // Authorized adds the Bearer token of the fixture's first account; without it the
            // server's /api middleware answers 401 "Not signed in".
            await Server.Authorized(IEDCodeGenClientFactory.CreateInstance(progress, Server.BaseUri, handler)).CompileAsync(None, source, result);

            Assert.Equal("<SCL>bay</SCL>", File.ReadAllText(Path.Combine(result, "bay.cid")));
            Assert.Equal("trip := 1;", File.ReadAllText(Path.Combine(result, "logic", "breaker.st")));
            Assert.Empty(handler.Result.errorMessages);
            // Result items name nested files with '/' (on disk they sit in
            // result/logic/breaker.st), and the OrderBy keeps the check independent of the order
            // in which the items are listed.
            Assert.Equal(new[] { "bay.cid", "logic/breaker.st" }, handler.Result.resultData.Select(d => d.name).OrderBy(n => n));
            // 10 bytes is the UTF-8 length of "trip := 1;": four letters, two spaces, ":=", "1"
            // and ";".
            Assert.Contains("Received logic/breaker.st (10 bytes).", progress.Items);
        }

        [Fact]
        public async Task CodeUnitIsGeneratedFromTheProjectAndTheScl()
        {
            string source = NewDir(), result = NewDir();
            TempDir.Write(source, "unit.s4f", "<project name=\"Breaker\" />");
            var handler = new ResultRecorder();
            var progress = new ProgressLog();
            var scl = new XElement("SCL", new XElement("IED", new XAttribute("name", "Bay1")));

            // The code unit generator takes the SCL element as its own argument, beside the source
            // folder.
            await Server.Authorized(CodeUnitGenClientFactory.CreateInstance(progress, Server.BaseUri, handler)).CompileAsync(None, source, scl, result);

            Assert.Equal("<project name=\"Breaker\" />", File.ReadAllText(Path.Combine(result, "unit.s4f")));
            Assert.Equal("unit.s4f", Assert.Single(handler.Result.resultData).fileName);
            Assert.Contains("Received the SCL element.", progress.Items);
        }

        [Fact]
        public async Task ResultWithErrorsIsHandedToTheHandlerThenRaised()
        {
            var handler = new ResultRecorder();
            IIEDCodeGenClient client = Server.Authorized(IEDCodeGenClientFactory.CreateInstance(null, Server.BaseUri, handler));

            // Two empty folders give no input files; the assertion below shows the handler still
            // receives the result before the client raises.
            await Assert.ThrowsAsync<CloudOperationException>(() => client.CompileAsync(None, NewDir(), NewDir()));

            Assert.Equal("No input files: nothing to generate.", Assert.Single(handler.Result.errorMessages).text);
        }

        /// <summary>
        /// One case escapes through fileDir "..", the other through fileName "../escaped.txt"; from
        /// the result folder parent/out, both point to parent/escaped.txt.
        /// </summary>
        [Theory]
        [InlineData("iedgenerator", "..", "escaped.txt")]
        [InlineData("cdugenerator", "", "../escaped.txt")]
        public async Task ResultFileWhoseNameLeavesTheResultDirIsRefused(string generator, string fileDir, string fileName)
        {
            var answer = new AmResult
            {
                resultData = new List<AmDataItemDescriptor> { new AmDataItemDescriptor { id = 1, name = "escaped", fileName = fileName, fileDir = fileDir } },
                infoMessages = new List<AmMessage>(),
                warningMessages = new List<AmMessage>(),
                errorMessages = new List<AmMessage>(),
                workflowStepResults = new List<AmWorkflowStepResult>()
            };
            // The listener answers the task workflow with the fewest steps. Creating returns id 1
            // waiting for input, and posting input returns done. The result lists item 1, which it
            // serves as "payload". It checks no Authorization header, so the clients are used
            // without Authorized.
            await using LocalListener listener = await LocalListener.StartAsync(app =>
            {
                string prefix = "/api/" + generator;
                app.MapPost(prefix, () => Json(new AmCreateResult { id = 1, state = AmState.waitForInputData }));
                app.MapPost(prefix + "/1/input", () => Json(new AmProgress { state = AmState.done, messages = new List<string>() }));
                app.MapGet(prefix + "/1/result", () => Json(answer));
                app.MapGet(prefix + "/1/result/1", () => Results.Text("payload"));
            });
            // Source and result are siblings under parent, so a file that escaped would land in
            // parent, where the last assertion looks.
            string parent = NewDir(), source = Directory.CreateDirectory(Path.Combine(parent, "src")).FullName;
            string result = Directory.CreateDirectory(Path.Combine(parent, "out")).FullName;

            // A null result handler is passed here; the refusal is seen through the exception and
            // the missing file alone.
            await Assert.ThrowsAsync<CloudOperationException>(() => generator == "iedgenerator"
                ? IEDCodeGenClientFactory.CreateInstance(null, listener.BaseUri, null).CompileAsync(None, source, result)
                : CodeUnitGenClientFactory.CreateInstance(null, listener.BaseUri, null).CompileAsync(None, source, new XElement("SCL"), result));

            Assert.False(File.Exists(Path.Combine(parent, "escaped.txt")));
        }

        private static IResult Json(object value) => Results.Text(JsonConvert.SerializeObject(value), "application/json");

        /// <summary>
        /// Keeps the last AmResult passed in, so that a test can inspect it after the run ends or
        /// throws.
        /// </summary>
        private sealed class ResultRecorder : ICodeGenResultHandler
        {
            public AmResult Result { get; private set; }

            public void HandleResult(AmResult result) => Result = result;
        }
    }
}
