/*
 * Exercises SubConnect against the CA API started in the constructor, mostly for request YC1002
 * with token 0C1D2E3F40516273 and OTP 705164. It covers issuing by message and at once, lookups,
 * rendering and revocation of the certificate, client error records, and customer data. A wrong
 * OTP "000000" mostly throws TimeoutException, but GetInfomationCertByOTP answers "0" for it.
 * Calls change server state, so the order within each test matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Web.Script.Serialization;
using Org.BouncyCastle.X509;
using Xunit;

namespace ElviZa.Tests
{
    public class SubConnectTests
    {
        /// <summary>
        /// Inside this class Token names this serial, not the Token type that the other test
        /// classes open.
        /// </summary>
        const string Token = "0C1D2E3F40516273";
        const string Otp = "705164";
        readonly SubConnect sub;

        public SubConnectTests()
        {
            Support.StartCaApi();
            sub = new SubConnect(Support.Guide());
        }

        [Fact]
        public void ClientIssue_ByMessageAndAtOnce_ThenLookedUpRenderedAndRevokedWithTheOtp()
        {
            string p10 = new TokenHandle().CreateRequest("Garrotia-CA CSP v3.0");
            string messageId = sub.RequestCertClient(p10, "YC1002", Token);
            // The message id gives a chain of three certificates with the right OTP; an unknown
            // request id already throws at RequestCertClient.
            Assert.Equal(3, new X509CertificateParser().ReadCertificates(Convert.FromBase64String(sub.GetCertEnrollmentClient(messageId, "YC1002", Token, "", Otp))).Count);
            Assert.Throws<TimeoutException>(() => sub.GetCertEnrollmentClient(messageId, "YC1002", Token, "", "000000"));
            Assert.Throws<TimeoutException>(() => sub.RequestCertClient(p10, "YC9999", Token));

            // CreateCertforExceptionClient answers the leaf alone, and its serial in upper-case
            // hex drives the lookups below.
            var leaf = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(sub.CreateCertforExceptionClient(p10, "YC1002", Token, "")));
            string serial = leaf.SerialNumber.ToString(16).ToUpperInvariant();
            Assert.True(sub.isExistTokenForExtendClient(Token, serial, "YC1002", "0100112233", Otp));
            // CheckCertCompensation answers "1" while the certificate stands and "0" once
            // UpdateCertStatusClient has revoked it at the end.
            Assert.Equal("1", sub.CheckCertCompensation(Token, serial));
            Assert.Contains("YC1002", sub.GetInfomationRequestBySerialNumberSHA256(Token, serial));
            Assert.Contains(serial, sub.GetCertificationInfomation("0100112233", serial));
            Assert.Contains(serial, sub.GetInfomationCertByOTP("0100112233", Otp));
            Assert.Equal("0", sub.GetInfomationCertByOTP("0100112233", "000000"));
            Assert.Contains("Cong ty CP Song Hong", sub.RenderCertification(serial, "0100112233", "binh.tran@songhong.example"));
            // RenderCertificationHSM is given the serial in lower case and still finds it.
            Assert.Contains(serial, sub.RenderCertificationHSM(serial.ToLowerInvariant()));

            // The wrong OTP throws and leaves the certificate unrevoked, as the "-1" right after
            // shows.
            Assert.Throws<TimeoutException>(() => sub.UpdateCertStatusClient(serial, "YC1002", "000000"));
            Assert.Equal("-1", sub.CheckCertRevokerAppClient(serial));
            sub.UpdateCertStatusClient(serial, "YC1002", Otp);
            Assert.Equal("1", sub.CheckCertRevokerAppClient(serial));
            Assert.Equal("0", sub.CheckCertCompensation(Token, serial));
        }

        [Fact]
        public void ClientErrors_AreListedFetchedApprovedAndDeleted()
        {
            string p10 = new TokenHandle().CreateRequest("Garrotia-CA CSP v3.0");
            sub.CreateCertforExceptionClient(p10, "YC1002", Token, "");
            // The other issuing test also makes an error record for YC1002, so several can exist;
            // Last takes the final one listed.
            var error = new JavaScriptSerializer().Deserialize<List<Cert>>(sub.GetCertError(Token)).Last(e => e.requestId == "YC1002");
            // GetErrorCertEnrollment takes only the token serial, while the Client form also needs
            // the unique id, request id and OTP; both answer a three-certificate chain.
            Assert.Equal(3, new X509CertificateParser().ReadCertificates(Convert.FromBase64String(sub.GetErrorCertEnrollment(Token))).Count);
            Assert.Equal(3, new X509CertificateParser().ReadCertificates(Convert.FromBase64String(sub.GetErrorCertEnrollmentClient(error.uniqueid, "YC1002", Otp, Token))).Count);
            Assert.Throws<TimeoutException>(() => sub.GetErrorCertEnrollmentClientwithnewAPI(error.uniqueid, "YC1002", "000000", Token));
            var certInfo = new JavaScriptSerializer().Deserialize<CertInfo>(sub.GetErrorCertEnrollmentClientwithnewAPI(error.uniqueid, "YC1002", Otp, Token));
            Assert.NotNull(new X509CertificateParser().ReadCertificate(Convert.FromBase64String(certInfo.CERTIFICATE)));

            // After UpdateErrorApprove the unique id is gone from GetCertError; DeleteError and
            // then DeleteErrorV2 with an empty second argument remove every YC1002 record.
            sub.UpdateErrorApprove("YC1002", error.uniqueid);
            Assert.DoesNotContain(error.uniqueid, sub.GetCertError(Token));
            sub.DeleteError("YC1002", error.uniqueid);
            sub.DeleteErrorV2("YC1002", "");
            Assert.DoesNotContain("YC1002", sub.GetCertError(Token));
        }

        [Fact]
        public void CustomerData_RequestsOtpsDocumentsLogsTmsAndTime()
        {
            Assert.Contains("Cong ty TNHH Minh Phat", sub.GetCustomerInfo("KH001"));
            Assert.Contains("an.nguyen@minhphat.example", sub.GetContactInfo("KH001"));
            Assert.Contains("YC1002", sub.GetInfomationRequestBySerialNumberSHA1("KH002"));
            Assert.Contains("KH002", sub.GetRequestInfoBySerialOld("54010203A1B2C3D4E5F60718"));
            Assert.Contains("YC1005", sub.GetRequestByOldSerialNumber("54010203A1B2C3D4E5F60718"));
            // GetOTPByRequestID gives the request's OTP and throws TimeoutException for an unknown
            // request.
            Assert.Equal(Otp, sub.GetOTPByRequestID("YC1002"));
            Assert.Throws<TimeoutException>(() => sub.GetOTPByRequestID("YC9999"));
            Assert.True(sub.CheckExistOTP(Otp));
            // CheckTokenInputByRequestID answers "1" for the request's own token and "2" for
            // another token's serial.
            Assert.Equal("1", sub.CheckTokenInputByRequestID(Token, "YC1002", Otp));
            Assert.Equal("2", sub.CheckTokenInputByRequestID("5439A1F2C0D18E77", "YC1002", Otp));
            Assert.Throws<TimeoutException>(() => sub.CheckTokenInputByRequestID(Token, "YC1002", "000000"));
            // Compared exactly, case included: mixed-case "v2.0" here, while MainConnectTests
            // expects an upper-case version for another serial.
            Assert.Equal("Garrotia-CA CSP v2.0", sub.GetTokenVersion("7A20B3C4D5E6F708"));
            Assert.Equal("1", sub.InsertAttachDocument(new List<Class.AttachDocument> { new Class.AttachDocument { ATTACH_ID = "1", PARENT_ID = "YC1005", DOCUMENT_NAME = "dang-ky.pdf" } }));
            Assert.Equal("1", sub.CheckAttachDocument("YC1005"));
            sub.AddLogGenCertError("Lỗi ghi CTS vào Token", "0100112233", Token, "6", "APP Khách hàng", "YC1002", Otp, "9");
            Assert.Throws<TimeoutException>(() => sub.AddLogGenCertError("x", "0100112233", Token, "6", "APP", "YC1002", "000000", "9"));
            // "0" here, where MainConnectTests gets "1" for OTP 482913 and a tax code that has a
            // link.
            Assert.Equal("0", sub.DeleteURLPath(Otp, "0100112233"));
            Assert.Equal("1", sub.CheckSerialNumberTMS(Token));
            Assert.InRange(DateTime.Parse(sub.GetTimeNow()), DateTime.UtcNow.AddHours(7).AddMinutes(-1), DateTime.UtcNow.AddHours(7).AddMinutes(1));
            // With a different guide GetTimeNow answers an empty string, where MainConnect throws
            // ArgumentNullException instead.
            Assert.Equal("", new SubConnect(Support.Guide("another-guide")).GetTimeNow());
            // Config.keyAuthorization is static, so it is set back afterwards for the other tests.
            Config.keyAuthorization = "another-key";
            Assert.Throws<SecurityException>(() => sub.GetTimeNow());
            Config.keyAuthorization = "YOUR_AUTHORIZATION_KEY";
        }

        [Fact]
        public void CreateClientGenData_SendsTheClientGenOfTheLogin()
        {
            Assert.StartsWith("CG", sub.CreateClientGenData(new ClientGen()));
        }
    }
}
