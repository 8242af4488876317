/*
 * Checks which exception each Net client throws for a server refusal or an unreadable body. The
 * first test runs real calls against the CloudServerFixture server. Its clients share one
 * ProgressLog, so the Ok count at the end covers every call in the test. The other two tests start
 * a LocalListener that answers /api/rolesarea with a fixed body, so the client's own parsing of
 * errors and bodies is what gets tested.
 */
using System.Linq;
using System.Threading.Tasks;
using Elbetix.SiriusCAD.Cloud.Common;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Xunit;
using static Elbetix.SiriusCAD.Cloud.Client.Tests.NetClientTests;

namespace Elbetix.SiriusCAD.Cloud.Client.Tests
{
    /// <summary>
    /// How the Net clients turn the server's error answers and unreadable bodies into exceptions.
    /// </summary>
    public class ErrorMappingTests : CloudServerTests
    {
        /// <summary>
        /// Receives the shared server fixture and hands it to CloudServerTests, through which the
        /// tests reach it as Server.
        /// </summary>
        public ErrorMappingTests(CloudServerFixture server)
            : base(server)
        {
        }

        [Fact]
        public async Task RefusedUserAndGuardKeyChangesRaiseTheirExceptions()
        {
            var progress = new ProgressLog();
            ICompanyRepositoryClient companies = Server.Authorized(CompanyRepositoryClientFactory.CreateInstance(progress, Server.BaseUri));
            Company company = await companies.SaveAsync(None, NewCompany("Refusals"));
            // This save raises the record's version on the server, but its result is dropped. So
            // company keeps the older RecVersion, and saving it again in the first assertion must
            // fail as expired.
            await companies.SaveAsync(None, company);
            IIdentityRepositoryClient identities = Server.Authorized(IdentityRepositoryClientFactory.CreateInstance(progress, Server.BaseUri));
            Identity saved = await identities.SaveAsync(None, NewIdentity(company, NewLogin(), "pw", Text("en", "Dora")));
            // Same pattern as the company: saved now lags one version behind the server.
            await identities.SaveAsync(None, saved);
            IGuardKeyRepositoryClient keys = Server.Authorized(GuardKeyRepositoryClientFactory.CreateInstance(progress, Server.BaseUri));

            await Assert.ThrowsAsync<ObjectExpiredException>(() => companies.SaveAsync(None, company));
            // The test expects int.MaxValue to be no company id on the server.
            await Assert.ThrowsAsync<NotFoundException>(() => companies.DeleteAsync(None, int.MaxValue));
            await Assert.ThrowsAsync<ObjectExpiredException>(() => identities.SaveAsync(None, saved));
            // A new identity that reuses saved's login is refused as inconsistent, not as expired.
            await Assert.ThrowsAsync<InconsistentException>(() => identities.SaveAsync(None, NewIdentity(company, saved.Account.Login, "pw", Text("en", "Eve"))));
            await identities.DeleteAsync(None, saved.Id.Value);
            await Assert.ThrowsAsync<NotFoundException>(() => identities.DeleteAsync(None, saved.Id.Value));
            // Once the login is gone, CheckLoginExistsAsync throws NotFoundException instead of
            // returning false.
            await Assert.ThrowsAsync<NotFoundException>(() => identities.CheckLoginExistsAsync(None, saved.Account.Login));
            // 0xFFFFFFFE is above int.MaxValue, so the random ids saved by
            // GuardKeyRecordsAreSavedVerifiedAndDeleted (1 to int.MaxValue - 1) never reach it.
            // Delete throws for it, while verify just returns null.
            await Assert.ThrowsAsync<NotFoundException>(() => keys.DeleteAsync(None, 0xFFFFFFFE));
            Assert.Null(await keys.VerifyParamsAsync(None, 0xFFFFFFFE, "key-login", "pass"));
            // only the four saves and the one delete that succeeded report a good answer, once each
            Assert.Equal(5, progress.Items.Count(m => m == "response is Ok."));
        }

        /// <summary>
        /// Each row is a 500 answer in one format. The client must take the text from the JSON
        /// Message field, the XML Message element or the plain body. It must end its message with
        /// the status name in brackets, a colon, the text and a period.
        /// </summary>
        [Theory]
        [InlineData("application/json", "{\"Message\":\"disk full\"}")]
        [InlineData("application/xml", "<Error><Message>disk full</Message></Error>")]
        [InlineData("text/plain", "disk full")]
        public async Task ServerErrorMessageIsCarriedIntoTheCloudOperationException(string mediaType, string body)
        {
            await using LocalListener listener = await LocalListener.StartAsync(
                app => app.MapGet("/api/rolesarea", () => Results.Text(body, mediaType, null, StatusCodes.Status500InternalServerError)));

            var ex = await Assert.ThrowsAsync<CloudOperationException>(() => RolesAreaClientFactory.CreateInstance(null, listener.BaseUri).EnumAsync(None));

            Assert.EndsWith("[InternalServerError]: disk full.", ex.Message);
        }

        [Fact]
        public async Task BodyThatIsNotJsonIsACloudOperationException()
        {
            await using LocalListener listener = await LocalListener.StartAsync(
                app => app.Map("/api/rolesarea", () => Results.Text("<html><body>Sign in</body></html>", "text/html")));

            // The HTML answer carries the default 200 status, so the failure comes from parsing
            // the body, and the JsonReaderException is kept as the inner exception.
            var ex = await Assert.ThrowsAsync<CloudOperationException>(() =>
                RolesAreaClientFactory.CreateInstance(null, listener.BaseUri).EnumAsync(None));

            Assert.IsType<JsonReaderException>(ex.InnerException);
        }
    }
}
