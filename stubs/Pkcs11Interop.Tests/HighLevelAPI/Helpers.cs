// Stand-in for Pkcs11Interop's test helpers (Net.Pkcs11Interop.Tests.HighLevelAPI.Helpers), which no package serves.
using System.Linq;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Net.Pkcs11Interop.Tests.HighLevelAPI
{
    public static class Helpers
    {
        // The first slot whose token is initialised.
        public static ISlot GetUsableSlot(IPkcs11Library pkcs11Library)
        {
            ISlot slot = pkcs11Library.GetSlotList(SlotsType.WithTokenPresent)
                .FirstOrDefault(s => s.GetTokenInfo().TokenFlags.TokenInitialized);
            if (slot == null)
                throw new Pkcs11Exception("C_GetSlotList", CKR.CKR_TOKEN_NOT_PRESENT);
            return slot;
        }
    }
}
