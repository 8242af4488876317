/*
 * Drives each client factory through a substitution file written into a fresh SubstitutionFolder
 * and checks what comes back. When a fake is listed and enabled, the factory returns it, and its
 * calls replay the method's active workflow of actions: delays, progress, results from inline
 * content or from files in the folder, and exceptions. The file-backed fakes are checked for
 * reading templates, repositories and code-generation input from the folder, and for keeping admin
 * records in XML files whose counters number new records. Malformed files must be refused with a
 * SubstitutionException naming the element at fault. Without a usable fake, the factory must build
 * the net client, which is checked against a one-shot local TCP server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Elbetix.SiriusCAD.Cloud.Client.FakeClients;
using Elbetix.SiriusCAD.Cloud.Client.NetClients;
using Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel.Task;
using Elbetix.SiriusCAD.Cloud.Client.Substitution;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using Xunit;
using static Elbetix.SiriusCAD.Cloud.Client.Tests.SubstitutionFolder;

namespace Elbetix.SiriusCAD.Cloud.Client.Tests
{
    /// <summary>
    /// Each test creates its own SubstitutionFolder with a using declaration, so the static
    /// substitution and user-config paths point into that test's folder until the method returns.
    /// </summary>
    public class SubstitutionTests
    {
        /// <summary>
        /// Short alias so each client call can pass CancellationToken.None as its first argument.
        /// </summary>
        private static readonly CancellationToken None = CancellationToken.None;

        [Fact]
        public async Task FactoriesHandOutTheConfiguredFakesWhichReplayTheirWorkflow()
        {
            using var folder = new SubstitutionFolder();
            var repoId = Guid.NewGuid();
            // The login fake's workflow runs in order: a 150 ms delay, a progress report of two
            // items, then the result, whose content has surrounding spaces; the expected token
            // "token-1" shows the result action is expected to trim it.
            folder.WriteSubst(
                Fake("FakeLoginClient", "",
                    Method("LoginEmployeeAsync",
                        Action("DelayAction", attributes: "delay=\"150\""),
                        Action("ProgressAction", "<item>Signing in</item><item>Checking the account</item>"),
                        Action("FakeLoginClient_LoginAsync_ResultAction", "<content> token-1 </content>"))),
                Fake("FakeInfoClient", "",
                    Method("GetAvailableResourcesAsync", Action("FakeInfoClient_GetAvailableResourcesAsync_ResultAction",
                        "<content><identityParams id=\"7\"><roles><rolesAreaRoles rolesAreaId=\"1\" roles=\"CDURepoReader\" />" +
                        "<rolesAreaRoles rolesAreaId=\"2\" roles=\"InformationPresenter\" /></roles></identityParams>" +
                        $"<cduRepositoryRoles><repositoryRoles roles=\"CDURepoReader\"><repositoryInfo id=\"{repoId}\" repositoryLocation=\"Cloud\">" +
                        "<name>Code units</name></repositoryInfo></repositoryRoles></cduRepositoryRoles></content>")),
                    Method("GetVersionInfoAsync", Action("FakeInfoClient_GetVersionInfoAsync_ResultAction", "<content cadLibVersion=\"9.1.2\" />"))));

            var progress = new ProgressLog();
            // Unreachable points at port 1 on loopback, so a net client would have no server to
            // reach; getting a token back shows the returned client is the fake.
            var login = LoginClientFactory.CreateInstance(progress, Unreachable);
            var watch = Stopwatch.StartNew();
            var token = await login.LoginEmployeeAsync(None, "smith", "secret", null);

            Assert.IsType<FakeLoginClient>(login);
            Assert.Equal("token-1", token);
            // 140 rather than 150 leaves 10 ms of slack below the configured delay while still
            // showing that the DelayAction waited.
            Assert.True(watch.ElapsedMilliseconds >= 140, $"the workflow took {watch.ElapsedMilliseconds} ms");
            // Both items of the ProgressAction reach the IProgress given to the factory, in file
            // order.
            Assert.Equal(new[] { "Signing in", "Checking the account" }, progress.Items);

            // A null progress receiver is passed here; this fake's workflows have no
            // ProgressAction.
            var info = InfoClientFactory.CreateInstance(null, Unreachable);
            var resources = await info.GetAvailableResourcesAsync(None);
            Assert.IsType<FakeInfoClient>(info);
            // Roles from the two rolesAreaRoles entries, areas 1 and 2, are expected to be
            // combined with a bitwise OR into IntegralUserRoles.
            Assert.Equal(UserRoles.CDURepoReader | UserRoles.InformationPresenter, resources.IdentityParams.IntegralUserRoles);
            // The repository id is generated for each run and embedded in the content, so matching
            // it shows the result was parsed from the file rather than defaulted.
            var repo = Assert.Single(resources.CDURepositoryRoles).RepositoryInfo;
            Assert.Equal(repoId, repo.Id);
            Assert.Equal(RepositoryLocation.Cloud, repo.RepositoryLocation);
            Assert.Equal("Code units", repo.Name);
            // The version comes from the cadLibVersion attribute of the content element.
            Assert.Equal("9.1.2", (await info.GetVersionInfoAsync(None)).CADLibVersion);
        }

        [Fact]
        public async Task TemplateRepositoryFakesServeTheTemplateFilesOfTheSubstitutionFolder()
        {
            using var folder = new SubstitutionFolder();
            // The two repository ids go to the factories and come back through
            // GetRepositoryInfoAsync; overcurrent and breaker select the templates fetched by id;
            // the other two templates get throwaway ids.
            Guid fbRepo = Guid.NewGuid(), overcurrent = Guid.NewGuid(), lnRepo = Guid.NewGuid(), breaker = Guid.NewGuid();
            // Template files go into fb and ln subfolders, which the fakes find through
            // S4lSourceDir and LNTSourceDir, given relative to the folder.
            folder.Write("fb/overcurrent.s4l", $"<fbTemplate id=\"{overcurrent}\" name=\"Overcurrent\" typeName=\"PTOC_FB\"><body /></fbTemplate>");
            folder.Write("fb/distance.s4l", $"<fbTemplate id=\"{Guid.NewGuid()}\" name=\"Distance\" typeName=\"PDIS_FB\" />");
            folder.Write("ln/xcbr.lnt", $"<lnTemplate id=\"{breaker}\" repositoryId=\"{lnRepo}\" lnClass=\"XCBR\"><body /></lnTemplate>");
            folder.Write("ln/xswi.lnt", $"<lnTemplate id=\"{Guid.NewGuid()}\" repositoryId=\"{lnRepo}\" lnClass=\"XSWI\" />");
            // Local helper that builds a GetRepositoryInfoAsync method for either fake; its result
            // content carries a repository info with the given id and name.
            string info(string fake, Guid id, string name) => Method("GetRepositoryInfoAsync", Action($"{fake}_GetRepositoryInfoAsync_ResultAction",
                $"<content><repositoryInfo id=\"{id}\" repositoryLocation=\"Cloud\"><name>{name}</name></repositoryInfo></content>"));
            const string fbFake = "FakeFBCodedTemplateRepositoryClient", lnFake = "FakeLNTemplateRepositoryClient";
            folder.WriteSubst(
                Fake(fbFake, "<S4lSourceDir>fb</S4lSourceDir>",
                    info(fbFake, fbRepo, "FB templates"), Result(fbFake, "EnumMembersAsync"), Result(fbFake, "GetFBTemplateAsync")),
                Fake(lnFake, "<LNTSourceDir>ln</LNTSourceDir>",
                    info(lnFake, lnRepo, "LN templates"), Result(lnFake, "EnumMembersAsync"), Result(lnFake, "GetLNTemplateAsync")));

            var fb = FBCodedTemplateRepositoryClientFactory.CreateInstance(null, Unreachable, fbRepo);
            Assert.IsType<FakeFBCodedTemplateRepositoryClient>(fb);
            Assert.Equal("FB templates", (await fb.GetRepositoryInfoAsync(None)).Name);
            // Sorting the names makes the check independent of the order in which the fake
            // enumerates the folder's files.
            Assert.Equal(new[] { "Distance", "Overcurrent" }, (await fb.EnumMembersAsync(None)).Select(t => t.Name).OrderBy(n => n));
            // Fetching by id returns the template's XML element, so the file's own attributes,
            // such as typeName, can be read from it.
            Assert.Equal("PTOC_FB", (string)(await fb.GetTemplateAsync(None, overcurrent)).Attribute("typeName"));

            var ln = LNTemplateRepositoryClientFactory.CreateInstance(null, Unreachable, lnRepo);
            Assert.IsType<FakeLNTemplateRepositoryClient>(ln);
            Assert.Equal("LN templates", (await ln.GetRepositoryInfoAsync(None)).Name);
            // Same check for the LN templates, sorted by lnClass.
            Assert.Equal(new[] { "XCBR", "XSWI" }, (await ln.EnumMembersAsync(None)).Select(t => t.LnClass).OrderBy(n => n));
            Assert.Equal("XCBR", (string)(await ln.GetLNTemplateAsync(None, breaker)).Attribute("lnClass"));
        }

        [Fact]
        public async Task TemplateRepositoryFakesAnswerEveryCallAfresh()
        {
            using var folder = new SubstitutionFolder();
            // One id is shared by the FB and the LN template, which live in separate folders
            // served by separate fakes.
            var id = Guid.NewGuid();
            folder.Write("fb/a.s4l", $"<fbTemplate id=\"{id}\" name=\"Overcurrent\" />");
            folder.Write("ln/a.lnt", $"<lnTemplate id=\"{id}\" lnClass=\"XCBR\" />");
            const string fbFake = "FakeFBCodedTemplateRepositoryClient", lnFake = "FakeLNTemplateRepositoryClient";
            folder.WriteSubst(
                Fake(fbFake, "<S4lSourceDir>fb</S4lSourceDir>", Result(fbFake, "EnumMembersAsync"), Result(fbFake, "GetFBTemplateAsync")),
                Fake(lnFake, "<LNTSourceDir>ln</LNTSourceDir>", Result(lnFake, "EnumMembersAsync"), Result(lnFake, "GetLNTemplateAsync")));

            // A random repository id is enough, because no GetRepositoryInfoAsync method is
            // configured and the template lookups below do not depend on it.
            var fb = FBCodedTemplateRepositoryClientFactory.CreateInstance(null, Unreachable, Guid.NewGuid());
            // The first enumeration is discarded. The second must still hold exactly one template,
            // so repeated calls are expected not to accumulate entries.
            await fb.EnumMembersAsync(None);
            Assert.Single(await fb.EnumMembersAsync(None));
            Assert.NotNull(await fb.GetTemplateAsync(None, id));
            // An id with no template file gives null rather than an exception.
            Assert.Null(await fb.GetTemplateAsync(None, Guid.NewGuid()));

            var ln = LNTemplateRepositoryClientFactory.CreateInstance(null, Unreachable, Guid.NewGuid());
            await ln.EnumMembersAsync(None);
            Assert.Single(await ln.EnumMembersAsync(None));
            Assert.NotNull(await ln.GetLNTemplateAsync(None, id));
            Assert.Null(await ln.GetLNTemplateAsync(None, Guid.NewGuid()));
        }

        [Fact]
        public async Task CDURepositoryFakeReportsItsRepositoryAsCloud()
        {
            using var folder = new SubstitutionFolder();
            var id = Guid.NewGuid();
            // The repository folder is named by its id under repos, which the fake reaches through
            // RepositoriesDir; repository.xml declares Cloud, and the fake is expected to report
            // exactly that.
            WriteRepository(folder.CreateDir("repos/" + id), id, "Cloud units", location: "Cloud");
            const string cduFake = "FakeCDURepositoryClient";
            folder.WriteSubst(Fake(cduFake, "<RepositoriesDir>repos</RepositoriesDir>", Result(cduFake, "GetRepositoryInfoAsync")));

            // Only GetRepositoryInfoAsync is configured for this fake.
            var info = await CDURepositoryClientFactory.CreateInstance(null, Unreachable, id).GetRepositoryInfoAsync(None);

            Assert.Equal(id, info.Id);
            Assert.Equal(RepositoryLocation.Cloud, info.RepositoryLocation);
        }

        [Fact]
        public async Task CodeGeneratorFakesWriteTheirResultsAndTheDaidFakeReadsItsJsonFile()
        {
            using var folder = new SubstitutionFolder();
            // Private element type that marks the sign entries the IED code generator rewrites;
            // the value is only compared as a string.
            const string signType = "https://cad.vendor.example/schemas/cid/private/ied/sign/code";
            var typeId = Guid.NewGuid();
            // The source CID already holds one such Private, with source old.bin, so the
            // assertions below also show that the generator replaces it rather than adding to it.
            var cidPath = folder.Write("src/Bay1.v2.cid",
                $"<SCL xmlns=\"{SclNs.scl}\"><IED name=\"Bay1\"><Private type=\"{signType}\" source=\"old.bin\" /></IED></SCL>");
            // The project's id becomes the manifest's typeId and the base name of the manifest and
            // cdu files; its LnProperties class and English description feed the manifest summary.
            folder.Write("src/unit.s4f", $"<project id=\"{typeId}\" defaultLang=\"en\"><summary><desc><local lang=\"en\">Breaker</local></desc></summary>" +
                "<LnProperties class=\"XCBR\" /></project>");
            // Result file under a folder named after the fake; the CompileAsync workflow names it
            // through amResFileName. Its warning message has no text attribute.
            folder.Write("FakeCodeUnitGenClient/result.xml",
                "<AmResult><infoMessages><AmMessage id=\"1\" code=\"7\" text=\"compiled\" argsDescr=\"empty\" /></infoMessages>" +
                "<warningMessages><AmMessage id=\"2\" code=\"8\" argsDescr=\"empty\" /></warningMessages></AmResult>");
            // JSON that the DAID fake reads from this fixed file name in the folder's root; it
            // holds one item with id 5.
            folder.Write("FakeDAIDCollectionItemClientPath", "[{\"Id\":5,\"IedName\":\"Bay1\",\"DaPath\":[\"stVal\"]}]");
            var srcDir = folder.Combine("src");
            var resultDir = folder.CreateDir("out");
            folder.WriteSubst(
                Fake("FakeIEDCodeGenClient", "", Result("FakeIEDCodeGenClient", "CompileAsync")),
                Fake("FakeCodeUnitGenClient", "", Method("CompileAsync",
                    Action("FakeCodeUnitGenClient_CompileAsync_ResultAction"),
                    Action("FakeCodeUnitGenClient_CompileAsync_GetAmResultAction", "<amResFileName>result.xml</amResFileName>"))),
                Fake("FakeDAIDCollectionItemClient", "", Result("FakeDAIDCollectionItemClient", "postDAIDCollection")));

            // CompileAsync reads srcDir and writes the output CID and its sign files into
            // resultDir.
            await IEDCodeGenClientFactory.CreateInstance(null, Unreachable, null).CompileAsync(None, srcDir, resultDir);
            var signs = XElement.Load(Path.Combine(resultDir, "Bay1.v2.cid")).Element(SclNs.scl + "IED").Elements(SclNs.scl + "Private")
                .Where(p => (string)p.Attribute("type") == signType).Select(p => (string)p.Attribute("source")).OrderBy(s => s).ToList();
            // Sign file names come from the CID file name without its last extension: Bay1.v2.cid
            // gives Bay1.v2, then _core1.bin and _core2.bin; old.bin no longer appears.
            Assert.Equal(new[] { "Bay1.v2_core1.bin", "Bay1.v2_core2.bin" }, signs);
            // Both sign files must exist in resultDir and have content; FileInfo.Length throws
            // FileNotFoundException for an absent file.
            Assert.All(signs, s => Assert.True(new FileInfo(Path.Combine(resultDir, s)).Length > 0));

            var handler = new ResultHandler();
            // The SCL passed to CompileAsync is expected to be embedded in the manifest, and is
            // recognised there by its Header id.
            var scl = new XElement(SclNs.scl + "SCL", new XElement(SclNs.scl + "Header", new XAttribute("id", "unit")));
            // The code unit workflow runs ResultAction first, then GetAmResultAction, which loads
            // result.xml and hands it to the ResultHandler given to the factory.
            await CodeUnitGenClientFactory.CreateInstance(null, Unreachable, handler).CompileAsync(None, srcDir, scl, resultDir);
            // The manifest and cdu are named by the project's id from unit.s4f.
            var manifest = XElement.Load(Path.Combine(resultDir, typeId + ".manifest"));
            Assert.Equal(typeId, (Guid)manifest.Attribute("typeId"));
            Assert.Equal("XCBR", (string)manifest.Element("summary").Element("lnClass"));
            Assert.Equal("Breaker", (string)manifest.Element("summary").Element("displayName").Element("local"));
            Assert.Equal("unit", (string)manifest.Element(SclNs.scl + "SCL").Element(SclNs.scl + "Header").Attribute("id"));
            Assert.True(new FileInfo(Path.Combine(resultDir, typeId + ".cdu")).Length > 0);
            Assert.Equal("compiled", Assert.Single(handler.Result.infoMessages).text);
            // Writing the result back out shows that a message read without a text attribute is
            // written without one, not with an empty string.
            var written = new XElement("AmResult");
            handler.Result.ToXML(written);
            Assert.Null(written.Element("warningMessages").Element("AmMessage").Attribute("text"));

            // The CID path is passed in, but the returned item's fields match the JSON file.
            var item = Assert.Single(await DAIDCollectionItemClientFactory.CreateInstance(null, Unreachable).postDAIDCollection(None, cidPath));
            Assert.Equal(5, item.Id);
            Assert.Equal("Bay1", item.IedName);
            Assert.Equal(new[] { "stVal" }, item.DaPath);
        }

        [Fact]
        public async Task GuardKeyFakeKeepsItsRecordsInGuardKeysXmlAndBurnDataIsRefused()
        {
            using var folder = new SubstitutionFolder();
            // GuardKeys.xml under AdminFiles starts with one key: id 100 at recVersion 3.
            var keysFile = folder.Write("AdminFiles/GuardKeys.xml", "<guardKeys><guardKey id=\"100\" identityId=\"1\" recVersion=\"3\" /></guardKeys>");
            const string fake = "FakeGuardKeyRepositoryClient";
            // The burn-data fake has a GetBurnData method with an empty workflow.
            folder.WriteSubst(
                Fake(fake, "", Result(fake, "EnumAsync"), Result(fake, "SaveParamsAsync"), Result(fake, "VerifyParamsAsync"), Result(fake, "DeleteAsync")),
                Fake("FakeGuardKeyBurnDataGeneratorClient", "", Method("GetBurnData")));

            var keys = GuardKeyRepositoryClientFactory.CreateInstance(null, Unreachable);
            // Saving id 200, which is not in the file, adds a record at RecVersion 1. Saving 100
            // updates the existing record and bumps its version from 3 to 4.
            var added = await keys.SaveParamsAsync(None, 200, "key200", "secret");
            var updated = await keys.SaveParamsAsync(None, 100, "key100", "secret");
            Assert.Equal(200u, added.Id);
            Assert.Equal(1, added.RecVersion);
            Assert.Equal(100u, updated.Id);
            Assert.Equal(4, updated.RecVersion);
            // Enumeration lists key 100 from the file, then the added key 200.
            Assert.Equal(new uint[] { 100, 200 }, (await keys.EnumAsync(None)).Select(k => k.Id));
            Assert.NotNull(await keys.VerifyParamsAsync(None, 200, "key200", "secret"));
            // Verifying an id that has no record gives null.
            Assert.Null(await keys.VerifyParamsAsync(None, 300, "key300", "secret"));

            await keys.DeleteAsync(None, 100);
            // The deletion is written back to GuardKeys.xml, leaving only key 200 in the file.
            Assert.Equal(new[] { "200" }, XElement.Load(keysFile).Elements("guardKey").Select(k => (string)k.Attribute("id")));
            // Deleting an id that is no longer there throws NotFoundException.
            await Assert.ThrowsAsync<NotFoundException>(() => keys.DeleteAsync(None, 100));

            var burn = GuardKeyBurnDataGeneratorClientFactory.CreateInstance(null, Unreachable);
            Assert.IsType<FakeGuardKeyBurnDataGeneratorClient>(burn);
            // GetBurnData is expected to throw SecurityException even for an existing key id.
            await Assert.ThrowsAsync<SecurityException>(() => burn.GetBurnData(None, 200));
        }

        [Fact]
        public async Task CompanyAndIdentityFakesSaveNewRecordsWithIdsFromTheFileCountersUpdateSavedOnesCheckLoginsAndDelete()
        {
            using var folder = new SubstitutionFolder();
            // Each counter in companies.xml holds the highest id handed out for its kind, and a
            // new record gets counter plus one: company 7 gives 8, company name resource 20 gives
            // 21, roles area 3 gives 4, its name resource 5 gives 6, and repository name resource
            // 9 gives 10.
            folder.Write("AdminFiles/companies.xml", "<companies maxCompanyId=\"7\" maxCompanyNameResourceId=\"20\" maxCompanyPropResourceId=\"0\" " +
                "maxRolesAreaId=\"3\" maxRolesAreaNameResourceId=\"5\" maxRolesAreaDescResourceId=\"5\" " +
                "maxRepositoryNameResourceId=\"9\" maxRepositoryDescResourceId=\"9\" />");
            // Identities.xml carries companyId 41; the first identity saved gets 42 and the second
            // 43, so the fake numbers new identities from this value.
            folder.Write("AdminFiles/Identities.xml", "<identities companyId=\"41\" />");
            const string companyFake = "FakeCompanyRepositoryClient", identityFake = "FakeIdentityRepositoryClient";
            folder.WriteSubst(
                Fake(companyFake, "", Result(companyFake, "EnumAsync"), Result(companyFake, "SaveAsync"), Result(companyFake, "DeleteAsync")),
                Fake(identityFake, "", Result(identityFake, "EnumAsync"), Result(identityFake, "SaveAsync"),
                    Result(identityFake, "CheckLoginExistsAsync"), Result(identityFake, "DeleteAsync")),
                Fake("FakeRolesAreaClient", "", Result("FakeRolesAreaClient", "EnumAsync")));

            // A new company with one name, one roles area with one name, and one named repository;
            // only the repository is given an id up front.
            var company = new Company { DefaultLang = "en" };
            company.NameResources.Add(new LocalStringItem { Lang = "en", Value = "Elbetix" });
            var area = new RolesArea();
            area.NameResources.Add(new LocalStringItem { Lang = "en", Value = "Engineering" });
            var repository = new Repository { Id = Guid.NewGuid() };
            repository.NameResources.Add(new LocalStringItem { Lang = "en", Value = "Code units" });
            area.Repositories.Add(repository);
            company.RolesAreas.Add(area);

            var companies = CompanyRepositoryClientFactory.CreateInstance(null, Unreachable);
            var saved = await companies.SaveAsync(None, company);
            Assert.Equal(8, saved.Id);
            Assert.Equal(21, saved.NameResources[0].Id);
            Assert.Equal(4, saved.RolesAreas[0].Id);
            Assert.Equal(6, saved.RolesAreas[0].NameResources[0].Id);
            Assert.Equal(10, saved.RolesAreas[0].Repositories[0].NameResources[0].Id);
            // Saving the returned company again, now carrying id 8, is expected to update it in
            // place: enumeration still lists a single company, with the new name.
            saved.NameResources[0].Value = "Elbetix GmbH";
            await companies.SaveAsync(None, saved);
            var listed = Assert.Single(await companies.EnumAsync(None));
            Assert.Equal(8, listed.Id);
            Assert.Equal("Elbetix GmbH", listed.NameResources[0].Value);
            // The roles area saved with the company is listed by the roles-area fake with id 4,
            // and its repository keeps the id it was created with.
            var listedArea = Assert.Single(await RolesAreaClientFactory.CreateInstance(null, Unreachable).EnumAsync(None));
            Assert.Equal(4, listedArea.Id);
            Assert.Equal(repository.Id, listedArea.Repositories[0].Id);

            var identities = IdentityRepositoryClientFactory.CreateInstance(null, Unreachable);
            // Both identities point at company 8, saved above.
            var first = await identities.SaveAsync(None, new Identity { CompanyId = 8, Account = new Account { Login = "smith" } });
            var second = await identities.SaveAsync(None, new Identity { CompanyId = 8, Account = new Account { Login = "jones" } });
            Assert.Equal(42, first.Id);
            Assert.Equal(43, second.Id);
            // Changing the login and saving identity 42 again updates it without moving it, so the
            // list still shows the updated login first.
            first.Account.Login = "smythe";
            await identities.SaveAsync(None, first);
            Assert.Equal(new[] { "smythe", "jones" }, (await identities.EnumAsync(None)).Select(i => i.Account.Login));
            // CheckLoginExistsAsync is true for the second identity's login and false for a login
            // never saved.
            Assert.True(await identities.CheckLoginExistsAsync(None, "jones"));
            Assert.False(await identities.CheckLoginExistsAsync(None, "nobody"));

            await identities.DeleteAsync(None, 42);
            Assert.Equal(new[] { "jones" }, (await identities.EnumAsync(None)).Select(i => i.Account.Login));
            // Identities and companies both throw NotFoundException when an id that was already
            // deleted is deleted again.
            await Assert.ThrowsAsync<NotFoundException>(() => identities.DeleteAsync(None, 42));
            await companies.DeleteAsync(None, 8);
            Assert.Empty(await companies.EnumAsync(None));
            await Assert.ThrowsAsync<NotFoundException>(() => companies.DeleteAsync(None, 8));
        }

        [Theory]
        [InlineData("method without activeWorkflow", "[activeWorkflow] required")]
        [InlineData("activeWorkflow not among the workflows", "activeWorkflow not found")]
        [InlineData("unknown action type", "NoSuchAction")]
        [InlineData("CDU fake without RepositoriesDir", "<RepositoriesDir> required")]
        public void MalformedSubstitutionFileIsRefusedNamingTheElementAtFault(string fault, string named)
        {
            using var folder = new SubstitutionFolder();
            // Each case writes a file with exactly one fault: a method without an activeWorkflow
            // attribute, an activeWorkflow that names no workflow, an action type that does not
            // resolve, or a CDU fake without its RepositoriesDir element.
            folder.WriteSubst(fault switch
            {
                "method without activeWorkflow" =>
                    Fake("FakeLoginClient", "", "<method name=\"LoginAsync\"><workflow name=\"ok\" /></method>"),
                "activeWorkflow not among the workflows" =>
                    Fake("FakeLoginClient", "", "<method name=\"LoginAsync\" activeWorkflow=\"other\"><workflow name=\"ok\" /></method>"),
                "unknown action type" =>
                    Fake("FakeLoginClient", "", Method("LoginAsync", Action("NoSuchAction"))),
                _ => Fake("FakeCDURepositoryClient", "", Result("FakeCDURepositoryClient", "EnumCodeUnitsAsync")),
            });

            // The login factory is called in every case, even when the fault is in the CDU fake's
            // entry, so loading the file is expected to check all entries, not only the requested
            // client's.
            var ex = Assert.Throws<SubstitutionException>(() => LoginClientFactory.CreateInstance(null, Unreachable));
            // The message must name the part at fault, such as the required element or the unknown
            // type name.
            Assert.Contains(named, ex.Message);
        }

        [Fact]
        public async Task ExceptionActionsRaiseTheExceptionsTheFileNames()
        {
            using var folder = new SubstitutionFolder();
            // LoginEmployeeAsync's workflow raises before its result action, so the call ends in
            // the exception instead of returning "never". LoginAsync uses the project-item
            // variant, which carries an item name.
            folder.WriteSubst(Fake("FakeLoginClient", "",
                Method("LoginEmployeeAsync",
                    Action("ExceptionAction", "<message>Login unauthorized.</message><type>System.Security.SecurityException</type>"),
                    Action("FakeLoginClient_LoginAsync_ResultAction", "<content>never</content>")),
                Method("LoginAsync",
                    Action("ProjectItemExceptionAction", "<message>Bad logical device</message><itemName>Bay1/LD0</itemName>"))));

            var login = LoginClientFactory.CreateInstance(null, Unreachable);
            // The type element selects the exception class, and the message element becomes its
            // Message.
            var refused = await Assert.ThrowsAsync<SecurityException>(() => login.LoginEmployeeAsync(None, "smith", "secret", null));
            Assert.Equal("Login unauthorized.", refused.Message);
            var itemError = await Assert.ThrowsAsync<ProjectItemException>(() => login.LoginAsync(None, null));
            Assert.Equal("Bad logical device", itemError.Message);
            // ItemName comes from the itemName element.
            Assert.Equal("Bay1/LD0", itemError.ItemName);
        }

        [Theory]
        [InlineData("no substitution file")]
        [InlineData("fakes disabled")]
        [InlineData("no fake for the client")]
        public async Task WithoutItsFakeTheFactoryBuildsTheNetClientForTheRightServer(string setup)
        {
            using var folder = new SubstitutionFolder();
            // Port 0 lets the system pick a free port; the server only has to take one connection.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            try
            {
                var serverUri = $"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/";
                // The given URI stays Unreachable unless there is no file. Then the file's
                // CloudBaseUri is the only way the client can reach the server.
                var givenUri = Unreachable;
                var loginFake = Fake("FakeLoginClient", "",
                    Method("LoginEmployeeAsync", Action("FakeLoginClient_LoginAsync_ResultAction", "<content>fake-token</content>")));
                // "no substitution file" writes nothing, so the factory has only the given URI.
                // "fakes disabled" lists a login fake but sets FakeEnabled to false. The default
                // case lists only an info fake and has no entry for login.
                switch (setup)
                {
                    case "no substitution file":
                        givenUri = serverUri;
                        break;
                    case "fakes disabled":
                        folder.WriteSubst(serverUri, false, loginFake);
                        break;
                    default:
                        folder.WriteSubst(serverUri, true, Fake("FakeInfoClient", ""));
                        break;
                }

                // When a file is present, the net client is expected to use the file's
                // CloudBaseUri instead of the unreachable URI it was given.
                var client = LoginClientFactory.CreateInstance(null, givenUri);
                Assert.IsType<NetLoginClient>(client);
                // The server task starts before the login call, so the connection is accepted
                // while the client waits for its response.
                var served = ServeOnceAsync(server, "net-token");
                Assert.Equal("net-token", await client.LoginEmployeeAsync(None, "smith", "secret", null));
                // The request line shows that the net client posted to /login.
                Assert.StartsWith("POST /login ", await served);
            }
            finally
            {
                // Stop releases the port even when an assertion has failed.
                server.Stop();
            }
        }

        /// <summary>Answers one HTTP request with 200 and <paramref name="body"/>; returns the request line.</summary>
        private static async Task<string> ServeOnceAsync(TcpListener server, string body)
        {
            // Takes one connection; disposing it closes the socket after the reply.
            using var connection = await server.AcceptTcpClientAsync();
            var stream = connection.GetStream();
            // ASCII is enough for the request line and headers read here.
            var reader = new StreamReader(stream, Encoding.ASCII);
            var requestLine = await reader.ReadLineAsync();
            var length = 0;
            // Headers end at the empty line; a null at end of stream also stops the loop.
            for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
            {
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                {
                    // Only Content-Length is kept, to know how much body follows.
                    length = int.Parse(line.Substring("Content-Length:".Length).Trim());
                }
            }
            // Drains the request body before replying; without a Content-Length header, length
            // stays 0 and nothing is read.
            await reader.ReadBlockAsync(new char[length], 0, length);
            // Content-Length uses body.Length, which equals the byte count because the body is
            // ASCII; Connection: close tells the client not to reuse the socket.
            var response = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}");
            await stream.WriteAsync(response, 0, response.Length);
            return requestLine;
        }

        /// <summary>
        /// Keeps the AmResult that the code unit fake hands over, so the test can inspect it.
        /// </summary>
        private sealed class ResultHandler : ICodeGenResultHandler
        {
            public AmResult Result { get; private set; }

            /// <summary>
            /// Each call overwrites the result stored by the previous one.
            /// </summary>
            public void HandleResult(AmResult result) => Result = result;
        }
    }
}
