// Stand-in for the Pkcs11Admin library's configuration (Net.Pkcs11Admin.Configuration): the PKCS#11 attributes
// of a certificate object and the definitions of subject entries.
using System.Collections.Generic;
using Net.Pkcs11Interop.Common;

namespace Net.Pkcs11Admin.Configuration
{
    public enum DnEntryValueType
    {
        PrintableString
    }

    public class DnEntryDefinition
    {
        public string Oid { get; set; }
        public string Name { get; set; }
        public DnEntryValueType ValueType { get; set; }
    }

    public class ClassAttribute
    {
        public ClassAttribute(CKA type)
        {
            Value = (ulong)type;
        }

        public ulong Value { get; }
    }

    public class ClassAttributesDefinition
    {
        public List<ClassAttribute> CommonAttributes { get; } = new List<ClassAttribute>();
        public Dictionary<ulong, List<ClassAttribute>> TypeSpecificAttributes { get; } = new Dictionary<ulong, List<ClassAttribute>>();
    }

    public class Config
    {
        public Config()
        {
            foreach (CKA type in new[] { CKA.CKA_CLASS, CKA.CKA_TOKEN, CKA.CKA_PRIVATE, CKA.CKA_MODIFIABLE, CKA.CKA_LABEL, CKA.CKA_CERTIFICATE_TYPE, CKA.CKA_TRUSTED })
                CertificateAttributes.CommonAttributes.Add(new ClassAttribute(type));
            CertificateAttributes.TypeSpecificAttributes[(ulong)CKC.CKC_X_509] = new List<ClassAttribute>
            {
                new ClassAttribute(CKA.CKA_SUBJECT), new ClassAttribute(CKA.CKA_ID), new ClassAttribute(CKA.CKA_ISSUER),
                new ClassAttribute(CKA.CKA_SERIAL_NUMBER), new ClassAttribute(CKA.CKA_VALUE)
            };
        }

        public ClassAttributesDefinition CertificateAttributes { get; } = new ClassAttributesDefinition();
    }
}
