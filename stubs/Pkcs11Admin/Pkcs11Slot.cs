// Stand-in for the Pkcs11Admin library's slot: builds a PKCS#10 request that the token itself signs.
using System.Collections.Generic;
using Net.Pkcs11Admin.Configuration;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;

namespace Net.Pkcs11Admin
{
    public class DnEntry
    {
        public DnEntry(DnEntryDefinition definition, string value)
        {
            Definition = definition;
            Value = value;
        }

        public DnEntryDefinition Definition { get; }
        public string Value { get; }
    }

    public class Pkcs11Slot
    {
        private readonly ISlot _slot;

        public Pkcs11Slot(ISlot slot)
        {
            _slot = slot;
        }

        public void GenerateCsr(Pkcs11KeyInfo privKeyInfo, Pkcs11KeyInfo pubKeyInfo, DnEntry[] subjectDn, HashAlgorithm hashAlgorithm, out string subject, out byte[] csr)
        {
            Asn1EncodableVector rdns = new Asn1EncodableVector();
            foreach (DnEntry entry in subjectDn)
                rdns.Add(new DerSet(new DerSequence(new DerObjectIdentifier(entry.Definition.Oid), new DerPrintableString(entry.Value))));
            X509Name name = X509Name.GetInstance(new DerSequence(rdns));
            subject = name.ToString();

            using (ISession session = _slot.OpenSession(SessionType.ReadOnly))
            {
                List<IObjectAttribute> key = session.GetAttributeValue(pubKeyInfo.ObjectHandle, new List<CKA> { CKA.CKA_MODULUS, CKA.CKA_PUBLIC_EXPONENT });
                RsaPublicKeyStructure rsaKey = new RsaPublicKeyStructure(new BigInteger(1, key[0].GetValueAsByteArray()), new BigInteger(1, key[1].GetValueAsByteArray()));
                SubjectPublicKeyInfo publicKey = new SubjectPublicKeyInfo(new AlgorithmIdentifier(PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance), rsaKey);

                CertificationRequestInfo info = new CertificationRequestInfo(name, publicKey, new DerSet());
                // The hashAlgorithm argument is ignored here: the request is always signed with
                // CKM_SHA256_RSA_PKCS over an RSA modulus and exponent read from the public key,
                // while the library's method signs with the hash it is given.
                byte[] signature = session.Sign(session.Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS), privKeyInfo.ObjectHandle, info.GetDerEncoded());
                AlgorithmIdentifier signatureAlgorithm = new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha256WithRsaEncryption, DerNull.Instance);
                csr = new CertificationRequest(info, signatureAlgorithm, new DerBitString(signature)).GetDerEncoded();
            }
        }
    }
}
