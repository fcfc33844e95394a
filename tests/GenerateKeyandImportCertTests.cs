/*
 * Checks GenerateKeyPairV4 and InsertCertforV4 with the CA API and a new token for each test. The
 * first test runs the whole V4 path and, through code 8, a dialog and an empty certificate list,
 * shows that it stops after the CA has issued for the key but before any certificate is written.
 * The second test feeds refusals: an empty or wrong PIN, then a request of "-1", an empty request,
 * and a real PKCS#10 under a token serial other than YC1002's.
 */
using System;
using System.Linq;
using Net.Pkcs11Interop.Common;
using Xunit;

namespace ElviZa.Tests
{
    public class GenerateKeyandImportCertTests
    {
        public GenerateKeyandImportCertTests()
        {
            Support.StartCaApi();
            Support.NewToken();
        }

        // Under Mono the leaf cannot be taken from the CA's PKCS#7, so the poll fails, says so in a dialog, and no certificate is written.
        [Fact]
        public void GenerateKeyPairV4_MakesTheKeyPairSendsItsRequestAndPollsTheCa()
        {
            int result = -1;
            string[] dialogs = Support.ClosingDialogs(() => result = new GenerateKeyandImportCert()
                .GenerateKeyPairV4(Support.Pin, Support.Module, "Song Hong", "0100112233", "0C3B78A94F2E4FF5", "YC1002", ""));

            // Only the dialog's prefix is checked, so the wording after it can change without
            // failing the test.
            Assert.Contains(dialogs, d => d.StartsWith("Thông báo"));
            Assert.Equal(8, result);
            using (var token = new Token())
            {
                var key = token.Objects(CKO.CKO_PRIVATE_KEY).Single();
                Assert.Equal("Song Hong's PrivateKey", key.Item1);
                Assert.NotNull(Issued.ForKey("0100112233", "0C3B78A94F2E4FF5", "YC1002", key.Item2));
                Assert.Empty(token.Objects(CKO.CKO_CERTIFICATE));
            }
        }

        [Fact]
        public void GenerateKeyPairV4_RefusesAWrongOrEmptyPin_AndInsertCertforV4AnEmptyRequest()
        {
            var v4 = new GenerateKeyandImportCert();
            Assert.Equal(0, v4.GenerateKeyPairV4("", Support.Module, "Song Hong", "0100112233", "0C3B78A94F2E4FF5", "YC1002", ""));
            Assert.Equal(3, v4.GenerateKeyPairV4("99999999", Support.Module, "Song Hong", "0100112233", "0C3B78A94F2E4FF5", "YC1002", ""));
            Assert.Equal(6, v4.InsertCertforV4("-1", "0100112233", "0C3B78A94F2E4FF5", "YC1002"));
            Assert.Equal(7, v4.InsertCertforV4("", "0100112233", "0C3B78A94F2E4FF5", "YC1002"));
            Assert.Equal(8, v4.InsertCertforV4(new TokenHandle().CreateRequest("Garrotia-CA CSP v3.0"), "0100112233", "TK-OTHER", "YC1002"));
        }
    }
}
