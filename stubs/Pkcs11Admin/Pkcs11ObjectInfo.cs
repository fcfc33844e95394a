// Stand-in for the Pkcs11Admin library's object infos: a key or certificate object on the token.
using System.Collections.Generic;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Net.Pkcs11Admin
{
    public class Pkcs11KeyInfo
    {
        public Pkcs11KeyInfo(IObjectHandle objectHandle, List<IObjectAttribute> objectAttributes, ulong? storageSize)
        {
            ObjectHandle = objectHandle;
            ObjectAttributes = objectAttributes;
            StorageSize = storageSize;
        }

        public IObjectHandle ObjectHandle { get; }
        public List<IObjectAttribute> ObjectAttributes { get; }
        public ulong? StorageSize { get; }
        public bool CkaPrivate { get; set; }
        public ulong CkaClass { get; set; }
        public ulong CkaKeyType { get; set; }
        public string CkaLabel { get; set; }
        public byte[] CkaId { get; set; }
    }

    public class Pkcs11CertificateInfo
    {
        public Pkcs11CertificateInfo(IObjectHandle objectHandle, List<IObjectAttribute> objectAttributes, ulong? storageSize)
        {
            ObjectHandle = objectHandle;
            ObjectAttributes = objectAttributes;
            StorageSize = storageSize;
        }

        public IObjectHandle ObjectHandle { get; }
        public List<IObjectAttribute> ObjectAttributes { get; }
        public ulong? StorageSize { get; }
        public bool CkaPrivate { get; set; }
        public ulong CkaCertificateType { get; set; }
        public string CkaLabel { get; set; }
        public byte[] CkaId { get; set; }
        public byte[] CkaValue { get; set; }
    }
}
