/*
 * Wraps a remote web API behind one method per operation name. Each method serializes an anonymous
 * object (or a passed ClientGen) to JSON, hands it with the operation name to
 * GetFromAPI.GetDataFromApiWeb (CheckFistTimeExport uses GetDataFromApiSign), and checks reserved
 * reply strings before returning the raw reply or a deserialized form. The only shared state is
 * tokenLogin, a JSON string set by the constructors and parsed into UserInfo again on each call to
 * supply token, user_id or taxCode. Many methods treat "-2" as SecurityException and "0" as
 * TimeoutException, but several check fewer codes or give "0" another meaning.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Security;
using System.Linq;


namespace ElviZa
{
    public class MainConnect
    {
        /// <summary>
        /// Source characters for the SecureString that each constructor builds and compares with
        /// the caller's key; changing this changes which keys the constructors accept.
        /// </summary>
        private string guideId = "00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// JSON text of the logged-in user, parsed into UserInfo inside most methods rather than
        /// cached, so every call reads whatever the constructor stored; it stays null when the key
        /// check fails.
        /// </summary>
        private string tokenLogin { get; set; }

        /// <summary>
        /// Each constructor overwrites this with the result of makeSecureString before the
        /// comparison.
        /// </summary>
        private SecureString sec_pass = new SecureString();

        /// <summary>
        /// Copies guideId one character at a time into a new SecureString and seals it read-only,
        /// so the returned instance cannot be appended to afterwards.
        /// </summary>
        private SecureString makeSecureString()
        {
            SecureString sstr = new SecureString();
            Array.ForEach(this.guideId.ToArray(), sstr.AppendChar);
            sstr.MakeReadOnly();
            return sstr;
        }

        /// <summary>
        /// Casts the argument to SecureString, so passing any other object type throws
        /// InvalidCastException. On a mismatch the constructor returns early and tokenLogin stays
        /// null; on a match it becomes an empty string, which carries no user fields for the
        /// methods that read token, taxCode or user_id.
        /// </summary>
        public MainConnect(object pGuideID)
        {
            this.sec_pass = makeSecureString();

            // The comparison must run after sec_pass is rebuilt; tokenLogin is assigned only when
            // it succeeds.
            bool check = SecureClass.Secure.IsEqualTo(this.sec_pass, (SecureString)pGuideID);
            if (!check)
                return;

            this.tokenLogin = "";
        }

        /// <summary>
        /// Same key check as the single-argument constructor; only on a match is pTokenLogin
        /// stored. Later methods read its token, taxCode and user_id, so it must be JSON that
        /// deserializes into UserInfo.
        /// </summary>
        public MainConnect(object pGuideID, string pTokenLogin)
        {
            this.sec_pass = makeSecureString();

            bool check = SecureClass.Secure.IsEqualTo(this.sec_pass, (SecureString)pGuideID);
            if (!check)
                return;

            this.tokenLogin = pTokenLogin;
        }

        /// <summary>
        /// Sends the session's taxCode as userid along with the session token. The reply "-2"
        /// raises SecurityException and "0" raises TimeoutException; any other text is parsed as a
        /// JSON array of Request, and Deserialize throws on text that is not valid JSON.
        /// </summary>
        public List<Request> GetRequest()
        {
            List<Request> result = new List<Request>();
            JavaScriptSerializer js = new JavaScriptSerializer();

            // Each method parses tokenLogin afresh; with the single-argument constructor it holds
            // an empty string rather than a user object.
            var user = js.Deserialize<UserInfo>(this.tokenLogin);

            string apiName = "getlistrequestbyuser";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                userid = user.taxCode,
                token = user.token
            });
            string jsonReturn = GetFromAPI.GetDataFromApiWeb(apiName, argument);

            // Reserved codes are tested before any parsing; a reply of "[]" falls to default and
            // yields an empty list.
            switch (jsonReturn)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                case "0":
                    throw new TimeoutException("Phiên làm việc đã hết hạn");
                default:
                    JavaScriptSerializer jsObject = new JavaScriptSerializer();
                    result = jsObject.Deserialize<List<Request>>(jsonReturn);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Unlike GetRequest, the userid sent comes from the taxCode argument rather than the
        /// session, and tokenID travels under the requestid key. The reply is parsed as a list of
        /// Cert after the same "-2"/"0" checks.
        /// </summary>
        public List<Cert> GetRequestError(string taxCode, string tokenID)
        {
            List<Cert> result = new List<Cert>();
            JavaScriptSerializer js = new JavaScriptSerializer();

            var user = js.Deserialize<UserInfo>(this.tokenLogin);

            string apiName = "getcerttorequesterror";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                userid = taxCode,
                token = user.token,
                requestid = tokenID
            });

            string jsonReturn = GetFromAPI.GetDataFromApiWeb(apiName, argument);

            switch (jsonReturn)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                case "0":
                    throw new TimeoutException("Phiên làm việc đã hết hạn");
                default:
                    JavaScriptSerializer jsObject = new JavaScriptSerializer();
                    result = jsObject.Deserialize<List<Cert>>(jsonReturn);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Same request shape and reply handling as GetRequest, sent to the
        /// getlisterrorapprovebyuser operation.
        /// </summary>
        public List<Request> GetRequestErrorRegisted()
        {
            List<Request> result = new List<Request>();
            JavaScriptSerializer js = new JavaScriptSerializer();

            var user = js.Deserialize<UserInfo>(this.tokenLogin);

            string apiName = "getlisterrorapprovebyuser";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                userid = user.taxCode,
                token = user.token
            });
            string jsonReturn = GetFromAPI.GetDataFromApiWeb(apiName, argument);

            switch (jsonReturn)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                case "0":
                    throw new TimeoutException("Phiên làm việc đã hết hạn");
                default:
                    JavaScriptSerializer jsObject = new JavaScriptSerializer();
                    result = jsObject.Deserialize<List<Request>>(jsonReturn);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Converts the reply to int once reserved codes are filtered out: "-2" raises
        /// SecurityException, "0" TimeoutException and "-1" KeyNotFoundException. For example, a
        /// reply of "3" returns 3. A non-numeric reply makes Convert.ToInt32 throw FormatException.
        /// </summary>
        public int GetRequestStatus(string requestId)
        {
            int status = 0;
            JavaScriptSerializer js = new JavaScriptSerializer();

            var user = js.Deserialize<UserInfo>(this.tokenLogin);

            string apiName = "GetRequestStatus";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                requestId = requestId,
                token = user.token
            });
            string jsonReturn = GetFromAPI.GetDataFromApiWeb(apiName, argument);

            switch (jsonReturn)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                case "0":
                    throw new TimeoutException("Phiên làm việc đã hết hạn");
                case "-1":
                    throw new KeyNotFoundException("Không tìm thấy yêu cầu!");
                default:
                    // A null reply reaches default, because a switch on a null string matches no
                    // case, and Convert.ToInt32 turns null into 0.
                    status = Convert.ToInt32(jsonReturn);
                    break;
            }

            return status;
        }

        /// <summary>
        /// Sends the serial number with the session token to revokecert. Only "-2" and "0" raise
        /// exceptions; every other reply is discarded, so the caller gets no confirmation of the
        /// outcome.
        /// </summary>
        public void UpdateCertStatus(string serialNumber)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();

            var user = js.Deserialize<UserInfo>(this.tokenLogin);

            string apiName = "revokecert";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                serialNumber = serialNumber,
                token = user.token
            });
            string result = GetFromAPI.GetDataFromApiWeb(apiName, argument);

            switch (result)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                case "0":
                    throw new TimeoutException("Phiên làm việc đã hết hạn");
            }
        }

        /// <summary>
        /// Posts the pPkcs10 text to createcert together with the request id, the session token and
        /// pTokenId under tid. After the "-2"/"0" checks the reply is parsed as UserInfo and only
        /// its token field is returned.
        /// </summary>
        public string RequestCert(string pPkcs10, string pRequetId, string pTokenId)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();

            var user = js.Deserialize<UserInfo>(this.tokenLogin);

            string apiName = "createcert";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                Pkcs10 = pPkcs10,
                requestId = pRequetId,
                token = user.token,
                tid = pTokenId
            });
            string result = GetFromAPI.GetDataFromApiWeb(apiName, argument);

            switch (result)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                case "0":
                    throw new TimeoutException("Phiên làm việc đã hết hạn");
            }
            JavaScriptSerializer js1 = new JavaScriptSerializer();

            // The reply must be a JSON object with a token property; any other shape yields null
            // or a parse exception.
            return js1.Deserialize<UserInfo>(result).token;
        }

        /// <summary>
        /// Reads no session data, so it works even when the constructor's key check failed. The raw
        /// reply is returned after the "-2"/"0" checks.
        /// </summary>
        public string GetTokenVersion(string tokenSerrial)
        {
            string apiName = "gettokenversion";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                tokenSerial = tokenSerrial
            });
            string result = GetFromAPI.GetDataFromApiWeb(apiName, argument);

            switch (result)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                case "0":
                    throw new TimeoutException("Phiên làm việc đã hết hạn");
            }

            return result;
        }

        /// <summary>
        /// Returns true only for the exact reply "1"; "-2" and "0" throw. Every other reply,
        /// including null or an empty string, yields false.
        /// </summary>
        public bool isExistTokenForExtend(string pTokenSerial, string pSerialNumber, string pTaxCode)
        {
            bool result = false;
            JavaScriptSerializer js = new JavaScriptSerializer();

            var user = js.Deserialize<UserInfo>(this.tokenLogin);
            string apiName = "chechexiststoken";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                tokenSerial = pTokenSerial,
                token = user.token,
                taxCode = pTaxCode,
                serialNumber = pSerialNumber
            });
            string jsonReturn = GetFromAPI.GetDataFromApiWeb(apiName, argument);

            switch (jsonReturn)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                case "0":
                    throw new TimeoutException("Phiên làm việc đã hết hạn");
                case "1":
                    result = true;
                    break;
                default:
                    result = false;
                    break;
            }

            return result;
        }
        
        /// <summary>
        /// Sends the message id as messageRefId and a fixed islost value of "4", alongside the
        /// session token and user_id. Like RequestCert, it returns the token property of the reply
        /// parsed as UserInfo.
        /// </summary>
        public string GetCertEnrollment(string pMessageId, string pRequetId, string pTokenId, string pCertOld)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();

            var user = js.Deserialize<UserInfo>(this.tokenLogin);
            string apiName = "getcertenrollment";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                messageRefId = pMessageId,
                requestId = pRequetId,
                tid = pTokenId,
                token = user.token,
                userId = user.user_id,
                certOld = pCertOld,
                islost = "4"
            });
            string result = GetFromAPI.GetDataFromApiWeb(apiName, argument);

            switch (result)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                case "0":
                    throw new TimeoutException("Phiên làm việc đã hết hạn");
            }

            JavaScriptSerializer js1 = new JavaScriptSerializer();

            return js1.Deserialize<UserInfo>(result).token;

        }

        /// <summary>
        /// Forwards pgentype under the usr_ParNodID key and pusername as usr_name. The raw reply is
        /// returned once "-2" and "0" have been ruled out.
        /// </summary>
        public string UpdateCertType(string pusername, int pgentype)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();

            var user = js.Deserialize<UserInfo>(this.tokenLogin);
            string apiName = "UpdateCerType";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                token = user.token,
                userId = user.user_id,
                usr_name = pusername,
                usr_ParNodID = pgentype
            });
            string result = GetFromAPI.GetDataFromApiWeb(apiName, argument);

            switch (result)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                case "0":
                    throw new TimeoutException("Phiên làm việc đã hết hạn");
            }

            return result;
        }

        /// <summary>
        /// Sends only the request id and unique id, with no session token. Only "-2" is treated as
        /// an error; other replies, including "0", are ignored.
        /// </summary>
        public void DeleteError(string pRequetId, string pUniqueid)
        {
            string apiName = "deleteerror";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                requestId = pRequetId,
                uniqueid = pUniqueid
            });
            string result = GetFromAPI.GetDataFromApiWeb(apiName, argument);

            switch (result)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            }
        }

        /// <summary>
        /// As with DeleteError, no session token is sent and only "-2" raises.
        /// </summary>
        public void UpdateCertImported(string serialNumber)
        {
            string apiName = "UpdateCertImported";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                serialNumber = serialNumber
            });
            string result = GetFromAPI.GetDataFromApiWeb(apiName, argument);

            switch (result)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            }
        }

        /// <summary>
        /// Same request shape and handling as DeleteError, sent to the UpdateErrorAprroveStatus
        /// operation.
        /// </summary>
        public void UpdateErrorApprove(string pRequetId, string pUniqueid)
        {
            string apiName = "UpdateErrorAprroveStatus";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                requestId = pRequetId,
                uniqueid = pUniqueid
            });
            string result = GetFromAPI.GetDataFromApiWeb(apiName, argument);

            switch (result)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            }
        }

        /// <summary>
        /// Variant of DeleteError keyed by request id alone; only "-2" raises.
        /// </summary>
        public void DeleteErrorv2(string pRequetId)
        {
            string apiName = "deleteerrorV2";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                requestId = pRequetId,
            });
            string result = GetFromAPI.GetDataFromApiWeb(apiName, argument);

            switch (result)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            }
        }

        /// <summary>
        /// Same arguments and error handling as DeleteError, sent to updateerrorstatus.
        /// </summary>
        public void UpdateError(string pRequetId, string pUniqueid)
        {
            string apiName = "updateerrorstatus";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                requestId = pRequetId,
                uniqueid = pUniqueid
            });
            string result = GetFromAPI.GetDataFromApiWeb(apiName, argument);

            switch (result)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            }
        }

        /// <summary>
        /// Here "0" means no match and returns false instead of throwing. Any other reply except
        /// "-2", even an empty string or null, counts as a match and returns true.
        /// </summary>
        public bool CheckExistOTP(string pStrOTP)
        {
            bool result = false;
            string apiName = "CheckOTP";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                checker = pStrOTP,
            });
            string jsonReturn = GetFromAPI.GetDataFromApiWeb(apiName, argument);

            switch (jsonReturn)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");

                case "0":
                    result = false;
                    break;
                default:
                    result = true;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Writes the session token into the caller's ClientGen before serializing the whole
        /// object, so the passed instance is modified. The raw reply is returned after the "-2"/"0"
        /// checks.
        /// </summary>
        public string CreateClientGenData(ClientGen cg)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();

            var user = js.Deserialize<UserInfo>(this.tokenLogin);
            // The token must be set before serialization, or the request would go out without it.
            cg.token = user.token;
            string apiName = "CreateClientGenData";
            string argument = new JavaScriptSerializer().Serialize(cg);
            string result = GetFromAPI.GetDataFromApiWeb(apiName, argument);

            switch (result)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                case "0":
                    throw new TimeoutException("Phiên làm việc đã hết hạn");
            }

            return result;
        }

        /// <summary>
        /// Sends the fixed islost value "4" as GetCertEnrollment does, but returns the raw reply
        /// instead of extracting a token.
        /// </summary>
        public string GetErrorCertEnrollment(string pUniqueid, string pRequestID)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();

            var user = js.Deserialize<UserInfo>(this.tokenLogin);
            string apiName = "enrollerrorcert";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                token = user.token,
                uniqueid = pUniqueid,
                requestId = pRequestID,
                islost = "4"
            });
            string result = GetFromAPI.GetDataFromApiWeb(apiName, argument);
            switch (result)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                case "0":
                    throw new TimeoutException("Phiên làm việc đã hết hạn");
            }
            return result;
        }

        /// <summary>
        /// Besides "-2" and "0", a null or empty reply raises KeyNotFoundException.
        /// </summary>
        public string GetErrorCertEnrollmentwithnewAPI(string pUniqueid, string prequestid, string tokenserial)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();

            var user = js.Deserialize<UserInfo>(this.tokenLogin);
            string apiName = "enrollerrorcertwithnewAPI";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                token = user.token,
                uniqueid = pUniqueid,
                requestId = prequestid,
                strTokenSerial = tokenserial
            });
            string result = GetFromAPI.GetDataFromApiWeb(apiName, argument);
            switch (result)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                case "0":
                    throw new TimeoutException("Phiên làm việc đã hết hạn");
                default:
                    // A null reply reaches default because a string switch matches no case for
                    // null, so it is caught here rather than returned.
                    if (result == null || result == "")
                        throw new KeyNotFoundException("Không tìm thấy yêu cầu!");
                    break;
            }
            return result;
        }

        /// <summary>
        /// An empty reply raises KeyNotFoundException, but a null reply is returned as null because
        /// only "" is tested.
        /// </summary>
        public string GetTaxCodeBySerialNumber(string serialNumber)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();

            var user = js.Deserialize<UserInfo>(this.tokenLogin);
            string apiName = "GetTaxCodeBySerialNumber";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                serialNumber = serialNumber,
                token = user.token
            });
            string result = GetFromAPI.GetDataFromApiWeb(apiName, argument);
            switch (result)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                case "0":
                    throw new TimeoutException("Phiên làm việc đã hết hạn");
                default:
                    if (result == "")
                    {
                        throw new KeyNotFoundException("Không tìm thấy yêu cầu!");
                    }
                    break;
            }

            return result;
        }

        /// <summary>
        /// Same request shape and checks as GetTaxCodeBySerialNumber, sent to CheckCertRevoker; the
        /// raw reply is returned.
        /// </summary>
        public string CheckCertRevoker(string serialNumber)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();

            var user = js.Deserialize<UserInfo>(this.tokenLogin);
            string apiName = "CheckCertRevoker";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                serialNumber = serialNumber,
                token = user.token
            });
            string result = GetFromAPI.GetDataFromApiWeb(apiName, argument);
            switch (result)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                case "0":
                    throw new TimeoutException("Phiên làm việc đã hết hạn");
                default:
                    if (result == "")
                    {
                        throw new KeyNotFoundException("Không tìm thấy yêu cầu!");
                    }
                    break;
            }

            return result;
        }

        /// <summary>
        /// Uppercases the serial before sending, so "ab12" and "AB12" produce the same request; a
        /// null serial throws NullReferenceException at ToUpper. It reads no session data and
        /// returns the reply from GetDataFromApiSign without checking any code.
        /// </summary>
        public string CheckFistTimeExport(string serialNumber)
        {
            string apiName = "CheckFirstTimeExport";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                serialNumber = serialNumber.ToUpper()
            });
            string result = GetFromAPI.GetDataFromApiSign(apiName, argument);
            return result;
        }

        /// <summary>
        /// Only the exact reply "[]" is treated as no match and raises KeyNotFoundException.
        /// Otherwise the raw JSON text is returned for the caller to parse.
        /// </summary>
        public string GetCertificationInfomation(string taxCode_IdNum, string serialNumber)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();

            var user = js.Deserialize<UserInfo>(this.tokenLogin);
            string apiName = "GetCertificationInfomation";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                userId = user.user_id,
                token = user.token,
                taxCode_IdNum = taxCode_IdNum,
                serialNumber = serialNumber
            });
            string result = GetFromAPI.GetDataFromApiWeb(apiName, argument);
            switch (result)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                case "0":
                    throw new TimeoutException("Phiên làm việc đã hết hạn");
                default:
                    if (result == "[]")
                    {
                        throw new KeyNotFoundException("Không tìm thấy yêu cầu!");
                    }
                    break;
            }

            return result;
        }

        /// <summary>
        /// Same query and checks as GetCertificationInfomation against the V2 operation, but parses
        /// the reply into a list of CertInfomation.
        /// </summary>
        public List<Class.CertInfomation> GetCertificationInfomationv2(string taxCode_IdNum, string serialNumber)
        {
            List<Class.CertInfomation> result = new List<Class.CertInfomation>();
            JavaScriptSerializer js = new JavaScriptSerializer();

            var user = js.Deserialize<UserInfo>(this.tokenLogin);
            string apiName = "GetCertificationInfomationV2";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                userId = user.user_id,
                token = user.token,
                taxCode_IdNum = taxCode_IdNum,
                serialNumber = serialNumber
            });
            string resultReturn = GetFromAPI.GetDataFromApiWeb(apiName, argument);
            switch (resultReturn)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                case "0":
                    throw new TimeoutException("Phiên làm việc đã hết hạn");
                default:
                    if (resultReturn == "[]")
                    {
                        throw new KeyNotFoundException("Không tìm thấy yêu cầu!");
                    }
                    else
                    {
                        JavaScriptSerializer js1 = new JavaScriptSerializer();

                        result = js1.Deserialize<List<Class.CertInfomation>>(resultReturn);
                    }
                    break;
            }

            return result;
        }

        /// <summary>
        /// Posts to CreateCertAPINew; here "0" raises KeyNotFoundException rather than
        /// TimeoutException. certType picks the CertInfo field to return. The default "PKCS7"
        /// returns PKCS7, and any other value, such as "CER", returns CERTIFICATE. When the chosen
        /// field is null, the string "0" is returned.
        /// </summary>
        public string CreateCert(string PKCS10, string pRequestID, string pTokenID, string pCertOld, string certType="PKCS7")
        {
            // Every exception raised inside is rethrown as a plain Exception with the original as
            // InnerException. This includes the SecurityException and KeyNotFoundException from
            // the switch and any parse failure, so callers must inspect InnerException to tell the
            // cases apart.
            try
            {
                JavaScriptSerializer js = new JavaScriptSerializer();

                var user = js.Deserialize<UserInfo>(this.tokenLogin);
                string apiName = "CreateCertAPINew";
                string argument = new JavaScriptSerializer().Serialize(new
                {
                    pkcs10 = PKCS10,
                    requestId = pRequestID,
                    token = user.token,
                    userId = user.user_id,
                    tokensN = pTokenID,
                    certOld = pCertOld
                });
                string result = GetFromAPI.GetDataFromApiWeb(apiName, argument);
                switch (result)
                {
                    case "-2":
                        throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                    case "0":
                        throw new KeyNotFoundException("Không tìm thấy yêu cầu!");
                    default:
                        if (result == "[]")
                        {
                            throw new KeyNotFoundException("Không tìm thấy yêu cầu!");
                        }
                        JavaScriptSerializer js1 = new JavaScriptSerializer();

                        string resultCert = null;
                        // The comparison is exact and case-sensitive, so "pkcs7" selects
                        // CERTIFICATE.
                        if (certType == "PKCS7")
                        {
                            resultCert = js1.Deserialize<CertInfo>(result).PKCS7;
                        }
                        else
                        {
                            resultCert = js1.Deserialize<CertInfo>(result).CERTIFICATE;
                        }

                        if (resultCert != null)
                            return resultCert;
                        // "0" is this method's no-certificate result; callers compare against it
                        // rather than null.
                        return "0";
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Có lỗi trong quá trình lấy CTS trên CA", ex);
            }
        }

        /// <summary>
        /// Sends the same request as CreateCert and always returns the CERTIFICATE field, matching
        /// CreateCert called with a certType other than "PKCS7". It gives "0" the same meanings and
        /// wraps exceptions the same way.
        /// </summary>
        public string CreateCertforException(string PKCS10, string pRequestID, string pTokenID, string pCertOld)
        {
            try
            {
                JavaScriptSerializer js = new JavaScriptSerializer();

                var user = js.Deserialize<UserInfo>(this.tokenLogin);
                string apiName = "CreateCertAPINew";
                string argument = new JavaScriptSerializer().Serialize(new
                {
                    pkcs10 = PKCS10,
                    requestId = pRequestID,
                    token = user.token,
                    userId = user.user_id,
                    tokensN = pTokenID,
                    certOld = pCertOld
                });
                string result = GetFromAPI.GetDataFromApiWeb(apiName, argument);
                switch (result)
                {
                    case "-2":
                        throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                    case "0":
                        throw new KeyNotFoundException("Không tìm thấy yêu cầu!");
                    default:
                        if (result == "[]")
                        {
                            throw new KeyNotFoundException("Không tìm thấy yêu cầu!");
                        }
                        JavaScriptSerializer js1 = new JavaScriptSerializer();

                        string resultCert = js1.Deserialize<CertInfo>(result).CERTIFICATE;
                        
                        if (resultCert != null)
                            return resultCert;
                        return "0";
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Có lỗi trong quá trình lấy CTS trên CA", ex);
            }
        }
        
        /// <summary>
        /// Sends the session user_id but no token; tokenID travels as requestId and typeError as
        /// type. "-2" and "0" throw; any other reply is ignored.
        /// </summary>
        public void AddLogGenCertError(string content,string taxCode, string tokenID, string typeError, string onApp, string action)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();

            var user = js.Deserialize<UserInfo>(this.tokenLogin);

            string apiName = "AddLogGenCertError";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                userId = user.user_id,
                requestId = tokenID,
                taxCode = taxCode,
                type = typeError,
                onApp = onApp,
                content = content,
                action = action
            });
            string jsonReturn = GetFromAPI.GetDataFromApiWeb(apiName, argument);
            switch (jsonReturn)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                case "0":
                    throw new TimeoutException("Phiên làm việc đã hết hạn");
            }
        }

        /// <summary>
        /// Sends an empty JSON object. Here an empty reply, not "0", raises TimeoutException, and a
        /// null reply is returned as null.
        /// </summary>
        public string GetTimeNow()
        {
            string apiName = "GetTimeNow";
            string argument = new JavaScriptSerializer().Serialize(new
            {
            });
            string jsonReturn = GetFromAPI.GetDataFromApiWeb(apiName, argument);
            switch (jsonReturn)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                case "":
                    throw new TimeoutException("Phiên làm việc đã hết hạn");
            }
            return jsonReturn;
        }

        /// <summary>
        /// Sends the session user_id but no token. Only "-2" raises; every other reply is returned
        /// raw.
        /// </summary>
        public string CheckSerialNumberTMS(string serialnumber)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();

            var user = js.Deserialize<UserInfo>(this.tokenLogin);

            string apiName = "CheckSerialNumberOnTMS";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                userId = user.user_id,
                serialnumber = serialnumber
            });
            string jsonReturn = GetFromAPI.GetDataFromApiWeb(apiName, argument);
            switch (jsonReturn)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            }
            return jsonReturn;
        }

        /// <summary>
        /// Sends the session token with the OTP and the _mst value. Only "-2" raises; "0" and empty
        /// replies are returned to the caller unchanged.
        /// </summary>
        public string GetlinkAppClient(string _otp, string _mst)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            var user = js.Deserialize<UserInfo>(this.tokenLogin);
            string apiName = "GetlinkAppClient";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                token = user.token,
                otp = _otp,
                mst = _mst
            });
            string jsonReturn = GetFromAPI.GetDataFromApiWeb(apiName, argument);
            if (jsonReturn == "-2")
            {
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            }
            return jsonReturn;
        }

        /// <summary>
        /// Uses the same checker key as CheckExistOTP but returns the raw reply instead of a
        /// boolean. It reads no session data.
        /// </summary>
        public string GetexistURL(string pStrOTP)
        {
            string apiName = "GetexistURL";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                checker = pStrOTP,
            });
            string jsonReturn = GetFromAPI.GetDataFromApiWeb(apiName, argument);
            if (jsonReturn == "-2")
            {
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            }
            return jsonReturn;
        }

        /// <summary>
        /// Reads no session data. Only "-2" raises, and the raw reply is returned.
        /// </summary>
        public string DeleteURLPath(string _otp, string _mst)
        {
            string apiName = "DeleteURLPath";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                otp = _otp,
                mst = _mst
            });
            string result = GetFromAPI.GetDataFromApiWeb(apiName, argument);
            if (result == "-2")
            {
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            }
            return result;
        }

        /// <summary>
        /// Sends a fixed token literal, and pTokenID under usN, instead of session values, so it
        /// does not read tokenLogin. Here "0" raises TimeoutException, but the catch wraps it as
        /// CreateCert does. It always returns the PKCS7 field, or "0" when that field is absent.
        /// </summary>
        public string CreateCertClient(string PKCS10, string pRequestID, string pTokenID, string pCertOld)
        {
            try
            {
                string apiName = "CreateCertClientAPINew";
                string argument = new JavaScriptSerializer().Serialize(new
                {
                    pkcs10 = PKCS10,
                    requestId = pRequestID,
                    token = "1460",
                    usN = pTokenID,
                    certOld = pCertOld
                });
                string result = GetFromAPI.GetDataFromApiWeb(apiName, argument);
                switch (result)
                {
                    case "-2":
                        throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                    case "0":
                        throw new TimeoutException("Phiên làm việc đã hết hạn");
                    default:
                        if (result == "[]")
                        {
                            throw new KeyNotFoundException("Không tìm thấy yêu cầu!");
                        }
                        JavaScriptSerializer js1 = new JavaScriptSerializer();

                        string resultCert = js1.Deserialize<CertInfo>(result).PKCS7;
                        if (resultCert != null)
                            return resultCert;
                        return "0";
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Có lỗi trong quá trình lấy CTS trên CA", ex);
            }
        }

        /// <summary>
        /// Sends the caller's user id under the _userID key with the session token. Only "-2"
        /// raises; the raw reply is returned.
        /// </summary>
        public string GetMacListbyuserid(string _userid)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            var user = js.Deserialize<UserInfo>(this.tokenLogin);
            string apiName = "GetlistMacbyuserID";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                token = user.token,
                _userID = _userid
            });
            string jsonReturn = GetFromAPI.GetDataFromApiWeb(apiName, argument);
            if (jsonReturn == "-2")
            {
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            }
            return jsonReturn;
        }

        /// <summary>
        /// Sends the session token with the caller's user id and MAC string. "-2" and "0" throw;
        /// any other reply is returned raw.
        /// </summary>
        public string AddMAC(string _userid, string _mac)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            var user = js.Deserialize<UserInfo>(this.tokenLogin);
            string apiName = "AddMACbyuserid";
            string argument = new JavaScriptSerializer().Serialize(new
            {
                token = user.token,
                userid = _userid,
                mac = _mac
            });
            string jsonReturn = GetFromAPI.GetDataFromApiWeb(apiName, argument);
            switch (jsonReturn)
            {
                case "-2":
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                case "0":
                    throw new TimeoutException("Phiên làm việc đã hết hạn");
            }
            return jsonReturn;
        }
    }
}
