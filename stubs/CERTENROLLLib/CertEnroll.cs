// Stand-in for Windows' CertEnroll COM library (CERTENROLLLib), which exists only on Windows: the members TokenHandle
// calls. It is compiled into ElviZa, beside the CertEnroll interfaces of the first commit that it implements.
// CreateRequest makes a new RSA key and a PKCS#10 signed by it; InstallResponse puts the CA's certificate with
// that key into the current user's "My" store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace CERTENROLLLib
{
    public enum X500NameFlags
    {
        XCN_CERT_NAME_STR_NONE = 0
    }

    public enum X509CertificateEnrollmentContext
    {
        ContextUser = 1
    }

    public enum InstallResponseRestrictionFlags
    {
        AllowUntrustedRoot = 4
    }

    public enum X509KeySpec
    {
        XCN_AT_KEYEXCHANGE = 1
    }

    public enum X509PrivateKeyExportFlags
    {
        XCN_NCRYPT_ALLOW_EXPORT_FLAG = 1
    }

    public interface IX509CertificateRequest
    {
    }

    public interface IX509Enrollment
    {
    }

    public interface IX509PrivateKey
    {
        int Length { get; set; }
    }

    public class CCspInformation
    {
        public string Name { get; private set; }

        public void InitializeFromName(string strName)
        {
            Name = strName;
        }
    }

    public class CCspInformations
    {
        private readonly List<CCspInformation> items = new List<CCspInformation>();

        public void Add(CCspInformation pVal)
        {
            items.Add(pVal);
        }
    }

    public class CX509PrivateKey : IX509PrivateKey
    {
        public int Length { get; set; }
        public X509KeySpec KeySpec { get; set; }
        public bool Existing { get; set; }
        public X509PrivateKeyExportFlags ExportPolicy { get; set; }
        public string ProviderName { get; set; }
    }

    public class CX500DistinguishedName : IX500DistinguishedName
    {
        public X509Name Name { get; private set; }

        public void Encode(string strName, X500NameFlags NameFlags = X500NameFlags.XCN_CERT_NAME_STR_NONE)
        {
            Name = new X509Name(strName);
        }
    }

    public class CX509CertificateRequestPkcs10 : IX509CertificateRequestPkcs10
    {
        public IX509PrivateKey PrivateKey { get; private set; }
        public CX500DistinguishedName Subject { get; set; }
        /// <summary>
        /// SmimeCapabilities is only stored in this stub, so its request gets no S/MIME
        /// capabilities extension, which CertEnroll adds when the property is true.
        /// </summary>
        public bool SmimeCapabilities { get; set; }

        public void InitializeFromPrivateKey(X509CertificateEnrollmentContext Context, IX509PrivateKey pPrivateKey, string strTemplateName)
        {
            PrivateKey = pPrivateKey;
        }
    }

    public class CObjectIds
    {
    }

    public class CObjectId
    {
    }

    public class CX509ExtensionKeyUsage
    {
    }

    public class CX509ExtensionEnhancedKeyUsage
    {
    }

    public class CX509Enrollment : IX509Enrollment2
    {
        private const int CRYPT_E_NOT_FOUND = -2146885628;

        // The keys of this process's requests that await their certificate, by modulus.
        private static readonly Dictionary<string, AsymmetricCipherKeyPair> pendingKeys = new Dictionary<string, AsymmetricCipherKeyPair>();

        private CX509CertificateRequestPkcs10 request;

        /// <summary>
        /// Does nothing in this stub, whereas CertEnroll initializes the enrollment for the given
        /// context here.
        /// </summary>
        public void Initialize(X509CertificateEnrollmentContext Context)
        {
        }

        public void InitializeFromRequest(IX509CertificateRequest pRequest)
        {
            request = (CX509CertificateRequestPkcs10)pRequest;
        }

        /// <summary>
        /// Encoding is ignored and the result is one unbroken base64 line; the RSA key is made here
        /// by BouncyCastle whatever ProviderName, KeySpec or ExportPolicy hold, where CertEnroll
        /// creates it through the named provider.
        /// </summary>
        public string CreateRequest(EncodingType Encoding = EncodingType.XCN_CRYPT_STRING_BASE64)
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), request.PrivateKey.Length));
            AsymmetricCipherKeyPair keyPair = generator.GenerateKeyPair();
            Pkcs10CertificationRequest pkcs10 = new Pkcs10CertificationRequest(
                new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private), request.Subject.Name, keyPair.Public, new DerSet());
            lock (pendingKeys)
                pendingKeys[((RsaKeyParameters)keyPair.Public).Modulus.ToString(16)] = keyPair;
            return Convert.ToBase64String(pkcs10.GetDerEncoded());
        }

        // strResponse: base64 (with or without a PEM header) of a certificate or of a PKCS#7 holding it.
        public void InstallResponse(InstallResponseRestrictionFlags Restrictions, string strResponse, EncodingType Encoding, string strPassword)
        {
            // Restrictions, Encoding and strPassword are ignored in this stub and the
            // certificate's chain is not checked, whereas CertEnroll refuses an untrusted root
            // unless AllowUntrustedRoot is set.
            string base64 = string.Concat(strResponse.Split('\n').Where(line => !line.StartsWith("-----")));
            foreach (Org.BouncyCastle.X509.X509Certificate certificate in new X509CertificateParser().ReadCertificates(Convert.FromBase64String(base64)))
            {
                string modulus = ((RsaKeyParameters)certificate.GetPublicKey()).Modulus.ToString(16);
                AsymmetricCipherKeyPair keyPair;
                lock (pendingKeys)
                {
                    if (!pendingKeys.TryGetValue(modulus, out keyPair))
                        continue;
                    pendingKeys.Remove(modulus);
                }
                X509Certificate2 installed = new X509Certificate2(certificate.GetEncoded());
                // The user's store finds a certificate's private key in the key container named by its hash.
                RSACryptoServiceProvider key = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = installed.Thumbprint });
                key.ImportParameters(DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)keyPair.Private));
                key.PersistKeyInCsp = true;
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Add(installed);
                store.Close();
                return;
            }
            throw new COMException("Cannot find object or property.", CRYPT_E_NOT_FOUND);
        }
    }
}
