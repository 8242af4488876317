/*
 * Tests three things: local code-unit repositories kept in folders, the user config that lists
 * them, and the aggregator that merges them with cloud repositories. Each test builds its files in
 * a SubstitutionFolder disposed at the end, and WriteRepository and WriteCodeUnit come from that
 * class through the static using. The aggregator tests also write a substitution in which
 * FakeInfoClient reports one cloud repository and FakeCDURepositoryClient serves it from a folder.
 * As a result, local and cloud repositories both come from files under the same temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.FileSysRepositories;
using Xunit;
using static Elbetix.SiriusCAD.Cloud.Client.Tests.SubstitutionFolder;

namespace Elbetix.SiriusCAD.Cloud.Client.Tests
{
    public class LocalRepositoryTests
    {
        private static readonly CancellationToken None = CancellationToken.None;

        [Fact]
        public async Task FileSysRepositoryPutsListsGetsAndDeletesCodeUnits()
        {
            using var folder = new SubstitutionFolder();
            Guid repoId = Guid.NewGuid(), typeId = Guid.NewGuid();
            var repoDir = folder.CreateDir("repo");
            WriteRepository(repoDir, repoId, "Workshop");
            var srcDir = folder.CreateDir("src");
            // The source files are named compiled, not after the type id, and PutCodeUnitAsync
            // still takes them. So the file names in the source folder need not match the type id.
            WriteCodeUnit(srcDir, typeId, "Breaker", "breaker code", fileName: "compiled");

            var repository = new FileSysCDURepository(repoDir);
            var info = await repository.GetRepositoryInfoAsync(None);
            Assert.Equal(repoId, info.Id);
            Assert.Equal("Workshop", info.Name);
            Assert.Equal(RepositoryLocation.Local, info.RepositoryLocation);

            await repository.PutCodeUnitAsync(None, typeId, srcDir);
            Assert.Equal(new[] { typeId }, (await repository.EnumCodeUnitsAsync(None)).Select(u => u.TypeId));

            var destDir = folder.CreateDir("dest");
            // With the last argument false, the copy is named after the type id, as the next two
            // assertions read it.
            await repository.GetCodeUnitAsync(None, typeId, destDir, false);
            Assert.Equal("breaker code", File.ReadAllText(Path.Combine(destDir, typeId + ".cdu")));
            Assert.Equal(typeId, CDUInfo.FromFile(Path.Combine(destDir, typeId + ".manifest")).TypeId);

            await repository.DeleteCodeUnitAsync(None, typeId);
            Assert.Empty(await repository.EnumCodeUnitsAsync(None));
            // Delete removes the unit's file from the repository folder, not only its listing.
            Assert.Empty(Directory.GetFiles(repoDir, "*.cdu"));
        }

        [Fact]
        public async Task GetWithExportFileNameReplacesTheCopyOfTheSameTypeUnderTheManifestName()
        {
            using var folder = new SubstitutionFolder();
            var typeId = Guid.NewGuid();
            var repoDir = folder.CreateDir("repo");
            WriteRepository(repoDir, Guid.NewGuid(), "Workshop");
            // The unit is written straight into the repository folder, so it is there without a
            // put.
            WriteCodeUnit(repoDir, typeId, "Breaker_XCBR", "breaker code");
            var repository = new FileSysCDURepository(repoDir);
            var destDir = folder.CreateDir("dest");

            await repository.GetCodeUnitAsync(None, typeId, destDir, false);
            // A manifest of another type now holds the export name. The export get must refuse and
            // leave the type-id copy untouched.
            File.WriteAllText(Path.Combine(destDir, "Breaker_XCBR.manifest"), $"<manifest typeId=\"{Guid.NewGuid()}\" />");
            await Assert.ThrowsAsync<RepositoryException>(() => repository.GetCodeUnitAsync(None, typeId, destDir, true));
            Assert.Equal("breaker code", File.ReadAllText(Path.Combine(destDir, typeId + ".cdu")));
            File.Delete(Path.Combine(destDir, "Breaker_XCBR.manifest"));
            // With the conflict gone the export get succeeds, and repeating it must overwrite its
            // own files rather than fail.
            await repository.GetCodeUnitAsync(None, typeId, destDir, true);
            await repository.GetCodeUnitAsync(None, typeId, destDir, true);

            // Only the export-named pair remains, so the get replaced the type-id copy of the same
            // type instead of keeping both.
            Assert.Equal(new[] { "Breaker_XCBR.cdu", "Breaker_XCBR.manifest" },
                Directory.GetFiles(destDir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal("breaker code", File.ReadAllText(Path.Combine(destDir, "Breaker_XCBR.cdu")));
        }

        [Fact]
        public async Task MissingDescriptionOrCodeUnitIsNotFound()
        {
            using var folder = new SubstitutionFolder();
            // A folder without a repository description is NotFound, while a path that is no
            // folder at all is an ArgumentException.
            Assert.Throws<NotFoundException>(() => new FileSysCDURepository(folder.CreateDir("no-description")));
            Assert.Throws<ArgumentException>(() => new FileSysCDURepository(folder.Combine("no-folder")));

            var repoDir = folder.CreateDir("repo");
            WriteRepository(repoDir, Guid.NewGuid(), "Workshop");
            var repository = new FileSysCDURepository(repoDir);
            await Assert.ThrowsAsync<NotFoundException>(() => repository.GetCodeUnitAsync(None, Guid.NewGuid(), folder.CreateDir("dest"), false));
            await Assert.ThrowsAsync<NotFoundException>(() => repository.DeleteCodeUnitAsync(None, Guid.NewGuid()));
        }

        [Fact]
        public void UserConfigStoreSavesTheLocalRepositoriesAndLoadsThemBack()
        {
            using var folder = new SubstitutionFolder();
            // FilePath is static, so every later Create and Save in the process uses this file
            // until it is set again.
            UserConfigStore.FilePath = folder.Combine("Vendor/UserConfigStore.xml");
            string first = folder.Combine("first"), second = folder.Combine("second");

            var store = UserConfigStore.Create();
            Assert.Empty(store.FileSysCDURepositories);
            store.FileSysCDURepositories.AddRange(new[] { first, second });
            store.Save();

            var loaded = UserConfigStore.Create();
            // The paths come back in the order they were added.
            Assert.Equal(new[] { first, second }, loaded.FileSysCDURepositories);
            loaded.FileSysCDURepositories.Remove(first);
            loaded.Save();
            Assert.Equal(new[] { second }, UserConfigStore.Create().FileSysCDURepositories);
        }

        [Fact]
        public async Task AggregatorListsLocalAndCloudRepositoriesAndEachCodeUnitOnce()
        {
            using var folder = new SubstitutionFolder();
            Guid shared = Guid.NewGuid(), cloudOnly = Guid.NewGuid(), localOnly = Guid.NewGuid(), localId = Guid.NewGuid();
            // shared lives in both repositories; cloudOnly and localOnly live in one each.
            var cloudId = WriteCloudRepository(folder, (shared, "Shared"), (cloudOnly, "CloudOnly"));
            var localDir = folder.CreateDir("local");
            WriteRepository(localDir, localId, "Workshop");
            WriteCodeUnit(localDir, shared, "Shared", "local code");
            WriteCodeUnit(localDir, localOnly, "LocalOnly", "local code");
            // Lists the local folder in the user config, which is where the aggregator picks up
            // local repositories.
            folder.WriteUserConfig(localDir);

            var aggregator = await CDURepositoryAggregator.Create(None, null, Unreachable);

            Assert.Equal(Sorted(localId, cloudId), Sorted(aggregator.EnumRepositoryInfo().Select(r => r.Id).ToArray()));
            // shared is listed once though both repositories hold it, giving three type ids in
            // all.
            Assert.Equal(Sorted(shared, cloudOnly, localOnly), Sorted((await aggregator.EnumCodeUnitsAsync(None)).Select(u => u.TypeId).ToArray()));
            // EnumSimilarAsync returns each repository that holds the type id: both for shared,
            // and only the cloud one for cloudOnly.
            Assert.Equal(Sorted(localId, cloudId), Sorted((await aggregator.EnumSimilarAsync(None, shared)).Select(r => r.Id).ToArray()));
            Assert.Equal(new[] { cloudId }, (await aggregator.EnumSimilarAsync(None, cloudOnly)).Select(r => r.Id));

            var destDir = folder.CreateDir("dest");
            await aggregator.GetCodeUnitAsync(None, cloudOnly, destDir, true);
            Assert.Equal("cloud code", File.ReadAllText(Path.Combine(destDir, "CloudOnly.cdu")));
            // The two copies of shared differ ("local code" and "cloud code"). The test only
            // checks that Shared.cdu exists, so it does not pin which repository the collection
            // get takes shared from.
            await aggregator.GetCodeUnitCollectionAsync(None, new[] { localOnly, shared }, destDir, true);
            Assert.Equal("local code", File.ReadAllText(Path.Combine(destDir, "LocalOnly.cdu")));
            Assert.True(File.Exists(Path.Combine(destDir, "Shared.cdu")));
        }

        [Fact]
        public async Task AggregatorDropsAVanishedLocalRepositoryFromTheUserConfig()
        {
            using var folder = new SubstitutionFolder();
            var cloudId = WriteCloudRepository(folder);
            var keptId = Guid.NewGuid();
            var keptDir = folder.CreateDir("kept");
            WriteRepository(keptDir, keptId, "Kept");
            // The config names a folder that was never created, next to one that holds a
            // repository.
            folder.WriteUserConfig(folder.Combine("vanished"), keptDir);

            var aggregator = await CDURepositoryAggregator.Create(None, null, Unreachable);

            Assert.Equal(Sorted(keptId, cloudId), Sorted(aggregator.EnumRepositoryInfo().Select(r => r.Id).ToArray()));
            // Create wrote the config back without the vanished path.
            Assert.Equal(new[] { keptDir }, UserConfigStore.Create().FileSysCDURepositories);
        }

        [Fact]
        public async Task AggregatorGetOfAnUnknownTypeIdIsNotFound()
        {
            using var folder = new SubstitutionFolder();
            WriteCloudRepository(folder, (Guid.NewGuid(), "Known"));
            var aggregator = await CDURepositoryAggregator.Create(None, null, Unreachable);

            // The cloud repository holds one other unit, so the unknown type id matches nowhere.
            await Assert.ThrowsAsync<NotFoundException>(() => aggregator.GetCodeUnitAsync(None, Guid.NewGuid(), folder.CreateDir("dest"), false));
        }

        /// <summary>
        /// Substitution in which the user is a CDU repository reader with one cloud CDU repository, served by the
        /// Fake CDU client from &lt;RepositoriesDir&gt;/&lt;id&gt;/ with the given code units.
        /// </summary>
        private static Guid WriteCloudRepository(SubstitutionFolder folder, params (Guid TypeId, string ExportName)[] units)
        {
            var cloudId = Guid.NewGuid();
            // The folder sits under repos, which is the RepositoriesDir given to
            // FakeCDURepositoryClient below, and is named by the repository id.
            var cloudDir = folder.CreateDir("repos/" + cloudId);
            WriteRepository(cloudDir, cloudId, "Cloud units", location: "Cloud");
            foreach (var unit in units)
            {
                WriteCodeUnit(cloudDir, unit.TypeId, unit.ExportName, "cloud code");
            }
            const string cduFake = "FakeCDURepositoryClient";
            // FakeInfoClient's result grants CDURepoReader in one roles area and lists the cloud
            // repository with this id; that is how the aggregator learns of it. The CDU fake gets
            // results for repository info, listing and fetching.
            folder.WriteSubst(
                Fake("FakeInfoClient", "", Method("GetAvailableResourcesAsync", Action("FakeInfoClient_GetAvailableResourcesAsync_ResultAction",
                    "<content><identityParams><roles><rolesAreaRoles rolesAreaId=\"1\" roles=\"CDURepoReader\" /></roles></identityParams>" +
                    $"<cduRepositoryRoles><repositoryRoles roles=\"CDURepoReader\"><repositoryInfo id=\"{cloudId}\" repositoryLocation=\"Cloud\" />" +
                    "</repositoryRoles></cduRepositoryRoles></content>"))),
                Fake(cduFake, "<RepositoriesDir>repos</RepositoriesDir>",
                    Result(cduFake, "GetRepositoryInfoAsync"), Result(cduFake, "EnumCodeUnitsAsync"), Result(cduFake, "GetCodeUnitAsync")));
            return cloudId;
        }

        /// <summary>
        /// Orders ids by Guid comparison, so two sets compare equal whatever order the aggregator
        /// returned them in.
        /// </summary>
        private static Guid[] Sorted(params Guid[] ids) => ids.OrderBy(id => id).ToArray();
    }
}
