/*
 * Writes a leaf from the CA API to a new token with ImportCertificate, then reads the token's
 * certificates back with ReadCertificate into a list. The list starts with one null entry and must
 * end holding only the written certificate, so ReadCertificate does not keep what the list held
 * before. The label is the name passed in followed by "'s SmartSign ID", and the id is the bytes
 * passed in.
 */
using System.Collections.Generic;
using Net.Pkcs11Admin;
using Xunit;

namespace ElviZa.Tests
{
    public class ReadTokentogetCertTests
    {
        public ReadTokentogetCertTests()
        {
            Support.StartCaApi();
            Support.NewToken();
        }

        [Fact]
        public void ReadCertificate_ListsTheCertificateThatImportCertificateWrote()
        {
            string p10 = new TokenHandle().CreateRequest("Garrotia-CA CSP v3.0");
            byte[] leaf = System.Convert.FromBase64String(new MainConnect(Support.Guide(), Config.tokenIDlogin).CreateCert(p10, "YC1002", "0C3B78A94F2E4FF5", "", "CERTIFICATE"));
            using (var token = new Token())
                Assert.True(new GenerateKeyandImportCert().ImportCertificate(token.Session, "NewCertificationV4.cer", leaf, new byte[] { 7, 7 }, "Song Hong"));

            var infos = new List<Pkcs11CertificateInfo> { null };
            new ReadTokentogetCert().ReadCertificate(Support.Module, infos);

            Pkcs11CertificateInfo info = Assert.Single(infos);
            Assert.Equal("Song Hong's SmartSign ID", info.CkaLabel);
            Assert.Equal(new byte[] { 7, 7 }, info.CkaId);
            Assert.Equal(leaf, info.CkaValue);
        }
    }
}
