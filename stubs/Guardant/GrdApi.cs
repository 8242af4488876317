// Stand-in for the Guardant protection-dongle .NET API (namespace Guardant); not the vendor's SDK.
// There is no dongle here: the search never finds one, and every call that needs a dongle answers an error.
// It holds no key data and never pretends a dongle, so the licence checks of its callers stay in force.
using System;
using System.Threading;

namespace Guardant
{
    public sealed class GrdApi
    {
        private static int _lastHandle;

        private GrdApi() { }

        public static GrdE GrdStartup(GrdFMR remoteMode) => GrdE.OK;

        public static GrdE GrdCleanup() => GrdE.OK;

        public static Handle GrdCreateHandle(GrdCHM mode) => new Handle(new IntPtr(Interlocked.Increment(ref _lastHandle)));

        public static GrdE GrdCloseHandle(Handle grdHandle) => GrdE.OK;

        public static GrdE GrdSetAccessCodes(Handle grdHandle, uint publicCode) => GrdE.OK;

        public static GrdE GrdSetAccessCodes(Handle grdHandle, uint publicCode, uint privateRD) => GrdE.OK;

        public static GrdE GrdSetAccessCodes(Handle grdHandle, uint publicCode, uint privateRD, uint privateWR, uint privateMST) => GrdE.OK;

        public static GrdE GrdSetFindMode(Handle grdHandle, GrdFMR remoteMode, GrdFM flags, uint prog, uint id, uint sn, uint ver, uint mask,
            GrdDT type, GrdFMM models, GrdFMI interfaces) => GrdE.OK;

        /// <summary>
        /// Always answers DongleNotFound with id 0 and an empty FindInfo, whereas the Guardant API
        /// searches for attached dongles and reports the one it finds.
        /// </summary>
        public static GrdE GrdFind(Handle grdHandle, GrdF mode, out uint id, out FindInfo findInfo)
        {
            id = 0;
            findInfo = new FindInfo();
            return GrdE.DongleNotFound;
        }

        public static GrdE GrdLogin(Handle grdHandle, GrdLM loginFlags) => GrdE.DongleNotFound;

        public static GrdE GrdLogin(Handle grdHandle, int moduleLMS, GrdLM loginFlags) => GrdE.DongleNotFound;

        public static GrdE GrdLogout(Handle grdHandle) => GrdE.OK;

        public static GrdE GrdCheck(Handle grdHandle) => GrdE.DongleNotFound;

        public static GrdE GrdRead(Handle grdHandle, GrdUAM addr, byte[] data) => GrdE.DongleNotFound;

        public static GrdE GrdWrite(Handle grdHandle, GrdUAM addr, byte[] data) => GrdE.DongleNotFound;

        public static GrdE GrdInit(Handle grdHandle) => GrdE.DongleNotFound;

        public static GrdE GrdProtect(Handle grdHandle, uint wrProt, uint rdProt, uint numFunc, uint tableLMS, uint globalFlags) => GrdE.DongleNotFound;

        public static GrdE GrdHashEx(Handle grdHandle, GrdAlgNum algNum, byte[] data, GrdSC method, byte[] digest) => GrdE.DongleNotFound;

        /// <summary>
        /// Has text for only three codes and gives an "Unknown error" line with the number for any
        /// other code, whereas the Guardant library describes its own error codes; this version
        /// always returns OK.
        /// </summary>
        public static GrdE GrdFormatMessage(GrdE errorCode, GrdLNG language, out string errorMsg)
        {
            bool ru = language == GrdLNG.Russian;
            switch (errorCode)
            {
                case GrdE.OK:
                    errorMsg = ru ? "Операция выполнена успешно" : "The operation completed successfully";
                    break;
                case GrdE.DongleNotFound:
                    errorMsg = ru ? "Ключ защиты не найден" : "The protection dongle is not found";
                    break;
                case GrdE.NotFound:
                    errorMsg = ru ? "Искомый объект не найден" : "The object searched for is not found";
                    break;
                default:
                    errorMsg = (ru ? "Неизвестная ошибка " : "Unknown error ") + (int)errorCode;
                    break;
            }
            return GrdE.OK;
        }
    }
}
