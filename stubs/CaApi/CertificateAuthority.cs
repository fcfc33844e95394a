// Stand-in for the CA behind the CA's web API: a root and a sub CA made at start; it signs checked PKCS#10 requests.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

class CertificateAuthority
{
    public record Issued(string Serial, string Certificate, string Pkcs7, DateTime NotBefore, DateTime NotAfter);

    readonly X509Certificate2 root, subCa;

    public CertificateAuthority()
    {
        var rootKey = RSA.Create(2048);
        var rootRequest = new CertificateRequest("CN=Garrotia Root CA (stand-in), O=Garrotia, C=VN", rootKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        root = rootRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));

        var subKey = RSA.Create(2048);
        var subRequest = new CertificateRequest("CN=Garrotia-CA (stand-in), O=Garrotia, C=VN", subKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        subRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        subCa = subRequest.Create(root, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5), RandomSerial()).CopyWithPrivateKey(subKey);
    }

    static byte[] RandomSerial()
    {
        byte[] serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        serial[0] |= 0x10;
        return serial;
    }

    // Throws CryptographicException for a PKCS#10 whose signature does not check.
    public Issued Issue(byte[] pkcs10, string companyName, string taxCode, string province)
    {
        var csr = CertificateRequest.LoadSigningRequest(pkcs10, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.Default, RSASignaturePadding.Pkcs1);
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCountryOrRegion("VN");
        subject.AddStateOrProvinceName(province);
        subject.AddCommonName(companyName);
        subject.Add("0.9.2342.19200300.100.1.1", "MST:" + taxCode);
        var request = new CertificateRequest(subject.Build(), csr.PublicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.KeyEncipherment, true));
        var notBefore = DateTimeOffset.UtcNow.AddMinutes(-1);
        var leaf = request.Create(subCa, notBefore, notBefore.AddYears(1), RandomSerial());
        var chain = new X509Certificate2Collection { leaf, subCa, root };
        return new Issued(leaf.SerialNumber, Convert.ToBase64String(leaf.RawData), Convert.ToBase64String(chain.Export(X509ContentType.Pkcs7)),
            notBefore.UtcDateTime.AddHours(7), notBefore.UtcDateTime.AddYears(1).AddHours(7));
    }
}
