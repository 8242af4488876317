/*
 * Runs the Guardant key utility and helper with no dongle attached. It checks that diagnosis finds
 * nothing, that burning fails and that the helper's answers stay empty.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Guardant;
using Elbetix.SiriusCAD.Cloud.Client.Guardant;
using Elbetix.SiriusCAD.Cloud.Common.Signing;
using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;
using Xunit;

namespace Elbetix.SiriusCAD.Cloud.Client.Tests
{
    public class GuardKeyTests
    {
        [Fact]
        public async Task DiagnosticsReportThatNoDongleIsFound()
        {
            var diag = await new GuardKeyUtil().DiagKeyAsync(CancellationToken.None);

            Assert.Equal(GuardKeyDiagResult.DongleNotFound, diag.GuardKeyDiagResult);
            Assert.Null(diag.Login);
            Assert.Null(diag.ErrorMessage);
        }

        [Fact]
        public async Task BurningIsRefusedWithoutADongleOrWithoutBurnData()
        {
            var util = new GuardKeyUtil();

            // With no dongle, burning with a 64-byte mask fails on the dongle. With no burn data
            // it throws ArgumentException instead, so the data is checked before any dongle is
            // looked for.
            var ex = await Assert.ThrowsAsync<GuardKeyDiagException>(
                () => util.BurnAsync(CancellationToken.None, 0x1234, new GuardKeyBurnData { Mask = new byte[64] }));
            Assert.Equal(GrdE.DongleNotFound, ex.GrdE);
            await Assert.ThrowsAsync<ArgumentException>(() => util.BurnAsync(CancellationToken.None, 0x1234, new GuardKeyBurnData()));
        }

        [Fact]
        public void HelperStaysInServerClientModeAndAnswersNoChallenge()
        {
            var helper = GuardKeyHelper.Instance;

            Assert.Equal(LicenseMode.ServerClient, helper.LicenseMode);
            Assert.Equal(string.Empty, helper.GetAnswer(null));
            Assert.Equal(string.Empty, helper.GetAnswer(Convert.ToBase64String(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 })));
            Assert.Equal(string.Empty, helper.GetPassword());

            // Dispose must leave no handle on the named mutex, so it no longer exists for
            // TryOpenExisting to open.
            helper.Dispose();
            Assert.False(Mutex.TryOpenExisting("sapr_mutex_using_guard_key", out _));
        }
    }
}
