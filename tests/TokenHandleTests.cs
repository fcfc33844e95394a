/*
 * Runs TokenHandle against the CA API process. One test builds a PKCS#10 request, checks it with
 * the openssl command, has the CA issue a certificate for it and confirms InstantCer put that
 * certificate and its private key in the user's store; the other checks the serial-number status
 * replies and the result when the server is unreachable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace ElviZa.Tests
{
    public class TokenHandleTests
    {
        public TokenHandleTests()
        {
            // xUnit makes a new instance for each test, so every test starts with Config's links
            // reset, including linkTMS changed by the status test.
            Support.StartCaApi();
        }

        // Under Mono, InstantCer's final Marshal.ReleaseComObject throws for an object that is not COM; the install before it is checked.
        [Fact]
        public void CreateRequest_MakesAPkcs10ThatVerifies_AndInstantCerInstallsItsCertificateWithTheKey()
        {
            var handle = new TokenHandle();
            string p10 = handle.CreateRequest("Garrotia-CA CSP v3.0");
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, Convert.FromBase64String(p10));
            // -verify checks the request's signature with its own public key; a nonzero exit fails
            // the test, and both output streams are kept for the subject check.
            var openssl = Process.Start(new ProcessStartInfo("openssl", "req -inform DER -in " + file + " -verify -noout -subject") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string said = openssl.StandardOutput.ReadToEnd() + openssl.StandardError.ReadToEnd();
            openssl.WaitForExit();
            Assert.Equal(0, openssl.ExitCode);
            Assert.Contains("CN = 6AEK347fw8vWE424", said);

            string leaf = new MainConnect(Support.Guide(), Config.tokenIDlogin).CreateCertforException(p10, "YC1002", "0C3B78A94F2E4FF5", "");
            var issued = new X509Certificate2(Convert.FromBase64String(leaf));
            try { handle.InstantCer(leaf); } catch (ArgumentException) { }

            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            Assert.Single(store.Certificates.Find(X509FindType.FindByThumbprint, issued.Thumbprint, false));
            store.Close();
            // UseExistingKey makes this throw when no container named by the thumbprint exists;
            // the modulus comparison then ties that key to the issued certificate.
            var key = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = issued.Thumbprint, Flags = CspProviderFlags.UseExistingKey });
            Assert.Equal(((RSA)issued.PublicKey.Key).ExportParameters(false).Modulus, key.ExportParameters(true).Modulus);
        }

        [Fact]
        public void CheckSerialNumberOnTMS_AnswersTheTokensStatus_OrMinusOneWhenTheTmsIsUnreachable()
        {
            var handle = new TokenHandle();
            Assert.Equal(1, handle.CheckSerialNumberOnTMS("5439A1F2C0D18E77"));
            Assert.Equal(0, handle.CheckSerialNumberOnTMS("7A20B3C4D5E6F708"));
            // Nothing listens on port 1, so the call cannot reach the server and -1 is expected.
            Config.linkTMS = "http://127.0.0.1:1/";
            Assert.Equal(-1, handle.CheckSerialNumberOnTMS("5439A1F2C0D18E77"));
        }
    }
}
