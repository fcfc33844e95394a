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
        private string tokenLogin { get; set; }

        string guideId = "00000000-0000-0000-0000-000000000000";

        Object compareGuideID = "";
        SecureString sec_pass = new SecureString();
        SecureString makeSecureString()
        {
            string password = guideId;
            var outputSecureString = new SecureString();
            Array.ForEach(password.ToArray(), outputSecureString.AppendChar);
            outputSecureString.MakeReadOnly();
            return outputSecureString;
        }

        public SubConnect(Object pGuideID)
        {
            sec_pass = makeSecureString();
            compareGuideID = pGuideID;
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return;

            tokenLogin = Config.tokenIDlogin;
        }
        public void UpdateCertStatusClient(string serialNumber,string pRequestId,string pOTP)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return;

            string u = "revokecertclient";

            JavaScriptSerializer js = new JavaScriptSerializer();

            var data = js.Serialize(new
            {
                serial = serialNumber,
                requestid = pRequestId,
                otp = pOTP

            });

            string re = GetFromAPI.GetDataFromApiWeb(u, data);
            if (re == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (re == "0")
                    throw new System.TimeoutException("OTP đã bị thay đổi!");
        }
        public string RequestCertClient(string pPkcs10,string pRequestId,string pTokenId)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string u = "CreateCertOnAppClient";
            
            JavaScriptSerializer js = new JavaScriptSerializer();

            var data = js.Serialize(new
            {
                pkcs10 = pPkcs10,
                requestid = pRequestId,
                tokenid=pTokenId

            });

            string re = GetFromAPI.GetDataFromApiWeb(u, data);
            if (re == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (re == "0")
                    throw new System.TimeoutException("Phiên làm việc đã hết hạn");

            JavaScriptSerializer jss = new JavaScriptSerializer();

            UserInfo user = jss.Deserialize<UserInfo>(re);
            return user.token;
        }
        public string GetTokenVersion(string tokenSerrial)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string u = "gettokenversion";

            JavaScriptSerializer js = new JavaScriptSerializer();

            var data = js.Serialize(new { tokenserial = tokenSerrial });

            string re = GetFromAPI.GetDataFromApiWeb(u, data);
            if (re == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (re == "0")
                    throw new System.TimeoutException("Phiên làm việc đã hết hạn");
            return re;
        }
        public bool isExistTokenForExtendClient(string pTokenSerial, string pSerialNumber, string pRequestId,string pTaxCode,string pOTP)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return false;
            bool ison = false;
            string u = "chechexiststokenclient";

            JavaScriptSerializer js = new JavaScriptSerializer();

            var data = js.Serialize(new
            {
                tokenserial = pTokenSerial,
                requestid = pRequestId,
                otp = pOTP,
                taxcode = pTaxCode,
                serial=pSerialNumber
            });

            string re = GetFromAPI.GetDataFromApiWeb(u, data);
            if (re == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (re == "0")
                    throw new System.TimeoutException("Phiên làm việc đã hết hạn");
                else
                    if (re == "1")
                        ison = true;
                    else ison = false;
            return ison;
        }
        public string GetCertEnrollmentClient(string pMessageId, string pRequetId, string pTokenId, string pCertOld, string pOTP)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string u = "getcertenrollmentclient";

            JavaScriptSerializer js = new JavaScriptSerializer();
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

            string re = GetFromAPI.GetDataFromApiWeb(u, data);

            if (re == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (re == "0")
                throw new System.TimeoutException("Phiên làm việc đã hết hạn");

            JavaScriptSerializer jss = new JavaScriptSerializer();
            UserInfo user = jss.Deserialize<UserInfo>(re);

            return user.token;

        }

        public bool CheckExistOTP(string pStrOTP)
        {
            bool re = false;
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);

            if (isEqual == false)
                return false;
            string u = "CheckOTP";

            JavaScriptSerializer js = new JavaScriptSerializer();

            var data = js.Serialize(new { otp = pStrOTP });

            string respone = GetFromAPI.GetDataFromApiWeb(u, data);

            if (respone == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (respone == "0")
                re = false;
                else
                re = true;
            
            return re;

        }
        public string CreateClientGenData(ElviZa.ClientGen cg)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);

            if (isEqual == false)
                return "";
            string re = "";
            JavaScriptSerializer jss = new JavaScriptSerializer();
            UserInfo user = jss.Deserialize<UserInfo>(tokenLogin);

            cg.token = user.token;

            string u = "CreateClientGenData";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(cg);

            string respone = GetFromAPI.GetDataFromApiWeb(u, data);

            
            if (respone == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (respone == "0")
                throw new System.TimeoutException("Phiên làm việc đã hết hạn");

            re = respone;
            return re;

        }

        public string GetErrorCertEnrollmentClient(string pUniqueid, string pRequetId, string pOTP, string pTokenid)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string u = "enrollerrorcertclient";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                tokenID = pTokenid,
                uniqueId = pUniqueid,
                requestId = pRequetId,
                otp = pOTP,
                typeApp= "4"
            });

            string respone = GetFromAPI.GetDataFromApiWeb(u, data);

            if (respone == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (respone == "0")
                throw new System.TimeoutException("Phiên làm việc đã hết hạn");

            return respone;

        }

        public string GetRequestInfoBySerialOld(string serialNumber)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "-1";

            string u = "GetRequestInfoBySerialOld";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                serial = serialNumber
            });

            string respone = GetFromAPI.GetDataFromApiWeb(u, data);

            return respone;

        }

        public string GetInfomationRequestBySerialNumberSHA256(string tokenId, string serialNumber)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "-1";

            string u = "GetInfomationRequestBySerialNumberSHA256";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                serial = serialNumber,
                tokenid = tokenId
            });

            string respone = GetFromAPI.GetDataFromApiWeb(u, data);

            return respone;
        }

        public string GetInfomationRequestBySerialNumberSHA1(string customerId)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "-1";

            string u = "GetInfomationRequestBySerialNumberSHA1";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                customerId = customerId,
                
            });

            string respone = GetFromAPI.GetDataFromApiWeb(u, data);

            return respone;
        }

        public string GetCustomerInfo(string customerId)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "-1";

            string u = "GetCustomerInfo";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                customerId = customerId,

            });

            string respone = GetFromAPI.GetDataFromApiWeb(u, data);

            return respone;
        }

        public string GetContactInfo(string customerId)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "-1";

            string u = "GetContactByIdNewData";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                customerId = customerId,
            });

            string respone = GetFromAPI.GetDataFromApiWeb(u, data);

            return respone;
        }



        public string GetRequestByOldSerialNumber(string serialNumber)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string u = "GetRequestByOldSerialNumber";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                serial = serialNumber
            });

            string respone = GetFromAPI.GetDataFromApiWeb(u, data);

            return respone;

        }


        public string CheckCertCompensation(string tokenId, string serialNumber)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string u = "CheckCertCompensation";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                serial = serialNumber,
                tokenid=tokenId
            });

            string re = GetFromAPI.GetDataFromApiWeb(u, data);

            return re;

        }


        public string GetOTPByRequestID(string requestId)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string u = "GetOTPByRequestID";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                requestid = requestId,
                status = "1"
            });

            string re = GetFromAPI.GetDataFromApiWeb(u, data);

            if (re == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (re == "")
                throw new System.TimeoutException("Phiên làm việc đã hết hạn");

            return re;

        }

        public string GetTimeNow()
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string u = "GetTimeNow";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {

            });

            string re = GetFromAPI.GetDataFromApiWeb(u, data);

            if (re == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (re == "")
                throw new System.TimeoutException("Phiên làm việc đã hết hạn");

            return re;

        }


        public string CheckTokenInputByRequestID(string tokenId, string requestId,string OTP)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string re = "";
            string u = "CheckTokenInputByRequestID";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                tokenid = tokenId,
                requestid = requestId,
                otp=OTP
            });

            string respone = GetFromAPI.GetDataFromApiWeb(u, data);

            if (respone == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (respone == "0")
                throw new System.TimeoutException("OTP đã bị thay đổi!");

            
            re = respone;
            return re;

        }


        public string InsertAttachDocument(List<Class.AttachDocument> attDocs)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string u = "InsertAttachDocument";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(attDocs);

            string re = GetFromAPI.GetDataFromApiWeb(u, data);

            return re;

        }

        public string CheckAttachDocument(string requestId)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string u = "CheckAttachDocument";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                requestid = requestId
            });

            string re = GetFromAPI.GetDataFromApiWeb(u, data);

            return re;

        }


        public string GetCertError(string tokenId)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string u = "GetCertError";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                tokenId = tokenId
            });

            string re = GetFromAPI.GetDataFromApiWeb(u, data);

            return re;

        }
        public string GetErrorCertEnrollment(string tokenId)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string u = "GetErrorCertEnrollmentByAppExtend";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                tokenId = tokenId
            });

            string re = GetFromAPI.GetDataFromApiWeb(u, data);

            return re;

        }

        public void DeleteError(string pRequetId, string pUniqueid)
        {
            string u = "deleteerror";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                pRequetId = pRequetId,
                pUniqueid = pUniqueid
            });

            string respone = GetFromAPI.GetDataFromApiWeb(u, data);

            
        }


        public string RenderCertification(string serialNumber,string taxCode_IdNum,string eMail)
        {
            string u = "RenderCertification";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                serial = serialNumber.ToUpper(),
                taxCode = taxCode_IdNum,
                Email = eMail

            });

            string respone = GetFromAPI.GetDataFromApiSign(u, data);

            if (respone == "-2")
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                        if (respone == "")
                {
                    respone = "";
                    throw new System.Collections.Generic.KeyNotFoundException("Không tìm thấy yêu cầu!");
                }
                        
                
            return respone;

        }

        public string RenderCertificationHSM(string serialNumber)
        {
            string u = "RenderCertificationHSM";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                serial = serialNumber.ToUpper()

            });

            string respone = GetFromAPI.GetDataFromApiSign(u, data);

            if (respone == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                        if (respone == "")
            {
                respone = "";
                throw new System.Collections.Generic.KeyNotFoundException("Không tìm thấy yêu cầu!");
            }


            return respone;

        }

        public string CheckCertRevokerAppClient(string serialNumber)
        {
            string u = "CheckCertRevokerAppClient";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                serial = serialNumber
            });

            string respone = GetFromAPI.GetDataFromApiWeb(u, data);

            if (respone == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (respone == "0")
            {
                respone = "";
                throw new System.TimeoutException("Phiên làm việc đã hết hạn");
            }

            if (respone == "")
            {
                respone = "";
                throw new System.Collections.Generic.KeyNotFoundException("Không tìm thấy yêu cầu!");
            }

            return respone;

        }

        public void AddLogGenCertError(string content, string taxCode, string tokenID, string typeError,string onApp, string requestid, string otp, string action)
        {

            string u = "AddLogGenCertError";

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

            string re = GetFromAPI.GetDataFromApiWeb(u, data);

            if (re == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (re == "0")
                throw new System.TimeoutException("Phiên làm việc đã hết hạn");         

        }

        public string GetInfomationCertByOTP(string idNumber, string otp)
        {
            string u = "GetInfomationCertByOTP";

            var data = "{\"idNumber\":\"" + idNumber + "\",\"otp\":\"" + otp + "\"}";
            string re = GetFromAPI.GetDataFromApiWeb(u, data);

            if (re == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
            if (re == "0")
            {
                re = "0";
                return re;                
            }                 
            else
                if (re == "")
            {
                re = null;
                throw new System.Collections.Generic.KeyNotFoundException("Không tìm thấy yêu cầu!");
            }

            return re;
        }


        public string GetCertificationInfomation(string taxCode_IdNum, string serialNumber)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string u = "GetCertificationInfomationnoAuthentication";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                status = 0,
                taxCode = taxCode_IdNum,
                serial = serialNumber
            });

            string re = GetFromAPI.GetDataFromApiWeb(u, data);

            if (re == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (re == "0")
                throw new System.TimeoutException("Phiên làm việc đã hết hạn");

            return re;

        }

        public string DeleteURLPath(string _otp, string _mst)
        {
            string u = "DeleteURLPath";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                otp = _otp,
                taxcode = _mst
            });

            string re = GetFromAPI.GetDataFromApiWeb(u, data);

            if (re == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");

            return re;

        }

        public string CheckSerialNumberTMS(string serialnumber)
        {
            string u = "CheckSerialNumberOnTMS";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                serialnumber = serialnumber
            });

            string re = GetFromAPI.GetDataFromApiWeb(u, data);

            if (re == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");

            return re;

        }
        public string CreateCertforExceptionClient(string PKCS10, string pRequestID,  string pTokenID, string pCertOld)
        {
            try
            {
                string u = "CreateCertClientAPINew";
                JavaScriptSerializer js = new JavaScriptSerializer();
                var data = js.Serialize(new
                {
                    action = "1460",
                    pkcs10 = PKCS10,
                    requestid = pRequestID,
                    tokenid = pTokenID,
                    certold = pCertOld
                });

                string re = GetFromAPI.GetDataFromApiWeb(u, data);

                if (re == "-2")
                    throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
                else
                        if (re == "0")
                {
                    re = "";
                    throw new System.Collections.Generic.KeyNotFoundException("Không tìm thấy yêu cầu!");
                }
                if (re == "[]")
                {
                    re = "";
                    throw new System.Collections.Generic.KeyNotFoundException("Không tìm thấy yêu cầu!");
                }
                JavaScriptSerializer jss = new JavaScriptSerializer();
                string _reData = jss.Deserialize<CertInfo>(re).CERTIFICATE;
                if (_reData != null)
                {
                    return _reData;
                }
                return "0";

            }
            catch(Exception ex)
            {
                throw new Exception("Có lỗi trong quá trình lấy CTS trên CA", ex);
            }
        }

        public void DeleteErrorV2(string pRequetId, string pUniqueid)
        {
            string u = "deleteerrorV2";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                pRequetId = pRequetId,
                pUniqueid = pUniqueid
            });

            string respone = GetFromAPI.GetDataFromApiWeb(u, data);


        }
        public string GetErrorCertEnrollmentClientwithnewAPI(string pUniqueid, string pRequetId, string pOTP, string pTokenid)
        {
            bool isEqual = SecureClass.Secure.IsEqualTo(sec_pass, (SecureString)compareGuideID);
            if (isEqual == false)
                return "";

            string u = "enrollerrorcertwithnewAPIClient";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                tokenID = pTokenid,
                certuniqueid = pUniqueid,
                requestid = pRequetId,
                otp = pOTP
            }) ;

            string respone = GetFromAPI.GetDataFromApiWeb(u, data);

            if (respone == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");
            else
                if (respone == "0")
                throw new System.TimeoutException("Phiên làm việc đã hết hạn");

            return respone;

        }

        public void UpdateErrorApprove(string pRequetId, string pUniqueid)
        {
            string u = "UpdateErrorAprroveStatus";

            JavaScriptSerializer js = new JavaScriptSerializer();
            var data = js.Serialize(new
            {
                pRequetId = pRequetId,
                pUniqueid = pUniqueid
            });

            string respone = GetFromAPI.GetDataFromApiWeb(u, data);
            if (respone == "-2")
                throw new SecurityException("Bạn không có quyền truy cập ứng dụng");

        }
    }
}
