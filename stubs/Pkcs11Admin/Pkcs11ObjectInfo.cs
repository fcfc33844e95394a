// Stand-in for the Pkcs11Admin library's object infos: a key or certificate object on the token.
using System.Collections.Generic;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Net.Pkcs11Admin
{
    public abstract class Pkcs11ObjectInfo
    {
        protected Pkcs11ObjectInfo(IObjectHandle objectHandle, List<IObjectAttribute> objectAttributes, ulong? storageSize)
        {
            ObjectHandle = objectHandle;
            ObjectAttributes = objectAttributes;
            StorageSize = storageSize;
        }

        public IObjectHandle ObjectHandle { get; }
        public List<IObjectAttribute> ObjectAttributes { get; }
        public ulong? StorageSize { get; }
        public bool CkaPrivate { get; set; }
        public string CkaLabel { get; set; }
        public byte[] CkaId { get; set; }
    }

    public class Pkcs11KeyInfo : Pkcs11ObjectInfo
    {
        public Pkcs11KeyInfo(IObjectHandle objectHandle, List<IObjectAttribute> objectAttributes, ulong? storageSize)
            : base(objectHandle, objectAttributes, storageSize)
        {
        }

        public ulong CkaClass { get; set; }
        public ulong CkaKeyType { get; set; }
    }

    public class Pkcs11CertificateInfo : Pkcs11ObjectInfo
    {
        public Pkcs11CertificateInfo(IObjectHandle objectHandle, List<IObjectAttribute> objectAttributes, ulong? storageSize)
            : base(objectHandle, objectAttributes, storageSize)
        {
        }

        public ulong CkaCertificateType { get; set; }
        public byte[] CkaValue { get; set; }
    }
}
