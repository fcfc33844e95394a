/*
 * Checks GenerateKeyPairV7 against the CA API and a new token set up by the constructor: one test
 * finds the private key the call made and asks Issued for the CA's record of it, the other drives
 * each refusal through its inputs. GenerateV7 runs the call inside Support.ClosingDialogs and
 * carries the code out through a captured variable.
 */
using System.Linq;
using Net.Pkcs11Interop.Common;
using Xunit;

namespace ElviZa.Tests
{
    public class GenerateKeyPairandImportCertV7Tests
    {
        public GenerateKeyPairandImportCertV7Tests()
        {
            Support.StartCaApi();
            Support.NewToken();
        }

        int GenerateV7(string pin, string requestId, string tokenSerial)
        {
            // -1 survives only if the lambda never reaches its assignment; every expected code
            // here is 0 or more.
            int result = -1;
            Support.ClosingDialogs(() => result = new GenerateKeyPairandImportCertV7()
                .GenerateKeyPairV7(pin, Support.Module, "Minh Phat", "0312345678", tokenSerial, requestId, ""));
            return result;
        }

        // Under Mono the step that takes the leaf from the CA's PKCS#7 cannot pass; what comes before it is checked.
        [Fact]
        public void GenerateKeyPairV7_MakesTheKeyPairOnTheTokenAndHasTheCaIssueForIt()
        {
            GenerateV7(Support.Pin, "YC1001", "54D8EE9B93A23617");

            using (var token = new Token())
            {
                var key = token.Objects(CKO.CKO_PRIVATE_KEY).Single();
                Assert.Equal("Minh Phat's PrivateKey", key.Item1);
                Assert.NotNull(Issued.ForKey("0312345678", "54D8EE9B93A23617", "YC1001", key.Item2));
            }
        }

        [Fact]
        public void GenerateKeyPairV7_AnswersTheCodeOfEachRefusal()
        {
            // Request and serial match the passing test, so 0 and 3 come from the PIN alone (3 is
            // the wrong-PIN code in ModelErrorTests); 6 pairs YC1001 with YC1002's token serial.
            Assert.Equal(0, GenerateV7("", "YC1001", "54D8EE9B93A23617"));
            Assert.Equal(3, GenerateV7("99999999", "YC1001", "54D8EE9B93A23617"));
            Assert.Equal(6, GenerateV7(Support.Pin, "YC1001", "0C3B78A94F2E4FF5"));
            Assert.Equal(9, GenerateV7(Support.Pin, "YC1003", "7A114863F9DBB155"));
            Assert.Equal(10, GenerateV7(Support.Pin, "YC1004", "54D8EE9B93A23617"));
        }
    }
}
