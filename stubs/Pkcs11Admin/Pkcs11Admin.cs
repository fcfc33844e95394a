// Stand-in for the Pkcs11Admin library (Net.Pkcs11Admin), which no package serves: only the members ElviZa calls.
using Net.Pkcs11Admin.Configuration;

namespace Net.Pkcs11Admin
{
    public enum HashAlgorithm
    {
        SHA256
    }

    public class Pkcs11Admin
    {
        public static Pkcs11Admin Instance { get; } = new Pkcs11Admin();

        public Config Config { get; } = new Config();
    }
}
