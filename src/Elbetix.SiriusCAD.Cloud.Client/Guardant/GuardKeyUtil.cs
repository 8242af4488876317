/*
 * Drives a USB dongle through GrdApi in a fixed order: startup, create a handle, set local find
 * mode and access codes, find the first dongle, log in, then read or program its memory.
 * DiagKeyAsync turns that sequence into a GuardKeyDiagInfo, mapping dongle errors to result codes
 * instead of throwing. BurnAsync writes a mask and protection settings to the dongle whose ID
 * matches the requested one and lets errors reach the caller. handleError converts every non-OK
 * GrdE status into a GuardKeyDiagException with a localized message. Both operations run on a pool
 * thread and clean up the library in a finally block.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Guardant;

using Elbetix.SiriusCAD.Cloud.Common.WebServiceModel;

namespace Elbetix.SiriusCAD.Cloud.Client.Guardant
{
	/// <summary>
	/// Keeps the GrdE status so DiagKeyAsync can branch on the kind of failure; the message is
	/// usually the text from GrdFormatMessage.
	/// </summary>
	public class GuardKeyDiagException : ApplicationException
	{
		public GrdE GrdE { get; private set; }

		public GuardKeyDiagException(GrdE grdE, string message) : base(message)
		{
			GrdE = grdE;
		}
	}

	public class GuardKeyUtil
	{
		private const uint PBL_CODE = 2799889269u;
		private const uint PRV_RD_CODE = 276915403u;

		/// <summary>
		/// The login occupies user-memory bytes 540 to 555, directly before the password at 556 to
		/// 587 (556 + 32 = 588).
		/// </summary>
		private const int LOGIN_ADDR = 540;
		private const int LOGIN_LENGTH = 16;

		private const int PSW_ADDR = 556;
		private const int PSW_LENGTH = 32;

		public GuardKeyUtil() { }

		public Task<GuardKeyDiagInfo> DiagKeyAsync(CancellationToken cancellationToken)
		{
			return Task.Run(() =>
			{
				// Declared before the try so the finally block can inspect its Address even when
				// GrdStartup fails before GrdCreateHandle runs.
				var handle = new Handle();

				var diagInfo = new GuardKeyDiagInfo();

				try
				{
					handleError(GrdApi.GrdStartup(GrdFMR.Local));
					// Cancellation is checked between dongle calls; the resulting
					// OperationCanceledException is not caught below, so it faults the task after
					// finally has cleaned up.
					cancellationToken.ThrowIfCancellationRequested();

					handle = GrdApi.GrdCreateHandle(GrdCHM.MultiThread);

					handleError(GrdApi.GrdSetFindMode(handle, GrdFMR.Local, 0, 0, 0, 0, 0, 0,
						GrdDT.All, GrdFMM.GSII64, GrdFMI.USB));

					handleError(GrdApi.GrdSetAccessCodes(handle, PBL_CODE, PRV_RD_CODE, 0, 0));

					UInt32 id;
					FindInfo fi;
					handleError(GrdApi.GrdFind(handle, GrdF.First, out id, out fi));
					cancellationToken.ThrowIfCancellationRequested();

					diagInfo.Id = id;

					// Only a find result with fi.byNProg equal to 2 goes on to login and memory
					// reads; any other value reports Success with SiriusCAD false and no
					// credentials.
					if (2 == fi.byNProg)
					{
						diagInfo.SiriusCAD = true;

						handleError(GrdApi.GrdLogin(handle, GrdLM.PerStation));
						cancellationToken.ThrowIfCancellationRequested();

						// A failed hash check gives DongleFault without an exception, so
						// ErrorMessage stays empty.
						if (testKey(handle))
						{
							var login = getLogin(handle);
							cancellationToken.ThrowIfCancellationRequested();

							var password = getPassword(handle);
							cancellationToken.ThrowIfCancellationRequested();

							diagInfo.GuardKeyDiagResult = GuardKeyDiagResult.Success;
							diagInfo.Login = login;
							diagInfo.Password = password;
						}
						else
						{
							diagInfo.GuardKeyDiagResult = GuardKeyDiagResult.DongleFault;
						}
					}
					else
					{
						diagInfo.SiriusCAD = false;
						diagInfo.GuardKeyDiagResult = GuardKeyDiagResult.Success;
					}
				}
				catch (GuardKeyDiagException e)
				{
					// Both not-found codes become DongleNotFound with no message; every other code
					// becomes Error and keeps the formatted message.
					switch (e.GrdE)
					{
						case GrdE.DongleNotFound:
						case GrdE.NotFound:
							diagInfo.GuardKeyDiagResult = GuardKeyDiagResult.DongleNotFound;
							break;

						default:
							diagInfo.GuardKeyDiagResult = GuardKeyDiagResult.Error;
							diagInfo.ErrorMessage = e.Message;
							break;
					}
				}
				finally
				{
					// Logout and close run only when a handle was created; GrdCleanup runs in
					// every case, including when GrdStartup itself failed.
					if (IntPtr.Zero != handle.Address)
					{
						GrdApi.GrdLogout(handle);
						GrdApi.GrdCloseHandle(handle);
					}
					GrdApi.GrdCleanup();
				}

				return diagInfo;
			});
		}

		public Task BurnAsync(CancellationToken cancellationToken, uint keyId, GuardKeyBurnData burnData)
		{
			// These checks run before Task.Run, so a null burnData or Mask throws from the call
			// itself rather than faulting the returned task.
			if (null == burnData) { throw new ArgumentException("burnData"); }
			if (null == burnData.Mask) { throw new ArgumentException("burnData"); }

			return Task.Run(() =>
			{
				var handle = new Handle();

				try
				{
					handleError(GrdApi.GrdStartup(GrdFMR.Local));
					cancellationToken.ThrowIfCancellationRequested();

					handle = GrdApi.GrdCreateHandle(GrdCHM.MultiThread);

					handleError(GrdApi.GrdSetFindMode(handle, GrdFMR.Local, 0, 0, 0, 0, 0, 0,
						GrdDT.All, GrdFMM.GSII64, GrdFMI.USB));

					// Unlike DiagKeyAsync, which passes 0 for the last two codes, the write and
					// master codes come from burnData.
					handleError(GrdApi.GrdSetAccessCodes(handle, PBL_CODE, PRV_RD_CODE, burnData.PrivateWR, burnData.PrivateMST));

					FindInfo fi;
					UInt32 foundId;
					handleError(GrdApi.GrdFind(handle, GrdF.First, out foundId, out fi));
					cancellationToken.ThrowIfCancellationRequested();

					// Only the first dongle found is compared; an ID mismatch aborts before login,
					// so nothing is written to another dongle.
					if (foundId != keyId)
					{
						throw new GuardKeyDiagException(GrdE.DongleNotFound, MsgStrings.BurnedGuardKeyNotFound);
					}

					// After login, GrdInit runs first, then the mask is written starting at
					// user-memory address 0, and GrdProtect applies the protection settings last.
					handleError(GrdApi.GrdLogin(handle, -1, GrdLM.PerStation));

					handleError(GrdApi.GrdInit(handle));
					handleError(GrdApi.GrdWrite(handle, new GrdUAM(0), burnData.Mask));
					handleError(GrdApi.GrdProtect(handle, burnData.WrProtect, burnData.RdProtect, burnData.NumFunc, burnData.TableLMS, burnData.GlobalFlags));
				}
				finally
				{
					if (IntPtr.Zero != handle.Address)
					{
						GrdApi.GrdLogout(handle);
						GrdApi.GrdCloseHandle(handle);
					}
					GrdApi.GrdCleanup();
				}
			});
		}

		/// <summary>
		/// The message language is Russian when the current thread culture's two-letter name is
		/// "ru", and English otherwise.
		/// </summary>
		private void handleError(GrdE res)
		{
			if (GrdE.OK != res)
			{
				var message = string.Empty;
				var lng = GrdLNG.English;
				if ("ru" == Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName)
				{
					lng = GrdLNG.Russian;
				}
				GrdApi.GrdFormatMessage(res, lng, out message);
				throw new GuardKeyDiagException(res, message);
			}
		}

		private bool testKey(Handle handle)
		{
			// Has the dongle hash a fixed seed with the CRC algorithm into 8 bytes, then compares
			// the Base64 form with a fixed expected string; an API error or a mismatch both return
			// false.
			var seed = Convert.FromBase64String("tWz3Z7sKq6aydewnIs1ocR8sZ+eyJt1XgWJsfgd76Mo=");
			var hash = new byte[8];
			var grdE = GrdApi.GrdHashEx(handle, GrdAlgNum.AlgCRC, seed, GrdSC.All, hash);
			if (GrdE.OK != grdE)
			{
				return false;
			}
			var actualValue = Convert.ToBase64String(hash);
			if ("uoncg3HbUdk=" != actualValue)
			{
				return false;
			}
			return true;
		}

		private string getLogin(Handle handle)
		{
			// Reads 16 bytes at LOGIN_ADDR as ASCII and trims surrounding whitespace; a failed
			// read throws through handleError.
			var login = new byte[LOGIN_LENGTH];
			handleError(GrdApi.GrdRead(handle, new GrdUAM(LOGIN_ADDR), login));
			return Encoding.ASCII.GetString(login).Trim();
		}

		private string getPassword(Handle handle)
		{
			// Same pattern as getLogin, over the 32 password bytes at PSW_ADDR.
			var psw = new byte[PSW_LENGTH];
			handleError(GrdApi.GrdRead(handle, new GrdUAM(PSW_ADDR), psw));
			return Encoding.ASCII.GetString(psw).Trim();
		}
	}
}
