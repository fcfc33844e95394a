/*
 * Works with the local Windows certificate store through the CertEnroll COM API, and checks a
 * token's status on TMS over HTTP. CreateRequest generates a new exportable 2048-bit key in the
 * named provider and returns a base64 PKCS#10 request. InstantCer installs a base64 PKCS#7
 * response into the user context and returns "1" or an error description. Failures are reported
 * through return values ("" , an error text or -1) rather than exceptions.
 */
using System;
using CERTENROLLLib;
using System.IO;
using System.Data.SqlClient;
using System.Web.Script.Serialization;
using ElviZa.Class;
namespace ElviZa
{
    public class TokenHandle
    {
        /// <summary>
        /// version is used as the cryptographic provider name, both for the CSP information lookup
        /// and for the private key; any failure along the way yields "".
        /// </summary>
        public string CreateRequest(string version)
        {
            CX509CertificateRequestPkcs10 objPkcs10 = new CX509CertificateRequestPkcs10();
            CCspInformations objCCspInformations = new CCspInformations();
            CCspInformation objCCspInformation = new CCspInformation();
            CX509PrivateKey objPrivateKey = new CX509PrivateKey();
            CX500DistinguishedName objDN = new CX500DistinguishedName();

            CX509Enrollment objEnroll = new CX509Enrollment();
            CObjectIds objObjectIds = new CObjectIds();
            CObjectId objObjectId = new CObjectId();
            CX509ExtensionKeyUsage extensionKeyUsage = new CX509ExtensionKeyUsage();
            CX509ExtensionEnhancedKeyUsage extensionEnhancedKeyUsage = new CX509ExtensionEnhancedKeyUsage();
            string _request = "";
            try
            {
                objCCspInformation.InitializeFromName(version);
                objCCspInformations.Add(objCCspInformation);
                // Key properties must be set before InitializeFromPrivateKey, which takes the key
                // object as configured at that point.
                objPrivateKey.Length = 2048;
                objPrivateKey.KeySpec = X509KeySpec.XCN_AT_KEYEXCHANGE;
                objPrivateKey.Existing = false;
                objPrivateKey.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_EXPORT_FLAG;
                objPrivateKey.ProviderName = version;
                // ContextUser places the key and, later, the installed certificate in the current
                // user's store rather than the machine store.
                objPkcs10.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextUser, objPrivateKey, "");

                // The subject is a fixed CN value, the same for every request this method builds.
                objDN.Encode("CN=" + "6AEK347fw8vWE424", X500NameFlags.XCN_CERT_NAME_STR_NONE);
                objPkcs10.Subject = objDN;

                objPkcs10.SmimeCapabilities = true;
                objEnroll.InitializeFromRequest(objPkcs10);

                // CreateRequest on the enrollment object generates the key in the provider and
                // returns the request in base64 form.
                _request = objEnroll.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64);
            }
            catch (Exception ex)
            {
                // All exceptions are swallowed, so an empty string is the only failure signal;
                // callers must check for it before sending the request.
                _request = "";
            }
            return _request;
        }
        /// <summary>
        /// Returns "1" after a successful install, or a text starting with "COM Error" or "General
        /// Error" that describes the failure.
        /// </summary>
        public string InstantCer(string PKCS7)
        {
            CX509Enrollment objEnroll = null;
            string _result = "";
            objEnroll = new CX509Enrollment();
            try
            {
                objEnroll.Initialize(X509CertificateEnrollmentContext.ContextUser);
                // AllowUntrustedRoot lets the response be installed even when its chain ends at a
                // root the machine does not trust.
                objEnroll.InstallResponse(InstallResponseRestrictionFlags.AllowUntrustedRoot, PKCS7, EncodingType.XCN_CRYPT_STRING_BASE64_ANY, "");
                _result = "1";
                return _result;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // HResult is formatted as eight upper-case hex digits, so a negative HRESULT
                // appears as its unsigned 32-bit pattern.
                _result = string.Format("COM Error: {0}, HResult: 0x{1:X8}", ex.Message, ex.HResult);

                // For this one HResult, the code adds the CRYPT_E_NOT_FOUND label to the message.
                if (ex.HResult == -2146885628)
                {
                    _result += " (Cannot find object or property - CRYPT_E_NOT_FOUND)";
                }                
            }
            catch (Exception ex)
            {
                _result = string.Format("General Error: {0}", ex.Message);
            }
            finally
            {                
                // Runs on the success return as well as on both catch paths, so the COM reference
                // is released exactly once per call.
                if (objEnroll != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(objEnroll);
                    objEnroll = null;
                }
            }
            return _result;
        }


        /// <summary>
        /// Returns 1 when the TMS body is exactly "1", 0 for any other body, and -1 when the
        /// request or read throws.
        /// </summary>
        public int CheckSerialNumberOnTMS(string serialnumber)
        {
            try
            {
                // The serial is appended to the query string without URL-encoding, so it must not
                // contain characters such as & or #.
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(Config.linkTMS + "customers/getstatustmsnew?tokenid=" + serialnumber);
                request.KeepAlive = true;
                request.Method = "GET";


                using (StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    var str = reader.ReadToEnd();
                    if(str == "1") { return 1; }
                    else { return 0; }
                }

            }
            catch (System.Exception)
            {
               // HttpWebRequest throws WebException for non-success HTTP statuses, so server
               // errors land here along with network failures.
               return -1;              
            }

        }
    }
}
