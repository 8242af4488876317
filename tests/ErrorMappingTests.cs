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
        public ErrorMappingTests(CloudServerFixture server)
            : base(server)
        {
        }

        [Fact]
        public async Task RefusedUserAndGuardKeyChangesRaiseTheirExceptions()
        {
            Company company = await Server.Authorized(CompanyRepositoryClientFactory.CreateInstance(null, Server.BaseUri)).SaveAsync(None, NewCompany("Refusals"));
            IIdentityRepositoryClient identities = Server.Authorized(IdentityRepositoryClientFactory.CreateInstance(null, Server.BaseUri));
            Identity saved = await identities.SaveAsync(None, NewIdentity(company, NewLogin(), "pw", Text("en", "Dora")));
            await identities.SaveAsync(None, saved);

            await Assert.ThrowsAsync<ObjectExpiredException>(() => identities.SaveAsync(None, saved));
            await Assert.ThrowsAsync<InconsistentException>(() => identities.SaveAsync(None, NewIdentity(company, saved.Account.Login, "pw", Text("en", "Eve"))));
            await identities.DeleteAsync(None, saved.Id.Value);
            await Assert.ThrowsAsync<NotFoundException>(() => identities.DeleteAsync(None, saved.Id.Value));
            await Assert.ThrowsAsync<NotFoundException>(
                () => Server.Authorized(GuardKeyRepositoryClientFactory.CreateInstance(null, Server.BaseUri)).DeleteAsync(None, 0xFFFFFFFE));
        }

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

            var ex = await Assert.ThrowsAsync<CloudOperationException>(() =>
                RolesAreaClientFactory.CreateInstance(null, listener.BaseUri).EnumAsync(None));

            Assert.IsType<JsonReaderException>(ex.InnerException);
        }
    }
}
