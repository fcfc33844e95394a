/*
 * Exercises MainConnect, logged in as Support.AgentLogin, against the CA API the constructor
 * starts. It covers listing requests and their status, refusal of bad logins, a different guide or
 * authorization key, immediate and message-based issuing from a PKCS#10 made by TokenHandle, the
 * lifecycle of an issued certificate and of error records, OTP links, and agent data. Calls change
 * server state, so the order inside each test matters: a value read twice can differ, as with
 * CheckFistTimeExport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Xunit;

namespace ElviZa.Tests
{
    public class MainConnectTests
    {
        readonly MainConnect main;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own MainConnect and a
        /// CA API start.
        /// </summary>
        public MainConnectTests()
        {
            Support.StartCaApi();
            main = new MainConnect(Support.Guide(), Support.AgentLogin);
        }

        [Fact]
        public void GetRequest_ListsTheAgentsRequests_AndGetRequestStatusTheirStatus()
        {
            List<Request> requests = main.GetRequest();
            // The five requests come back in this order, and entries 1 and 4 are read by position
            // below, so the order is part of what is tested.
            Assert.Equal(new[] { "YC1001", "YC1002", "YC1003", "YC1004", "YC1005" }, requests.Select(r => r.requestId));
            Assert.Equal("0C3B78A94F2E4FF5", requests[1].tokenSerial);
            Assert.Equal("Cong ty CP Song Hong", requests[1].company_name);
            Assert.Equal("54010203A1B2C3D4E5F60718", requests[4].certOld);
            // YC1003 has status 2 and YC1001 status 1; an unknown request id throws
            // KeyNotFoundException rather than answering a code.
            Assert.Equal(2, main.GetRequestStatus("YC1003"));
            Assert.Equal(1, main.GetRequestStatus("YC1001"));
            Assert.Throws<KeyNotFoundException>(() => main.GetRequestStatus("YC9999"));
        }

        [Fact]
        public void Calls_RefuseAnUnknownLoginOrCaller_AndAnExpiredSession()
        {
            // Each bad input has its own exception type: an expired login gives TimeoutException,
            // a token or user id the API does not know gives SecurityException, and a different
            // guide gives ArgumentNullException.
            Assert.Throws<TimeoutException>(() => new MainConnect(Support.Guide(), Support.ExpiredLogin).GetRequest());
            Assert.Throws<SecurityException>(() => new MainConnect(Support.Guide(), "{\"token\":\"agent-unknown\"}").GetRequestStatus("YC1001"));
            Assert.Throws<SecurityException>(() => new MainConnect(Support.Guide(), "{\"user_id\":\"999\"}").AddLogGenCertError("x", "0312345678", "YC1001", "6", "app", "9"));
            Assert.Throws<ArgumentNullException>(() => new MainConnect(Support.Guide("another-guide"), Support.AgentLogin).GetRequest());
            // Config.keyAuthorization is static, so it is set back to the value the other tests
            // use.
            Config.keyAuthorization = "another-key";
            Assert.Throws<SecurityException>(() => main.DeleteErrorv2("YC1001"));
            Config.keyAuthorization = "YOUR_AUTHORIZATION_KEY";
        }

        [Fact]
        public void CreateCert_IssuesForThePkcs10sKey_AndTheCertificateCanBeLookedUpAndRevoked()
        {
            string p10 = new TokenHandle().CreateRequest("Garrotia-CA CSP v3.0");
            // The modulus is taken unsigned, so a leading sign byte from BigInteger cannot make
            // the request's key and the leaf's key compare unequal.
            byte[] requested = ((RsaKeyParameters)new Pkcs10CertificationRequest(Convert.FromBase64String(p10)).GetPublicKey()).Modulus.ToByteArrayUnsigned();
            // With "CERTIFICATE" the answer is the leaf alone; without it, below, the answer is a
            // chain of three certificates, one of them for the requested key.
            var leaf = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(main.CreateCert(p10, "YC1002", "0C3B78A94F2E4FF5", "", "CERTIFICATE")));
            Assert.Equal(requested, ((RsaKeyParameters)leaf.GetPublicKey()).Modulus.ToByteArrayUnsigned());
            var chain = new X509CertificateParser().ReadCertificates(Convert.FromBase64String(main.CreateCert(p10, "YC1002", "0C3B78A94F2E4FF5", ""))).Cast<X509Certificate>().ToList();
            Assert.Equal(3, chain.Count);
            Assert.Contains(chain, c => ((RsaKeyParameters)c.GetPublicKey()).Modulus.ToByteArrayUnsigned().SequenceEqual(requested));
            Assert.Equal(3, new X509CertificateParser().ReadCertificates(Convert.FromBase64String(main.CreateCertClient(p10, "YC1002", "0C3B78A94F2E4FF5", ""))).Count);
            // An unknown request id throws a plain Exception; Assert.Throws demands the exact
            // type, so a subclass would fail here.
            Assert.Throws<Exception>(() => main.CreateCert(p10, "YC9999", "0C3B78A94F2E4FF5", ""));

            // The serial as upper-case hex without leading zeros, the form the lookups below take;
            // serial 0x0A1B, for example, becomes "A1B".
            string serial = leaf.SerialNumber.ToString(16).ToUpperInvariant();
            Class.CertInfomation info = main.GetCertificationInfomationv2("0100112233", serial).Single();
            Assert.Equal("Cong ty CP Song Hong", info.company_name);
            Assert.Contains(serial, main.GetCertificationInfomation("0100112233", serial));
            Assert.Equal("0100112233", main.GetTaxCodeBySerialNumber(serial));
            Assert.True(main.isExistTokenForExtend("0C3B78A94F2E4FF5", serial, "0100112233"));
            // CheckFistTimeExport answers "1" on the first call and "0" after it, so this check
            // uses up the first export.
            Assert.Equal("1", main.CheckFistTimeExport(serial));
            Assert.Equal("0", main.CheckFistTimeExport(serial));
            main.UpdateCertImported(serial);
            // CheckCertRevoker answers "-1" before UpdateCertStatus and "1" after it; once the
            // certificate is revoked, isExistTokenForExtend no longer finds the token for this
            // serial.
            Assert.Equal("-1", main.CheckCertRevoker(serial));
            main.UpdateCertStatus(serial);
            Assert.Equal("1", main.CheckCertRevoker(serial));
            Assert.False(main.isExistTokenForExtend("0C3B78A94F2E4FF5", serial, "0100112233"));
        }

        [Fact]
        public void RequestCert_GivesTheMessageUnderWhichGetCertEnrollmentAnswersTheChain()
        {
            string p10 = new TokenHandle().CreateRequest("Garrotia-CA CSP v3.0");
            // RequestCert answers a message id for the request's own token serial and "0" for
            // another token's serial; GetCertEnrollment answers "3" for an unknown message id.
            string messageId = main.RequestCert(p10, "YC1001", "54D8EE9B93A23617");
            Assert.Equal(3, new X509CertificateParser().ReadCertificates(Convert.FromBase64String(main.GetCertEnrollment(messageId, "YC1001", "54D8EE9B93A23617", ""))).Count);
            Assert.Equal("3", main.GetCertEnrollment("MS99999", "YC1001", "54D8EE9B93A23617", ""));
            Assert.Equal("0", main.RequestCert(p10, "YC1001", "0C3B78A94F2E4FF5"));
        }

        [Fact]
        public void ErrorsOfIssuedCertificates_AreListedFetchedApprovedAndDeleted()
        {
            string p10 = new TokenHandle().CreateRequest("Garrotia-CA CSP v3.0");
            // Two calls with the same arguments make two error records for YC1005, which the count
            // of 2 checks.
            main.CreateCertforException(p10, "YC1005", "0C3B78A94F2E4FF5", "54010203A1B2C3D4E5F60718");
            main.CreateCertforException(p10, "YC1005", "0C3B78A94F2E4FF5", "54010203A1B2C3D4E5F60718");
            List<Cert> errors = main.GetRequestError("0100112233", "0C3B78A94F2E4FF5").Where(e => e.requestId == "YC1005").ToList();
            Assert.Equal(2, errors.Count);
            Assert.Contains(main.GetRequestErrorRegisted(), r => r.requestId == "YC1005");
            Assert.Equal(3, new X509CertificateParser().ReadCertificates(Convert.FromBase64String(main.GetErrorCertEnrollment(errors[0].uniqueid, "YC1005"))).Count);
            var certInfo = new JavaScriptSerializer().Deserialize<CertInfo>(main.GetErrorCertEnrollmentwithnewAPI(errors[0].uniqueid, "YC1005", "0C3B78A94F2E4FF5"));
            Assert.NotNull(new X509CertificateParser().ReadCertificate(Convert.FromBase64String(certInfo.CERTIFICATE)));
            // The newer API checks the token serial: the serial of YC1005's records gives the
            // certificate, while another serial throws KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => main.GetErrorCertEnrollmentwithnewAPI(errors[0].uniqueid, "YC1005", "54D8EE9B93A23617"));

            // After UpdateError and UpdateErrorApprove on the first record only the second is
            // listed; DeleteError then removes it, and DeleteErrorv2 takes YC1005 out of
            // GetRequestErrorRegisted.
            main.UpdateError("YC1005", errors[0].uniqueid);
            main.UpdateErrorApprove("YC1005", errors[0].uniqueid);
            Assert.Equal(new[] { errors[1].uniqueid }, main.GetRequestError("0100112233", "0C3B78A94F2E4FF5").Where(e => e.requestId == "YC1005").Select(e => e.uniqueid));
            main.DeleteError("YC1005", errors[1].uniqueid);
            main.DeleteErrorv2("YC1005");
            Assert.DoesNotContain(main.GetRequestErrorRegisted(), r => r.requestId == "YC1005");
        }

        [Fact]
        public void OtpsAndClientLinks_AreCheckedMadeFoundAndDeleted()
        {
            Assert.True(main.CheckExistOTP("482913"));
            Assert.False(main.CheckExistOTP("000000"));
            // For OTP 482913 GetlinkAppClient gives an empty string with tax code 0100112233 and a
            // link naming YC1001 with 0312345678; once DeleteURLPath answers "1", GetexistURL
            // gives an empty string.
            Assert.Equal("", main.GetlinkAppClient("482913", "0100112233"));
            string link = main.GetlinkAppClient("482913", "0312345678");
            Assert.Contains("YC1001", link);
            Assert.Equal(link, main.GetexistURL("482913"));
            Assert.Equal("1", main.DeleteURLPath("482913", "0312345678"));
            Assert.Equal("", main.GetexistURL("482913"));
        }

        [Fact]
        public void AgentData_TokenVersionsMacsClientGenLogsTmsAndTime()
        {
            Assert.Equal("GARROTIA-CA CSP V5.0", main.GetTokenVersion("0C3B78A94F2E4FF5"));
            // An unknown token serial throws TimeoutException rather than answering an empty
            // version.
            Assert.Throws<TimeoutException>(() => main.GetTokenVersion("FFFF"));
            Assert.Equal("1", main.UpdateCertType("dai-ly-7", 2));
            Assert.StartsWith("CG", main.CreateClientGenData(new ClientGen()));
            // AddMAC answers per user: "1" adds a MAC, "2" means the MAC is already listed, and
            // "3" refuses a third one once the user has two, so the list ends with exactly two.
            Assert.Equal("1", main.AddMAC("7", "00-1A-2B-3C-4D-5E"));
            Assert.Equal("2", main.AddMAC("7", "00-1A-2B-3C-4D-5E"));
            Assert.Equal("1", main.AddMAC("7", "00-1A-2B-3C-4D-5F"));
            Assert.Equal("3", main.AddMAC("7", "00-1A-2B-3C-4D-60"));
            var macs = new JavaScriptSerializer().Deserialize<List<MACAddress>>(main.GetMacListbyuserid("7"));
            Assert.Equal(new[] { "00-1A-2B-3C-4D-5E", "00-1A-2B-3C-4D-5F" }, macs.Select(m => m.USR_MAC));
            main.AddLogGenCertError("Lỗi ghi CTS vào Token bằng App", "0312345678", "YC1001", "6", "APP Đại lý", "9");
            Assert.Equal("1", main.CheckSerialNumberTMS("54D8EE9B93A23617"));
            Assert.Equal("0", main.CheckSerialNumberTMS("7A20B3C4D5E6F708"));
            // The server clock must fall within one minute either way of UTC plus 7 hours;
            // DateTime.Parse reads it in the PC's culture.
            Assert.InRange(DateTime.Parse(main.GetTimeNow()), DateTime.UtcNow.AddHours(7).AddMinutes(-1), DateTime.UtcNow.AddHours(7).AddMinutes(1));
        }
    }
}
