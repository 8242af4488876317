/*
 * Tests each Net client, as made by its factory, against the CloudServerFixture server. Most tests
 * pass the client through Server.Authorized before use. The sign-in, header and culture tests
 * instead set AuthHeaderProvider themselves to act as other users. The tests share the server's
 * data, so each one makes fresh logins, ids and names from Guids and finds its own records in
 * lists by id instead of counting them. The internal static builders at the end are also used by
 * ErrorMappingTests through a static using.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using CloudServer;
using Elbetix.SiriusCAD.Cloud.Client.NetClients;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using Xunit;
using static Elbetix.SiriusCAD.Cloud.Client.Tests.CloudServerFixture;

namespace Elbetix.SiriusCAD.Cloud.Client.Tests
{
    /// <summary>
    /// The Net clients, made by their factories as the CAD program makes them, against the stand-in server.
    /// </summary>
    public class NetClientTests : CloudServerTests
    {
        public NetClientTests(CloudServerFixture server)
            : base(server)
        {
        }

        [Fact]
        public async Task SignInWithLoginAndPasswordGivesATokenThatWorksAsBearer()
        {
            ILoginClient login = LoginClientFactory.CreateInstance(null, Server.BaseUri);
            // Login and Password belong to the fixture account. The returned token is then used as
            // a bearer header on a client that has no other auth.
            string token = await login.LoginEmployeeAsync(None, Login, Password, null);

            IInfoClient info = InfoClientFactory.CreateInstance(null, Server.BaseUri);
            info.AuthHeaderProvider = new BearerAuthHeaderProvider(token);
            // The fixture account's nickname equals its login.
            Assert.Equal(Login, (await info.GetAvailableResourcesAsync(None)).IdentityParams.EmployeeNickName);
            await Assert.ThrowsAsync<SecurityException>(() => login.LoginEmployeeAsync(None, Login, "wrong", null));
            // LoginAsync with a null argument is refused the same way as a wrong password.
            await Assert.ThrowsAsync<SecurityException>(() => login.LoginAsync(None, null));
        }

        [Fact]
        public async Task AvailableResourcesAndVersionDescribeTheSignedInUser()
        {
            IInfoClient info = Server.Authorized(InfoClientFactory.CreateInstance(null, Server.BaseUri));

            AvailableResources resources = await info.GetAvailableResourcesAsync(None);

            IdentityParams me = resources.IdentityParams;
            Assert.Equal((Login, "Stand-in company"), (me.EmployeeNickName, me.CompanyName));
            // The user has one roles-area entry whose flags hold both roles; IntegralUserRoles
            // carries the same two roles as UserRoles flags.
            Assert.Equal(Role.CDURepoReader | Role.InformationPresenter, Assert.Single(me.Roles).Value);
            Assert.Equal(UserRoles.CDURepoReader | UserRoles.InformationPresenter, me.IntegralUserRoles);
            // The fixture account has exactly one repository of each of the three kinds, each
            // named as given here.
            AssertRepository(resources.CDURepositoryRoles, FirstAccount.CDURepositoryId, ReposInterface.CDU, "Code units");
            AssertRepository(resources.FBCodedTemplateRepositoryRoles, FirstAccount.FBCodedTemplateRepositoryId, ReposInterface.FBCodedTemplate, "FB coded templates");
            AssertRepository(resources.LNTemplateRepositoryRoles, FirstAccount.LNTemplateRepositoryId, ReposInterface.LNTemplate, "LN templates");
            Assert.Equal(ServerVersion, (await info.GetVersionInfoAsync(None)).CADLibVersion);
        }

        [Fact]
        public async Task RolesAreasOfTheCompaniesAreListed()
        {
            var repository = NewRepository(ReposInterface.FBCodedTemplate, "Templates");
            Company company = await SaveCompanyAsync(NewCompany("Roles " + Guid.NewGuid(), repository));

            List<RolesArea> areas = await Server.Authorized(RolesAreaClientFactory.CreateInstance(null, Server.BaseUri)).EnumAsync(None);

            // Areas saved by other tests can be in the list, so the one saved here is picked by
            // its id.
            RolesArea area = Assert.Single(areas, a => a.Id == company.RolesAreas[0].Id);
            // NewCompany names the area after the company plus " area".
            Assert.Equal(company.NameResources[0].Value + " area", Assert.Single(area.NameResources).Value);
            Assert.Equal(Role.CDURepoReader, area.ApplicableRoles);
            Repository listed = Assert.Single(area.Repositories);
            Assert.Equal((repository.Id, ReposInterface.FBCodedTemplate), (listed.Id, listed.ReposInterface));
            // LogManager.Exists returns null when no logger has that name, so this checks that the
            // client made a logger named after NetRolesAreaClient.
            Assert.NotNull(log4net.LogManager.Exists(typeof(NetRolesAreaClient).Assembly, typeof(NetRolesAreaClient).FullName));
        }

        [Fact]
        public async Task CompaniesAreSavedUpdatedListedAndDeleted()
        {
            ICompanyRepositoryClient companies = Server.Authorized(CompanyRepositoryClientFactory.CreateInstance(null, Server.BaseUri));

            Company saved = await companies.SaveAsync(None, NewCompany("Acme", NewRepository(ReposInterface.CDU, "Units")));
            Assert.NotNull(saved.Id);
            Assert.NotNull(saved.RolesAreas[0].Id);
            // A new record starts at RecVersion 1 and each save adds one.
            Assert.Equal(1, saved.RecVersion);
            saved.NameResources[0].Value = "Acme Ltd";
            Company updated = await companies.SaveAsync(None, saved);
            Assert.Equal(2, updated.RecVersion);
            Assert.Equal("Acme Ltd", Assert.Single(await companies.EnumAsync(None), c => c.Id == saved.Id).NameResources[0].Value);
            // saved still holds version 1 after the update, so saving it again is refused as
            // expired.
            await Assert.ThrowsAsync<ObjectExpiredException>(() => companies.SaveAsync(None, saved));

            await companies.DeleteAsync(None, saved.Id.Value);
            Assert.DoesNotContain(await companies.EnumAsync(None), c => c.Id == saved.Id);
            await Assert.ThrowsAsync<NotFoundException>(() => companies.DeleteAsync(None, saved.Id.Value));
        }

        [Fact]
        public async Task IdentitiesAreSavedListedCheckedAndDeleted()
        {
            Company company = await SaveCompanyAsync(NewCompany("Staff"));
            // The identity's roles are keyed by this area id, which exists only after the company
            // was saved.
            int areaId = company.RolesAreas[0].Id.Value;
            string login = NewLogin();
            IIdentityRepositoryClient identities = Server.Authorized(IdentityRepositoryClientFactory.CreateInstance(null, Server.BaseUri));

            Identity saved = await identities.SaveAsync(None, NewIdentity(company, login, "pw-1", Text("en", "Bob")));

            Assert.Equal(1, saved.RecVersion);
            Identity listed = Assert.Single(await identities.EnumAsync(None), i => i.Id == saved.Id);
            Assert.Equal((company.Id.Value, login, "Bob"), (listed.CompanyId, listed.Account.Login, listed.Employee.NickNameResources[0].Value));
            // Roles maps a roles-area id to the identity's roles in that area.
            Assert.Equal(Role.CDURepoReader, listed.Roles[areaId].Roles);
            Assert.True(await identities.CheckLoginExistsAsync(None, login));
            // The new credentials can sign in at once.
            Assert.NotEmpty(await LoginClientFactory.CreateInstance(null, Server.BaseUri).LoginEmployeeAsync(None, login, "pw-1", null));

            await identities.DeleteAsync(None, saved.Id.Value);
            Assert.DoesNotContain(await identities.EnumAsync(None), i => i.Id == saved.Id);
            // After the delete the check throws NotFoundException rather than returning false.
            await Assert.ThrowsAsync<NotFoundException>(() => identities.CheckLoginExistsAsync(None, login));
        }

        [Fact]
        public async Task GuardKeyRecordsAreSavedVerifiedAndDeleted()
        {
            // Random.Next excludes its upper bound, so ids run from 1 to int.MaxValue - 1 and the
            // cast to uint keeps the value.
            uint id = (uint)Random.Shared.Next(1, int.MaxValue);
            IGuardKeyRepositoryClient keys = Server.Authorized(GuardKeyRepositoryClientFactory.CreateInstance(null, Server.BaseUri));

            GuardKey saved = await keys.SaveParamsAsync(None, id, "key-login", "pass-1");
            Assert.Equal(id, saved.Id);
            Assert.Equal(1, saved.RecVersion);
            // A second save under the same id updates the record instead of adding one, hence
            // RecVersion 2 below.
            await keys.SaveParamsAsync(None, id, "key-login", "pass-2");

            Assert.Equal(2, Assert.Single(await keys.EnumAsync(None), k => k.Id == id).RecVersion);
            Assert.NotNull(await keys.VerifyParamsAsync(None, id, "key-login", "pass-2"));
            await keys.DeleteAsync(None, id);
            Assert.DoesNotContain(await keys.EnumAsync(None), k => k.Id == id);
            // Verify on a deleted key returns null rather than throwing.
            Assert.Null(await keys.VerifyParamsAsync(None, id, "key-login", "pass-2"));
        }

        [Fact]
        public async Task BurnDataIsRefusedToASignedInUser()
        {
            IGuardKeyBurnDataGeneratorClient burn = Server.Authorized(GuardKeyBurnDataGeneratorClientFactory.CreateInstance(null, Server.BaseUri));

            // A user signed in through Server.Authorized may not get burn data; the call throws
            // SecurityException.
            await Assert.ThrowsAsync<SecurityException>(() => burn.GetBurnData(None, 0x1234));
        }

        [Fact]
        public async Task CodeUnitsAreUploadedListedDownloadedAndDeleted()
        {
            ICDURepositoryClient repository = Server.Authorized(CDURepositoryClientFactory.CreateInstance(null, Server.BaseUri, FirstAccount.CDURepositoryId));
            RepositoryInfo info = await repository.GetRepositoryInfoAsync(None);
            Assert.Equal((FirstAccount.CDURepositoryId, "Code units", RepositoryLocation.Cloud), (info.Id, info.Name, info.RepositoryLocation));

            Guid typeId = Guid.NewGuid();
            string source = NewDir(), target = NewDir(), exported = NewDir();
            // The source files are named after the type id, and the manifest gives Breaker_XCBR as
            // the export name.
            string manifest = WriteCodeUnit(source, typeId.ToString(), typeId, "Breaker_XCBR", "body 1");
            await repository.PutCodeUnitAsync(None, typeId, source);
            Assert.Equal("Breaker_XCBR", Assert.Single(await repository.EnumCodeUnitsAsync(None), c => c.TypeId == typeId).ExportFileName);

            // An older copy of the same type, under another file name, is placed in the target
            // first.
            WriteCodeUnit(target, "older", typeId, "Older", "old body");
            await repository.GetCodeUnitAsync(None, typeId, target, false);
            // Only the type-id pair remains, so the get removed the older copy of the same type.
            // The manifest text is copied unchanged.
            Assert.Equal(new[] { typeId + ".cdu", typeId + ".manifest" }, Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(File.ReadAllText(manifest), File.ReadAllText(Path.Combine(target, typeId + ".manifest")));
            Assert.Equal("body 1", File.ReadAllText(Path.Combine(target, typeId + ".cdu")));
            // Breaker_XCBR now belongs to another type id in the target. An export get under that
            // name is refused, and the type-id copy stays unchanged.
            WriteCodeUnit(target, "Breaker_XCBR", Guid.NewGuid(), "Other", "other body");
            await Assert.ThrowsAsync<RepositoryException>(() => repository.GetCodeUnitAsync(None, typeId, target, true));
            Assert.Equal("body 1", File.ReadAllText(Path.Combine(target, typeId + ".cdu")));
            // A get without export is not blocked by the foreign Breaker_XCBR pair.
            await repository.GetCodeUnitAsync(None, typeId, target, false);
            // Exporting into an empty folder names both files after the export name.
            await repository.GetCodeUnitAsync(None, typeId, exported, true);
            Assert.Equal("body 1", File.ReadAllText(Path.Combine(exported, "Breaker_XCBR.cdu")));
            Assert.True(File.Exists(Path.Combine(exported, "Breaker_XCBR.manifest")));

            await repository.DeleteCodeUnitAsync(None, typeId);
            Assert.DoesNotContain(await repository.EnumCodeUnitsAsync(None), c => c.TypeId == typeId);
            // After the delete, both get and delete report NotFoundException.
            await Assert.ThrowsAsync<NotFoundException>(() => repository.GetCodeUnitAsync(None, typeId, exported, false));
            await Assert.ThrowsAsync<NotFoundException>(() => repository.DeleteCodeUnitAsync(None, typeId));
        }

        [Fact]
        public async Task DownloadUnderAnExportNameThatLeavesTheTargetDirIsRefused()
        {
            ICDURepositoryClient repository = Server.Authorized(CDURepositoryClientFactory.CreateInstance(null, Server.BaseUri, FirstAccount.CDURepositoryId));
            Guid typeId = Guid.NewGuid();
            string source = NewDir(), parent = NewDir(), target = Directory.CreateDirectory(Path.Combine(parent, "target")).FullName;
            // The export name ../escaped points into parent, outside target.
            WriteCodeUnit(source, typeId.ToString(), typeId, "../escaped", "body");
            await repository.PutCodeUnitAsync(None, typeId, source);

            await Assert.ThrowsAsync<CloudOperationException>(() => repository.GetCodeUnitAsync(None, typeId, target, true));

            // Nothing was written anywhere under parent, not even inside target.
            Assert.Empty(Directory.GetFiles(parent, "*", SearchOption.AllDirectories));
            // Removes the unit again, since the fixture account's repository is shared by the
            // tests.
            await repository.DeleteCodeUnitAsync(None, typeId);
        }

        [Fact]
        public async Task UploadWithoutTheCodeUnitFilesIsNotFound()
        {
            ICDURepositoryClient repository = Server.Authorized(CDURepositoryClientFactory.CreateInstance(null, Server.BaseUri, FirstAccount.CDURepositoryId));
            Guid typeId = Guid.NewGuid();
            string source = NewDir();

            // An empty source folder is NotFound, and so is a folder holding only the manifest.
            await Assert.ThrowsAsync<NotFoundException>(() => repository.PutCodeUnitAsync(None, typeId, source));
            WriteCodeUnit(source, typeId.ToString(), typeId, "Breaker", "body");
            File.Delete(Path.Combine(source, typeId + ".cdu"));
            await Assert.ThrowsAsync<NotFoundException>(() => repository.PutCodeUnitAsync(None, typeId, source));
        }

        [Fact]
        public async Task FBCodedTemplatesAreServedFromTheRepositoryFolder()
        {
            Guid id = Guid.NewGuid();
            // The template goes into the server's template folder, in the subfolder named by the
            // repository id, from which that repository serves its members.
            TempDir.Write(Server.TemplateDir, $"{FirstAccount.FBCodedTemplateRepositoryId}/{id}.s4l",
                $"<fbTemplate id=\"{id}\" category=\"Protection\" name=\"Overcurrent\" typeName=\"PTOC_FB\" description=\"Overcurrent protection\" " +
                "palettePath=\"Protection/Current\"><stage number=\"2\" /></fbTemplate>");
            IFBCodedTemplateRepositoryClient repository = Server.Authorized(
                FBCodedTemplateRepositoryClientFactory.CreateInstance(null, Server.BaseUri, FirstAccount.FBCodedTemplateRepositoryId));

            Assert.Equal("FB coded templates", (await repository.GetRepositoryInfoAsync(None)).Name);
            // The listing fills the info fields from the root element's attributes.
            FBCodedTemplateInfo template = Assert.Single(await repository.EnumMembersAsync(None), t => t.Id == id);
            Assert.Equal(("Protection", "Overcurrent", "PTOC_FB", "Overcurrent protection", "Protection/Current"),
                (template.Category, template.Name, template.TypeName, template.Description, template.PalettePath));
            // GetTemplateAsync returns the root element itself, so stage is a direct child.
            Assert.Equal("2", (string)(await repository.GetTemplateAsync(None, id)).Element("stage").Attribute("number"));
        }

        [Fact]
        public async Task LNTemplatesAreServedFromTheRepositoryFolder()
        {
            Guid id = Guid.NewGuid();
            // Same layout as the FB template, with the .lnt extension and the LN repository's id.
            TempDir.Write(Server.TemplateDir, $"{FirstAccount.LNTemplateRepositoryId}/{id}.lnt",
                $"<lnTemplate id=\"{id}\" lnClass=\"XCBR\" description=\"Circuit breaker\" palettePath=\"Switchgear\"><pole count=\"3\" /></lnTemplate>");
            ILNTemplateRepositoryClient repository = Server.Authorized(
                LNTemplateRepositoryClientFactory.CreateInstance(null, Server.BaseUri, FirstAccount.LNTemplateRepositoryId));

            Assert.Equal("LN templates", (await repository.GetRepositoryInfoAsync(None)).Name);
            LNTemplateInfo template = Assert.Single(await repository.EnumMembersAsync(None), t => t.Id == id);
            Assert.Equal((FirstAccount.LNTemplateRepositoryId, "XCBR", "Circuit breaker", "Switchgear"),
                (template.RepositoryId, template.LnClass, template.Description, template.PalettePath));
            // As with FB templates, the returned element is the lnTemplate root.
            Assert.Equal("3", (string)(await repository.GetLNTemplateAsync(None, id)).Element("pole").Attribute("count"));
        }

        [Fact]
        public async Task DAIDCollectionIsComputedFromTheCidFile()
        {
            // One IED, Bay1, with logical device CTRL. It holds LLN0 (empty inst, no prefix) and
            // XCBR with prefix Q0 and inst 1.
            string cid = TempDir.Write(NewDir(), "bay.cid",
                "<SCL xmlns=\"http://www.iec.ch/61850/2003/SCL\"><IED name=\"Bay1\"><AccessPoint name=\"S1\"><Server><LDevice inst=\"CTRL\">" +
                "<LN0 lnClass=\"LLN0\" inst=\"\" lnType=\"LLN0_T\"><DOI name=\"Mod\"><DAI name=\"ctlModel\" /></DOI></LN0>" +
                "<LN prefix=\"Q0\" lnClass=\"XCBR\" inst=\"1\" lnType=\"XCBR_T\"><DOI name=\"Pos\"><SDI name=\"pulseConfig\"><DAI name=\"onDur\" /></SDI>" +
                "<DAI name=\"ctlModel\" /></DOI></LN></LDevice></Server></AccessPoint></IED><DataTypeTemplates>" +
                "<LNodeType id=\"LLN0_T\" lnClass=\"LLN0\"><DO name=\"Mod\" type=\"ENC_Mod\" /></LNodeType>" +
                "<LNodeType id=\"XCBR_T\" lnClass=\"XCBR\"><DO name=\"Pos\" type=\"DPC_Pos\" /></LNodeType>" +
                "<DOType id=\"ENC_Mod\" cdc=\"ENC\" /><DOType id=\"DPC_Pos\" cdc=\"DPC\" /></DataTypeTemplates></SCL>");

            // The client is given the path of the .cid file written above.
            var items = await Server.Authorized(DAIDCollectionItemClientFactory.CreateInstance(null, Server.BaseUri)).postDAIDCollection(None, cid);

            // One item per DOI. The CDC runs from the LN's lnType through its DO to the DOType:
            // XCBR_T gives Pos of type DPC_Pos, whose cdc is DPC. DaPath holds the DAI names in
            // document order, with a DAI under an SDI joined to it by a dot, so Pos gives
            // pulseConfig.onDur then ctlModel. LLN0, with empty inst and no prefix, prints as
            // LLN0.
            Assert.Equal(new[] { "Bay1/CTRL/LLN0.Mod ENC ctlModel", "Bay1/CTRL/Q0XCBR1.Pos DPC pulseConfig.onDur,ctlModel" },
                items.Select(i => $"{i.IedName}/{i.LdInst}/{i.LnPrefix}{i.LnClass}{i.LnInst}.{i.DoName} {i.Cdc} {string.Join(",", i.DaPath)}"));
        }

        [Fact]
        public async Task BasicAndBearerHeadersAreAcceptedAnonymousAndGuardantAreRefused()
        {
            IRolesAreaClient client = RolesAreaClientFactory.CreateInstance(null, Server.BaseUri);

            // CustomAuthHeaderProvider sends a login and password, and the server accepts it as it
            // accepts the bearer token below.
            client.AuthHeaderProvider = new CustomAuthHeaderProvider(Login, Password);
            Assert.Contains(await client.EnumAsync(None), a => a.NameResources[0].Value == "Stand-in roles area");
            client.AuthHeaderProvider = new BearerAuthHeaderProvider(Server.Token);
            Assert.Contains(await client.EnumAsync(None), a => a.NameResources[0].Value == "Stand-in roles area");
            Company company = await SaveCompanyAsync(NewCompany("Cyrillic"));
            // A Cyrillic login and password must get through the header: the user signs in and
            // sees its own company's area.
            string login = "иван-" + NewLogin();
            await Server.Authorized(IdentityRepositoryClientFactory.CreateInstance(null, Server.BaseUri)).SaveAsync(None, NewIdentity(company, login, "пароль", Text("en", "Ivan")));
            client.AuthHeaderProvider = new CustomAuthHeaderProvider(login, "пароль");
            Assert.Contains(await client.EnumAsync(None), a => a.NameResources[0].Value == "Cyrillic area");
            // Anonymous and Guardant headers both get SecurityException.
            client.AuthHeaderProvider = new AnonymousAuthHeaderProvider();
            await Assert.ThrowsAsync<SecurityException>(() => client.EnumAsync(None));
            client.AuthHeaderProvider = new GuardantAuthHeaderProvider();
            await Assert.ThrowsAsync<SecurityException>(() => client.EnumAsync(None));
        }

        [Fact]
        public async Task NamesAreInTheCurrentCultureElseInTheDefaultLanguageElseRefused()
        {
            // The repository and company get German names besides their English defaults; the
            // repository description stays English only.
            Repository repository = NewRepository(ReposInterface.CDU, "Code units");
            repository.NameResources.Add(Text("de", "Bausteine"));
            Company company = NewCompany("Acme", repository);
            company.NameResources.Add(Text("de", "Acme GmbH"));
            company = await SaveCompanyAsync(company);
            string bob = NewLogin(), carl = NewLogin();
            IIdentityRepositoryClient identities = Server.Authorized(IdentityRepositoryClientFactory.CreateInstance(null, Server.BaseUri));
            await identities.SaveAsync(None, NewIdentity(company, bob, "pw", Text("en", "Bob")));
            // Carl's nickname exists only in French, which is neither the German culture nor the
            // default language.
            await identities.SaveAsync(None, NewIdentity(company, carl, "pw", Text("fr", "Charles")));
            IInfoClient info = InfoClientFactory.CreateInstance(null, Server.BaseUri);
            // This client signs in as the fixture user, so the German name it gets depends on the
            // culture, not on who asks.
            ICDURepositoryClient cdu = Server.Authorized(CDURepositoryClientFactory.CreateInstance(null, Server.BaseUri, repository.Id));

            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                info.AuthHeaderProvider = new CustomAuthHeaderProvider(bob, "pw");
                AvailableResources resources = await info.GetAvailableResourcesAsync(None);
                Assert.Equal(("Acme GmbH", "Bob"), (resources.IdentityParams.CompanyName, resources.IdentityParams.EmployeeNickName));
                RepositoryInfo listed = Assert.Single(resources.CDURepositoryRoles).RepositoryInfo;
                // The name has a German entry; the description has none and falls back to the
                // default language.
                Assert.Equal(("Bausteine", "Code units description"), (listed.Name, listed.Description));
                RepositoryInfo direct = await cdu.GetRepositoryInfoAsync(None);
                Assert.Equal(("Bausteine", "Code units description"), (direct.Name, direct.Description));

                info.AuthHeaderProvider = new CustomAuthHeaderProvider(carl, "pw");
                var ex = await Assert.ThrowsAsync<CloudOperationException>(() => info.GetAvailableResourcesAsync(None));
                // A name in neither the culture's language nor the default language is refused,
                // and the failure has no inner exception.
                Assert.Null(ex.InnerException);
            }
            finally
            {
                // Restores the culture so later code on this thread does not run under de-DE.
                CultureInfo.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Checks that the list holds exactly one repository, with the given id, kind and name, a
        /// cloud location and both roles.
        /// </summary>
        private static void AssertRepository(List<RepositoryRoles> repositories, Guid id, ReposInterface kind, string name)
        {
            RepositoryRoles repository = Assert.Single(repositories);
            RepositoryInfo info = repository.RepositoryInfo;
            Assert.Equal((id, kind, RepositoryLocation.Cloud, name), (info.Id, info.ReposInterface, info.RepositoryLocation, info.Name));
            Assert.Equal(Role.CDURepoReader | Role.InformationPresenter, repository.Roles);
        }

        /// <summary>
        /// Writes a manifest and a .cdu under fileName, which may differ from the type id, and
        /// returns the manifest path.
        /// </summary>
        private static string WriteCodeUnit(string dir, string fileName, Guid typeId, string exportFileName, string body)
        {
            string manifest = TempDir.Write(dir, fileName + ".manifest", $"<manifest typeId=\"{typeId}\" exportFileName=\"{exportFileName}\"><summary /></manifest>");
            TempDir.Write(dir, fileName + ".cdu", body);
            return manifest;
        }

        /// <summary>
        /// Makes a fresh authorized company client for each save.
        /// </summary>
        private async Task<Company> SaveCompanyAsync(Company company)
        {
            return await Server.Authorized(CompanyRepositoryClientFactory.CreateInstance(null, Server.BaseUri)).SaveAsync(None, company);
        }

        /// <summary>
        /// Unique per call: user- plus the Guid's 32 hex digits.
        /// </summary>
        internal static string NewLogin() => "user-" + Guid.NewGuid().ToString("N");

        internal static LocalStringItem Text(string lang, string value) => new LocalStringItem { Lang = lang, Value = value };

        /// <summary>A company (default language "en") with one roles area that holds the given repositories.</summary>
        internal static Company NewCompany(string name, params Repository[] repositories)
        {
            // Id stays null until the company is saved; the server then fills it and RecVersion.
            var company = new Company { DefaultLang = "en" };
            company.NameResources.Add(Text("en", name));
            // CDURepoReader is the area's only applicable role, as
            // RolesAreasOfTheCompaniesAreListed checks.
            var area = new RolesArea { DefaultLang = "en", ApplicableRoles = Role.CDURepoReader };
            area.NameResources.Add(Text("en", name + " area"));
            area.Repositories.AddRange(repositories);
            company.RolesAreas.Add(area);
            return company;
        }

        internal static Repository NewRepository(ReposInterface kind, string name)
        {
            // Unlike a company, a repository gets its Guid id here, before any save, so tests can
            // address it by that id at once.
            var repository = new Repository { Id = Guid.NewGuid(), ReposInterface = kind, DefaultLang = "en" };
            repository.NameResources.Add(Text("en", name));
            // The description is the name plus " description", which the culture test expects as
            // the English fallback.
            repository.DescResources.Add(Text("en", name + " description"));
            return repository;
        }

        /// <summary>A user of a saved company (default language "en") with the role CDURepoReader in its roles area.</summary>
        internal static Identity NewIdentity(Company company, string login, string password, LocalStringItem nickName)
        {
            // company.Id.Value throws InvalidOperationException when Id is null, so only a company
            // returned by a save can be passed.
            var identity = new Identity
            {
                CompanyId = company.Id.Value,
                Employee = new Employee { DefaultLang = "en" },
                Account = new Account { Login = login, Password = password }
            };
            identity.Employee.NickNameResources.Add(nickName);
            // Roles are keyed by the company's first roles-area id, which is also null until the
            // company is saved.
            identity.Roles.Add(company.RolesAreas[0].Id.Value, new IdentityRoles { Roles = Role.CDURepoReader });
            return identity;
        }
    }
}
