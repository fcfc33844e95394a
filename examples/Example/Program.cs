// ElviZa's example: an agent lists its requests on the CA's API, issues a certificate for the first one onto a
// PKCS#11 token, and lists the certificates on the token. Started by examples/run.sh.
// Usage: Example.exe <CA API link> <PKCS#11 module> <token PIN>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using ElviZa;
using Net.Pkcs11Admin;

class Program
{
    static void Main(string[] args)
    {
        Config.linkAPI = args[0];
        Config.linkAPISign = args[0] + "/sign/";
        Config.linkTMS = args[0] + "/";
        Config.tokenIDlogin = "{\"token\":\"agent-7f3a\",\"taxCode\":\"0101234567\",\"user_id\":\"7\"}";
        var guideId = new SecureString();
        "00000000-0000-0000-0000-000000000000".ToList().ForEach(guideId.AppendChar);

        List<Request> requests = new MainConnect(guideId, Config.tokenIDlogin).GetRequest();
        Console.WriteLine("GetRequest: " + requests.Count + " request(s)");
        foreach (Request r in requests)
            Console.WriteLine("  " + r.requestId + "  " + r.taxCode + "  " + r.company_name + "  token " + r.tokenSerial);

        Request request = requests.First();
        int result = new GenerateKeyPairandImportCertV7().GenerateKeyPairV7(args[2], args[1], request.company_name, request.taxCode, request.tokenSerial, request.requestId, request.certOld);
        Console.WriteLine("GenerateKeyPairV7 for " + request.requestId + ": " + result + " (" + ModelError.GetDetailMessage(result) + ")");

        List<Pkcs11CertificateInfo> certificates = new ReadTokentogetCert().ReadCertificate(args[1], new List<Pkcs11CertificateInfo>());
        Console.WriteLine("ReadCertificate: " + certificates.Count + " certificate(s) on the token");
        foreach (Pkcs11CertificateInfo info in certificates)
            Console.WriteLine("  " + info.CkaLabel + "  " + new X509Certificate2(info.CkaValue).Subject);
    }
}
