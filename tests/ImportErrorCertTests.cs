/*
 * Tests ImportCertError and ImportCertificate2 on a new token. The first test rebuilds the state
 * of an earlier V7 run, looks up the CA's record for its key with Issued, fetches the
 * error-enrollment answer through MainConnect and hands it to ImportCertError, then compares the
 * PKCS#7 file beside the assembly and writes the leaf with ImportCertificate2. The other tests
 * check refusals: a certificate whose key the token lacks, a wrong PIN, and a local HTTP server
 * whose clock is off from the PC's.
 */
using System.Linq;
using Net.Pkcs11Interop.Common;
using Xunit;

namespace ElviZa.Tests
{
    public class ImportErrorCertTests
    {
        public ImportErrorCertTests()
        {
            Support.StartCaApi();
            Support.NewToken();
        }

        // The key pair from an earlier run whose certificate did not reach the token; under Mono the leaf cannot be
        // taken from the CA's PKCS#7 (16), so the time check is seen passing and ImportCertificate2 writes the leaf.
        [Fact]
        public void ImportCertError_PassesTheTimeCheck_AndImportCertificate2WritesTheCertificateBesideItsKey()
        {
            Support.ClosingDialogs(() => new GenerateKeyPairandImportCertV7()
                .GenerateKeyPairV7(Support.Pin, Support.Module, "Minh Phat", "0312345678", "54D8EE9B93A23617", "YC1001", ""));
            System.Tuple<Cert, Org.BouncyCastle.X509.X509Certificate> issued;
            using (var token = new Token())
                issued = Issued.ForKey("0312345678", "54D8EE9B93A23617", "YC1001", token.Objects(CKO.CKO_PRIVATE_KEY).Single().Item2);
            string answer = new MainConnect(Support.Guide(), Config.tokenIDlogin).GetErrorCertEnrollmentwithnewAPI(issued.Item1.uniqueid, "YC1001", "54D8EE9B93A23617");
            // StyleofGen is static on GARROTIA_LOGIN, so the value 1 stays set for later tests in
            // the same process.
            GARROTIA_LOGIN.StyleofGen = 1;
            int result = new ImportErrorCert().ImportCertError(Support.Pin, Support.Module, "0312345678", "54D8EE9B93A23617", issued.Item1.uniqueid, "YC1001", answer);
            Assert.Equal(16, result);
            // The file's text must equal the answer's PKCS7 field exactly, so ImportCertError
            // writes the string as the CA sent it.
            string p7b = System.IO.Path.GetDirectoryName(typeof(ImportErrorCert).Assembly.Location) + "\\CertificationV4.p7b";
            Assert.Equal(new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<CertInfo>(answer).PKCS7, System.IO.File.ReadAllText(p7b));

            using (var token = new Token())
            {
                // A non-null result means the certificate was written; it then appears under the
                // private key's label, and its stored bytes equal the leaf's DER encoding.
                Assert.NotNull(ImportErrorCert.ImportCertificate2(token.Session, issued.Item2.GetEncoded()));
                var written = token.Objects(CKO.CKO_CERTIFICATE).Single();
                Assert.Equal("Minh Phat's PrivateKey", written.Item1);
                Assert.Equal(issued.Item2.GetEncoded(), written.Item2);
            }
        }

        [Fact]
        public void ImportCertificate2_RefusesACertificateWhoseKeyIsNotOnTheToken_AndImportCertErrorAWrongPin()
        {
            string p10 = new TokenHandle().CreateRequest("Garrotia-CA CSP v3.0");
            // With "CERTIFICATE" as the fifth argument CreateCert answers the leaf alone in Base64
            // (MainConnectTests shows three certificates without it), which is decoded for
            // ImportCertificate2.
            string leaf = new MainConnect(Support.Guide(), Config.tokenIDlogin).CreateCert(p10, "YC1002", "0C3B78A94F2E4FF5", "", "CERTIFICATE");
            using (var token = new Token())
                Assert.Null(ImportErrorCert.ImportCertificate2(token.Session, System.Convert.FromBase64String(leaf)));
            // With a wrong PIN the call answers 3, the wrong-PIN code in ModelErrorTests.
            Assert.Equal(3, new ImportErrorCert().ImportCertError("99999999", Support.Module, "0100112233", "0C3B78A94F2E4FF5", "ER00000", "YC1002", ""));
        }
        // A server whose time is an hour off: the check shows a dialog, and whatever it is answered, refuses (15).
        [Fact]
        public void ImportCertError_RefusesWhenTheServerTimeIsFarFromThePcs()
        {
            var listener = new System.Net.HttpListener();
            // The port is drawn from 20000 to 29999, because Random.Next excludes its upper bound.
            string link = "http://127.0.0.1:" + new System.Random().Next(20000, 30000);
            listener.Prefixes.Add(link + "/");
            listener.Start();
            new System.Threading.Thread(() =>
            {
                // IsBackground keeps this loop from holding the process open after the test.
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    // Every request gets UTC plus 8 hours as yyyy-MM-dd HH:mm:ss; MainConnectTests
                    // expects the CA API at UTC plus 7, so this clock runs one hour ahead.
                    byte[] answer = System.Text.Encoding.UTF8.GetBytes(System.DateTime.UtcNow.AddHours(8).ToString("yyyy-MM-dd HH:mm:ss"));
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            // Points ImportCertError at the local server; Config.linkAPI is static and keeps this
            // value after the test.
            Config.linkAPI = link;
            int result = 0;
            string[] dialogs = Support.ClosingDialogs(() => result = new ImportErrorCert().ImportCertError(Support.Pin, Support.Module, "0312345678", "54D8EE9B93A23617", "ER00000", "YC1001", ""));
            listener.Close();
            Assert.Equal(15, result);
            Assert.NotEmpty(dialogs);
        }
    }
}
