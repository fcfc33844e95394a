/*
 * Wraps a set of named remote API calls used to request, renew, revoke and look up client
 * certificates, OTPs, customers and error records. Each call serializes its arguments to JSON,
 * passes the API name and payload to GetFromAPI, and maps sentinel replies to exceptions: "-2"
 * becomes a SecurityException, and "0" or "" becomes a TimeoutException or KeyNotFoundException,
 * depending on the method. Most methods first re-run the same SecureString comparison the
 * constructor made, and return a neutral value ("", "-1" or false) without contacting the API when
 * it fails. A few methods deserialize the reply into UserInfo or CertInfo and return a single
 * field, while the rest return the raw reply string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using ElviZa.Class;
using System.Security;

namespace ElviZa
{
    public class SubConnect
    {
        /// <summary>
        /// Raw JSON for the logged-in user, copied from Config.tokenIDlogin only when the
        /// constructor's comparison passes; CreateClientGenData deserializes it into UserInfo to
        /// obtain the token.
        /// </summary>
        private string tokenLogin { get; set; }

        /// <summary>
        /// Reference value that makeSecureString turns into sec_pass; callers must pass an equal
        /// SecureString to the constructor for the guarded methods to do any work.
        /// </summary>
        string guideId = "00000000-0000-0000-0000-000000000000";

        /// <summary>
        /// Holds the constructor argument as object, and every guarded method casts it back to
        /// SecureString, so anything else passed in makes those casts throw InvalidCastException.
        /// </summary>
        Object compareGuideID = "";
        SecureString sec_pass = new SecureString();
        /// <summary>
        /// Copies guideId character by character into a new SecureString and makes it read-only, so
        /// the comparison value cannot be appended to later.
        /// </summary>
        SecureString makeSecureString()
        {
            var outputSecureString = new SecureString();
            Array.ForEach(guideId.ToArray(), outputSecureString.AppendChar);
            outputSecureString.MakeReadOnly();
            return outputSecureString;
        }

        /// <summary>
        /// Stores the caller's key and checks it against sec_pass; on a mismatch it returns early,
        /// so the object is still created but tokenLogin is left unset.
        /// </summary>
        public SubConnect(Object pGuideID)
        {
            sec_pass = makeSecureString();
            compareGuideID = pGuideID;
            // The same IsEqualTo check is repeated at the top of each guarded method rather than
            // cached, so the result always reflects the stored sec_pass and compareGuideID.
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return;

            tokenLogin = Config.tokenIDlogin;
        }
        /// <summary>
        /// Sends a revoke request for a certificate serial with its request id and OTP, and returns
        /// nothing on success; a "0" reply is raised as a TimeoutException carrying the OTP-changed
        /// message instead of the session-expired one.
        /// </summary>
        public void UpdateCertStatusClient(string serialNumber,string pRequestId,string pOTP)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return;

            string apiName = "revokecertclient";

            JavaScriptSerializer js = new JavaScriptSerializer();

            var data = js.Serialize(new
            {
                serial = serialNumber,
                requestid = pRequestId,
                otp = pOTP

            });

            // Only "-2" and "0" are treated as failures here; any other reply is ignored and the
            // method completes normally.
            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);
            if (response == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (response == "0")
                    throw new System.TimeoutException("OTP đã bị thay đổi!");
        }
        /// <summary>
        /// Submits a PKCS#10 request for a request id and token, then parses the reply as UserInfo
        /// and returns its token field; a guard failure returns "" without calling the API.
        /// </summary>
        public string RequestCertClient(string pPkcs10,string pRequestId,string pTokenId)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string apiName = "CreateCertOnAppClient";
            
            JavaScriptSerializer js = new JavaScriptSerializer();

            var data = js.Serialize(new
            {
                pkcs10 = pPkcs10,
                requestid = pRequestId,
                tokenid=pTokenId

            });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);
            if (response == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (response == "0")
                    throw new System.TimeoutException("Phiên làm việc đã hết hạn");

            JavaScriptSerializer jss = new JavaScriptSerializer();

            // Reached only when the reply is neither "-2" nor "0", so the reply is expected to be
            // UserInfo JSON at this point.
            UserInfo user = jss.Deserialize<UserInfo>(response);
            return user.token;
        }
        /// <summary>
        /// Looks up the version for a token serial and returns the reply string unchanged when it
        /// is not one of the two error sentinels.
        /// </summary>
        public string GetTokenVersion(string tokenSerrial)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string apiName = "gettokenversion";

            JavaScriptSerializer js = new JavaScriptSerializer();

            var data = js.Serialize(new { tokenserial = tokenSerrial });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);
            if (response == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (response == "0")
                    throw new System.TimeoutException("Phiên làm việc đã hết hạn");
            return response;
        }
        /// <summary>
        /// Asks the API whether a token can be extended for the given serial, tax code, request id
        /// and OTP.
        /// </summary>
        public bool isExistTokenForExtendClient(string pTokenSerial, string pSerialNumber, string pRequestId,string pTaxCode,string pOTP)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return false;
            bool result = false;
            string apiName = "chechexiststokenclient";

            JavaScriptSerializer js = new JavaScriptSerializer();

            var data = js.Serialize(new
            {
                tokenserial = pTokenSerial,
                requestid = pRequestId,
                otp = pOTP,
                taxcode = pTaxCode,
                serial=pSerialNumber
            });

            // The result is true only for the exact reply "1"; for example "1 " or "true" both
            // give false, while "-2" and "0" throw before the comparison is made.
            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);
            if (response == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (response == "0")
                    throw new System.TimeoutException("Phiên làm việc đã hết hạn");
                else
                    if (response == "1")
                        result = true;
                    else result = false;
            return result;
        }
        /// <summary>
        /// Fetches enrollment data for a renewal from the old certificate and OTP, and returns the
        /// token field of the UserInfo it parses from the reply.
        /// </summary>
        public string GetCertEnrollmentClient(string pMessageId, string pRequetId, string pTokenId, string pCertOld, string pOTP)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string apiName = "getcertenrollmentclient";

            JavaScriptSerializer js = new JavaScriptSerializer();
            // certData and typeApp are fixed values sent with every call; only the other fields
            // come from the arguments.
            var data = js.Serialize(new
            {
                messageId = pMessageId,
                requestId = pRequetId,
                tokenId=pTokenId,
                certData =0,
                otp = pOTP,
                certOld = pCertOld,
                typeApp="4"
            });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            if (response == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (response == "0")
                throw new System.TimeoutException("Phiên làm việc đã hết hạn");

            JavaScriptSerializer jss = new JavaScriptSerializer();
            UserInfo user = jss.Deserialize<UserInfo>(response);

            return user.token;

        }

        /// <summary>
        /// Checks an OTP with the API and, unlike most methods, maps "0" to false instead of
        /// throwing.
        /// </summary>
        public bool CheckExistOTP(string pStrOTP)
        {
            bool result = false;
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);

            if (isEqual == false)
                return false;
            string apiName = "CheckOTP";

            JavaScriptSerializer js = new JavaScriptSerializer();

            var data = js.Serialize(new { otp = pStrOTP });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            // Any reply other than "-2" and "0" counts as valid, so an empty reply or an error
            // text also yields true.
            if (response == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (response == "0")
                result = false;
                else
                result = true;
            
            return result;

        }
        /// <summary>
        /// Sends a ClientGen record after filling in its token from the logged-in user, and returns
        /// the raw reply; the argument object is changed in place.
        /// </summary>
        public string CreateClientGenData(ElviZa.ClientGen cg)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);

            if (isEqual == false)
                return "";
            JavaScriptSerializer jss = new JavaScriptSerializer();
            // Needs tokenLogin to hold UserInfo JSON, which the constructor provides only when its
            // key check passed.
            UserInfo user = jss.Deserialize<UserInfo>(tokenLogin);

            cg.token = user.token;

            string apiName = "CreateClientGenData";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(cg);

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            
            if (response == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (response == "0")
                throw new System.TimeoutException("Phiên làm việc đã hết hạn");

            return response;

        }

        /// <summary>
        /// Requests the error-enrollment data for a token and certificate unique id under the given
        /// request and OTP, tagged with the same fixed typeApp as GetCertEnrollmentClient.
        /// </summary>
        public string GetErrorCertEnrollmentClient(string pUniqueid, string pRequetId, string pOTP, string pTokenid)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string apiName = "enrollerrorcertclient";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                tokenID = pTokenid,
                uniqueId = pUniqueid,
                requestId = pRequetId,
                otp = pOTP,
                typeApp= "4"
            });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            if (response == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (response == "0")
                throw new System.TimeoutException("Phiên làm việc đã hết hạn");

            return response;

        }

        /// <summary>
        /// Returns the raw reply for an old serial number, with no sentinel checks, so "-2" or "0"
        /// reach the caller as ordinary strings; a guard failure gives "-1" rather than "".
        /// </summary>
        public string GetRequestInfoBySerialOld(string serialNumber)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "-1";

            string apiName = "GetRequestInfoBySerialOld";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                serial = serialNumber
            });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            return response;

        }

        /// <summary>
        /// Same pattern as GetRequestInfoBySerialOld, keyed by serial and token id; "-1" is the
        /// guard-failure result, so callers cannot tell it from a "-1" sent by the API.
        /// </summary>
        public string GetInfomationRequestBySerialNumberSHA256(string tokenId, string serialNumber)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "-1";

            string apiName = "GetInfomationRequestBySerialNumberSHA256";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                serial = serialNumber,
                tokenid = tokenId
            });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            return response;
        }

        /// <summary>
        /// Despite its name, only the customer id is sent; the reply is returned unchecked.
        /// </summary>
        public string GetInfomationRequestBySerialNumberSHA1(string customerId)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "-1";

            string apiName = "GetInfomationRequestBySerialNumberSHA1";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                customerId = customerId,
                
            });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            return response;
        }

        /// <summary>
        /// Fetches customer details by id and returns the reply unchecked, with "-1" on guard
        /// failure.
        /// </summary>
        public string GetCustomerInfo(string customerId)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "-1";

            string apiName = "GetCustomerInfo";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                customerId = customerId,

            });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            return response;
        }

        /// <summary>
        /// Calls the GetContactByIdNewData API with the customer id; the method name and the API
        /// name differ, so search by apiName when tracing server calls.
        /// </summary>
        public string GetContactInfo(string customerId)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "-1";

            string apiName = "GetContactByIdNewData";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                customerId = customerId,
            });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            return response;
        }



        /// <summary>
        /// Returns the unchecked reply for an old serial, but uses "" rather than "-1" as the
        /// guard-failure value, unlike GetRequestInfoBySerialOld.
        /// </summary>
        public string GetRequestByOldSerialNumber(string serialNumber)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string apiName = "GetRequestByOldSerialNumber";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                serial = serialNumber
            });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            return response;

        }


        /// <summary>
        /// Sends serial and token id and returns the reply as is, with no sentinel handling.
        /// </summary>
        public string CheckCertCompensation(string tokenId, string serialNumber)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string apiName = "CheckCertCompensation";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                serial = serialNumber,
                tokenid=tokenId
            });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            return response;

        }


        /// <summary>
        /// Always sends status "1" with the request id; here an empty reply, not "0", is the case
        /// raised as a TimeoutException.
        /// </summary>
        public string GetOTPByRequestID(string requestId)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string apiName = "GetOTPByRequestID";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                requestid = requestId,
                status = "1"
            });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            if (response == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (response == "")
                throw new System.TimeoutException("Phiên làm việc đã hết hạn");

            return response;

        }

        /// <summary>
        /// Sends an empty JSON object, so the payload is "{}"; the reply is returned as text, and
        /// an empty reply raises TimeoutException.
        /// </summary>
        public string GetTimeNow()
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string apiName = "GetTimeNow";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {

            });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            if (response == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (response == "")
                throw new System.TimeoutException("Phiên làm việc đã hết hạn");

            return response;

        }


        /// <summary>
        /// Validates a token against a request id and OTP; as in UpdateCertStatusClient, "0" raises
        /// a TimeoutException with the OTP-changed message, and any other reply is returned.
        /// </summary>
        public string CheckTokenInputByRequestID(string tokenId, string requestId,string OTP)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string apiName = "CheckTokenInputByRequestID";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                tokenid = tokenId,
                requestid = requestId,
                otp=OTP
            });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            if (response == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (response == "0")
                throw new System.TimeoutException("OTP đã bị thay đổi!");

            
            return response;

        }


        /// <summary>
        /// Serializes the whole list as a JSON array in one call; an empty list is sent as "[]",
        /// and the reply is returned unchecked.
        /// </summary>
        public string InsertAttachDocument(List<Class.AttachDocument> attDocs)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string apiName = "InsertAttachDocument";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(attDocs);

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            return response;

        }

        /// <summary>
        /// Looks up attachments for a request id and returns the reply without sentinel checks.
        /// </summary>
        public string CheckAttachDocument(string requestId)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string apiName = "CheckAttachDocument";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                requestid = requestId
            });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            return response;

        }


        /// <summary>
        /// Returns the unchecked reply listing certificate errors for a token id.
        /// </summary>
        public string GetCertError(string tokenId)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string apiName = "GetCertError";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                tokenId = tokenId
            });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            return response;

        }
        /// <summary>
        /// Same payload as GetCertError but sent to the GetErrorCertEnrollmentByAppExtend API.
        /// </summary>
        public string GetErrorCertEnrollment(string tokenId)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string apiName = "GetErrorCertEnrollmentByAppExtend";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                tokenId = tokenId
            });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            return response;

        }

        /// <summary>
        /// Fire-and-forget delete: there is no key check, and the reply is discarded, so a failure
        /// reported by the API is never seen by the caller.
        /// </summary>
        public void DeleteError(string pRequetId, string pUniqueid)
        {
            string apiName = "deleteerror";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                pRequetId = pRequetId,
                pUniqueid = pUniqueid
            });

            GetFromAPI.GetDataFromApiWeb(apiName, data);

            
        }


        /// <summary>
        /// Goes through GetDataFromApiSign instead of GetDataFromApiWeb and has no key check; an
        /// empty reply is raised as KeyNotFoundException.
        /// </summary>
        public string RenderCertification(string serialNumber,string taxCode_IdNum,string eMail)
        {
            string apiName = "RenderCertification";

            JavaScriptSerializer js = new JavaScriptSerializer();
            // ToUpper means serials that differ only in letter case, such as "ab12" and "AB12",
            // produce the same request; a null serial throws NullReferenceException here.
            var data = js.Serialize(new
            {
                serial = serialNumber.ToUpper(),
                taxCode = taxCode_IdNum,
                Email = eMail

            });

            string response = GetFromAPI.GetDataFromApiSign(apiName, data);

            if (response == "-2")
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                        if (response == "")
                {
                    throw new System.Collections.Generic.KeyNotFoundException("Không tìm thấy yêu cầu!");
                }
                        
                
            return response;

        }

        /// <summary>
        /// HSM variant of RenderCertification that sends only the upper-cased serial, with the same
        /// sign-API path and the same error mapping.
        /// </summary>
        public string RenderCertificationHSM(string serialNumber)
        {
            string apiName = "RenderCertificationHSM";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                serial = serialNumber.ToUpper()

            });

            string response = GetFromAPI.GetDataFromApiSign(apiName, data);

            if (response == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                        if (response == "")
            {
                throw new System.Collections.Generic.KeyNotFoundException("Không tìm thấy yêu cầu!");
            }


            return response;

        }

        /// <summary>
        /// Has no key check, and raises on three sentinels: "-2" gives SecurityException, "0" gives
        /// TimeoutException and "" gives KeyNotFoundException; any other reply is returned.
        /// </summary>
        public string CheckCertRevokerAppClient(string serialNumber)
        {
            string apiName = "CheckCertRevokerAppClient";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                serial = serialNumber
            });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            if (response == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (response == "0")
            {
                throw new System.TimeoutException("Phiên làm việc đã hết hạn");
            }

            if (response == "")
            {
                throw new System.Collections.Generic.KeyNotFoundException("Không tìm thấy yêu cầu!");
            }

            return response;

        }

        /// <summary>
        /// Records a certificate-generation error on the server, with the type field fixed to '0';
        /// nothing is returned, and only the "-2" and "0" replies surface as exceptions.
        /// </summary>
        public void AddLogGenCertError(string content, string taxCode, string tokenID, string typeError,string onApp, string requestid, string otp, string action)
        {

            string apiName = "AddLogGenCertError";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                type = '0',
                tokenID = tokenID,
                taxCode = taxCode,
                typeError = typeError,
                onApp= onApp,
                content = content,
                requestid= requestid,
                otp= otp,
                action= action
            });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            if (response == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (response == "0")
                throw new System.TimeoutException("Phiên làm việc đã hết hạn");         

        }

        /// <summary>
        /// Looks up certificate information by id number and OTP, with no key check.
        /// </summary>
        public string GetInfomationCertByOTP(string idNumber, string otp)
        {
            string apiName = "GetInfomationCertByOTP";

            // The JSON is built by string concatenation instead of the serializer, so both values
            // are inserted verbatim between the quotes with no escaping.
            var data = "{\"idNumber\":\"" + idNumber + "\",\"otp\":\"" + otp + "\"}";
            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            // "0" is handed back to the caller as a result rather than raised, while an empty
            // reply raises KeyNotFoundException; every other reply is returned as is.
            if (response == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
            if (response == "0")
            {
                return response;                
            }                 
            else
                if (response == "")
            {
                throw new System.Collections.Generic.KeyNotFoundException("Không tìm thấy yêu cầu!");
            }

            return response;
        }


        /// <summary>
        /// Sends status 0 with tax code or id number and serial to the
        /// GetCertificationInfomationnoAuthentication API, and returns the reply when it is not
        /// "-2" or "0".
        /// </summary>
        public string GetCertificationInfomation(string taxCode_IdNum, string serialNumber)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string apiName = "GetCertificationInfomationnoAuthentication";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                status = 0,
                taxCode = taxCode_IdNum,
                serial = serialNumber
            });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            if (response == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (response == "0")
                throw new System.TimeoutException("Phiên làm việc đã hết hạn");

            return response;

        }

        /// <summary>
        /// Sends OTP and tax code with no key check; only "-2" raises, and the reply, including "0"
        /// or "", is returned.
        /// </summary>
        public string DeleteURLPath(string _otp, string _mst)
        {
            string apiName = "DeleteURLPath";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                otp = _otp,
                taxcode = _mst
            });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            if (response == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");

            return response;

        }

        /// <summary>
        /// Checks a serial through the GetFromAPI path rather than calling the TMS URL directly as
        /// TokenHandle.CheckSerialNumberOnTMS does; only "-2" raises.
        /// </summary>
        public string CheckSerialNumberTMS(string serialnumber)
        {
            string apiName = "CheckSerialNumberOnTMS";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                serialnumber = serialnumber
            });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            if (response == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");

            return response;

        }
        /// <summary>
        /// Submits a PKCS#10 with the old certificate under a fixed action code, and returns the
        /// CERTIFICATE field from the CertInfo reply, or "0" when that field is null.
        /// </summary>
        public string CreateCertforExceptionClient(string PKCS10, string pRequestID,  string pTokenID, string pCertOld)
        {
            try
            {
                string apiName = "CreateCertClientAPINew";
                JavaScriptSerializer js = new JavaScriptSerializer();
                var data = js.Serialize(new
                {
                    action = "1460",
                    pkcs10 = PKCS10,
                    requestid = pRequestID,
                    tokenid = pTokenID,
                    certold = pCertOld
                });

                string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

                if (response == "-2")
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                else
                        if (response == "0")
                {
                    throw new System.Collections.Generic.KeyNotFoundException("Không tìm thấy yêu cầu!");
                }
                // An empty JSON array reply is treated like "0", as a missing request.
                if (response == "[]")
                {
                    throw new System.Collections.Generic.KeyNotFoundException("Không tìm thấy yêu cầu!");
                }
                JavaScriptSerializer jss = new JavaScriptSerializer();
                // A reply that is not valid CertInfo JSON throws here, and that exception is
                // wrapped by the catch below like any other.
                string resultCert = jss.Deserialize<CertInfo>(response).CERTIFICATE;
                if (resultCert != null)
                {
                    return resultCert;
                }
                // "0" is the no-certificate result, so callers must test for it before using the
                // value as certificate data.
                return "0";

            }
            catch(Exception ex)
            {
                // Every failure, including the SecurityException and KeyNotFoundException thrown
                // above, reaches the caller as a plain Exception with the original as
                // InnerException, so callers must inspect InnerException to tell them apart.
                throw new Exception("Có lỗi trong quá trình lấy CTS trên CA", ex);
            }
        }

        /// <summary>
        /// Same fire-and-forget shape as DeleteError, sent to the deleteerrorV2 API; the reply is
        /// discarded and no key check is made.
        /// </summary>
        public void DeleteErrorV2(string pRequetId, string pUniqueid)
        {
            string apiName = "deleteerrorV2";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                pRequetId = pRequetId,
                pUniqueid = pUniqueid
            });

            GetFromAPI.GetDataFromApiWeb(apiName, data);


        }
        /// <summary>
        /// Like GetErrorCertEnrollmentClient but sent to the enrollerrorcertwithnewAPIClient API,
        /// using the field name certuniqueid and no typeApp field.
        /// </summary>
        public string GetErrorCertEnrollmentClientwithnewAPI(string pUniqueid, string pRequetId, string pOTP, string pTokenid)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string apiName = "enrollerrorcertwithnewAPIClient";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                tokenID = pTokenid,
                certuniqueid = pUniqueid,
                requestid = pRequetId,
                otp = pOTP
            }) ;

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);

            if (response == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (response == "0")
                throw new System.TimeoutException("Phiên làm việc đã hết hạn");

            return response;

        }

        /// <summary>
        /// Updates the approve status of an error record with no key check; only "-2" raises, and
        /// all other replies are ignored.
        /// </summary>
        public void UpdateErrorApprove(string pRequetId, string pUniqueid)
        {
            string apiName = "UpdateErrorAprroveStatus";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                pRequetId = pRequetId,
                pUniqueid = pUniqueid
            });

            string response = GetFromAPI.GetDataFromApiWeb(apiName, data);
            if (response == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");

        }
    }
}
