// Stand-in for Pkcs11Interop's test settings (Net.Pkcs11Interop.Tests.Settings), which no package serves:
// only the members ElviZa calls. The PKCS#11 library path is the one each caller passes.
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Net.Pkcs11Interop.Tests
{
    public static class Settings
    {
        public static Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();

        public static AppType AppType = AppType.MultiThreaded;
    }
}
