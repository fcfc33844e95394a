/*
 * Writes a reissued certificate onto a PKCS#11 token that already holds its RSA private key.
 * ImportCertError logs in to the token and has CheckTime compare the PC clock with server time. It
 * then gets a PKCS#7 bundle, either from a JSON argument or from the server, and extracts one
 * certificate to a DER file next to the executable. ImportCertificate2 takes those bytes, finds
 * the matching private key and creates a certificate object beside it. The outcome is reported to
 * the server and returned as an integer code, and the working files are deleted afterward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using ElviZa;
using System.Web.Script.Serialization;
using System.Security;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ElviZa.Class;
using Net.Pkcs11Admin;
using Net.Pkcs11Admin.Configuration;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.Tests;
using Net.Pkcs11Interop.Tests.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.X509;
using Net.Pkcs11Interop.HighLevelAPI41;
using System.Windows.Forms;


namespace ElviZa
{
    public class ImportErrorCert
    {
        string guideId = "00000000-0000-0000-0000-000000000000";
        SecureString sec_pass = new SecureString();
        private Pkcs11Slot _pkcs11Slot;
        /// <summary>
        /// Folder of the running assembly with a trailing backslash; the .p7b and .cer working
        /// files are written to and deleted from here.
        /// </summary>
        string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
        string LibVINADLL = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\VinaDLL\";
        private string tokenserialv7;
        /// <summary>
        /// Filled by ImportCertError so the server error log entry carries the tax code and token
        /// serial of the current call.
        /// </summary>
        string taxcodev7 = "";
        /// <summary>
        /// The log file sits in the current working directory, which need not be the assembly
        /// folder used for the certificate files.
        /// </summary>
        string path = string.Format("{0}\\log.txt", Directory.GetCurrentDirectory());
        /// <summary>
        /// Rebuilds sec_pass from guideId on every call, replacing the previous instance, and seals
        /// it read-only before it is handed to a MainConnect.
        /// </summary>
        SecureString makeSecureString()
        {
            sec_pass = new SecureString();
            Array.ForEach(guideId.ToArray(), sec_pass.AppendChar);
            sec_pass.MakeReadOnly();
            return sec_pass;
        }
        /// <summary>
        /// Returns 24 on success, 15 when the clock check fails or is declined, 3 for a wrong PIN,
        /// and 16 for a failed write or any other exception.
        /// </summary>
        public int ImportCertError(string tokenpassword, string librarydll, string _taxcode, string _tokenserial, string _uniqueId, string _requestid, string pkcs7temp)
        {          
            taxcodev7 = _taxcode;       
            tokenserialv7 = _tokenserial;
            // Created outside the try, so a failure here is not turned into a return code.
            MainConnect mainConnect = new MainConnect(makeSecureString(), Config.tokenIDlogin);
            try
            {
                var factories = Settings.Factories;
                //load thu viện PKCS11Provider
                using (IPkcs11Library pkcs11Library = Settings.Factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, librarydll, Settings.AppType))
                {                  
                    ISlot slot = Helpers.GetUsableSlot(pkcs11Library);
                    using (ISession session = slot.OpenSession(SessionType.ReadWrite))
                    {
                        // Login comes before the clock check, so a wrong PIN throws here and
                        // becomes 3 before any prompt appears; the session also has to be logged
                        // in for ImportCertificate2 to see private key objects.
                        session.Login(CKU.CKU_USER, tokenpassword);
                        _pkcs11Slot = new Pkcs11Slot(slot);

                        // The import stops with 15 before any certificate file is written; the
                        // using blocks still close the session and unload the library.
                        if (!CheckTime())
                        {
                            return 15;
                        }
                        else
                        {
                            //decode pkcs7temp to p7b
                            string pkcs7;
                            // In mode 1 the bundle comes from pkcs7temp, parsed as JSON whose
                            // PKCS7 property holds it; otherwise pkcs7temp is ignored and the
                            // bundle is fetched from the server by unique id and request id.
                            if (GARROTIA_LOGIN.StyleofGen == 1)
                            {
                                var serializer = new JavaScriptSerializer();
                                CertInfo data = serializer.Deserialize<CertInfo>(pkcs7temp);
                                pkcs7 = data.PKCS7;
                                File.WriteAllText(directory + @"CertificationV4.p7b", pkcs7);
                                //lưu certification công khai
                                var pkcs7Path = directory + "CertificationV4.p7b";
                                var pfxpassword = "12345678";
                                X509Certificate2Collection collection = new X509Certificate2Collection();
                                // The p7b is loaded from disk into a collection so that one
                                // certificate can be picked out and re-exported as DER.
                                collection.Import(pkcs7Path, pfxpassword, X509KeyStorageFlags.PersistKeySet);
                                // In this branch the first certificate of the bundle is the one
                                // written to the token.
                                X509Certificate2 certificate = new X509Certificate2(collection[0]);
                                File.WriteAllBytes(directory + "NewCertificationV4.cer", certificate.Export(X509ContentType.Cert));
                            }
                            else
                            {
                                pkcs7 = mainConnect.GetErrorCertEnrollment(_uniqueId, _requestid);
                                File.WriteAllText(directory + @"CertificationV4.p7b", pkcs7);
                                //lưu certification công khai
                                var pkcs7Path = directory + "CertificationV4.p7b";
                                var pfxpassword = "12345678";
                                X509Certificate2Collection collection = new X509Certificate2Collection();
                                collection.Import(pkcs7Path, pfxpassword, X509KeyStorageFlags.PersistKeySet);
                                // Here index 2, the third entry, is taken, so the fetched bundle
                                // must hold at least three certificates or the indexer throws and
                                // the call returns 16.
                                X509Certificate2 certificate = new X509Certificate2(collection[2]);
                                File.WriteAllBytes(directory + "NewCertificationV4.cer", certificate.Export(X509ContentType.Cert));
                            }

                            var certfile = directory + "NewCertificationV4.cer";
                            // Both branches have just written this .cer, so reading it back yields
                            // the DER bytes ImportCertificate2 parses.
                            byte[] certificateBytes = File.ReadAllBytes(certfile);
                            if (ImportCertificate2(session, certificateBytes) == null)
                            {
                                // A null handle means the certificate did not reach the token, so
                                // a failure entry is logged on the server before cleanup.
                                mainConnect.AddLogGenCertError("Lỗi ghi CTS vào Token bằng App", taxcodev7, tokenserialv7, "6", "APP Đại lý", "9");

                                session.Logout();
                                var pubCert = directory + "NewCertificationV4.cer";
                                var pkcs7Cert = directory + "CertificationV4.p7b";
                                // File.Delete does not throw for a missing path, so removing the
                                // .p7b here is harmless even if it is already gone.
                                if (File.Exists(pubCert))
                                {
                                    File.Delete(pubCert);
                                    File.Delete(pkcs7Cert);
                                }
                                return 16;
                            }
                            else
                            {
                                //UPDATE TRẠNG THÁI
                                MainConnect mc = new MainConnect(makeSecureString());
                                // The request is marked approved on the server only after the
                                // certificate object was created.
                                mc.UpdateErrorApprove(_requestid, _uniqueId);
                                session.Logout();
                                var pubCert = directory + "NewCertificationV4.cer";
                                var pkcs7Cert = directory + "CertificationV4.p7b";
                                if (File.Exists(pubCert))
                                {
                                    File.Delete(pubCert);
                                    File.Delete(pkcs7Cert);
                                }
                                return 24;
                            }

                        }                      
                    }
                }
            }
            catch (Exception ex)
            {
                cGlobal.writeLog(ex, path);
                // Errors are told apart by message text: CKR_PIN_INCORRECT gives 3, and every
                // other exception, including file, parsing and server failures, gives 16.
                if (ex.Message.Contains("CKR_PIN_INCORRECT"))
                {
                    return 3;
                }
                else
                {
                    return 16;
                }
            }
        }
        /// <summary>
        /// Returns the new certificate object's handle, or null when any step throws, so a non-RSA
        /// key, a missing or ambiguous key and a rejected create all look the same to the caller.
        /// </summary>
        public static IObjectHandle ImportCertificate2(ISession session, byte[] certificate)
        {
            try
            {
                X509CertificateParser x509Parser = new X509CertificateParser();
                Org.BouncyCastle.X509.X509Certificate x509Cert = x509Parser.ReadCertificate(certificate);

                AsymmetricKeyParameter pubKey = x509Cert.GetPublicKey();
                // Only RSA is handled because the private key is located by modulus and public
                // exponent.
                if (!(pubKey is RsaKeyParameters))
                    throw new NotSupportedException("Chỉ hỗ trợ khóa RSA");
                RsaKeyParameters rsaPubKey = (RsaKeyParameters)pubKey;

                // Find private key matching given certificate
                List<IObjectAttribute> privKeySearchTemplate = new List<IObjectAttribute>();
                privKeySearchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY));
                privKeySearchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA));
                // ToByteArrayUnsigned drops the leading sign byte a BigInteger may carry, giving
                // the unsigned big-endian form stored on the token; for example, exponent 65537
                // becomes the bytes 01 00 01.
                privKeySearchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODULUS, rsaPubKey.Modulus.ToByteArrayUnsigned()));
                privKeySearchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PUBLIC_EXPONENT, rsaPubKey.Exponent.ToByteArrayUnsigned()));
                List<IObjectHandle> privKeys = session.FindAllObjects(privKeySearchTemplate);

                // Exactly one match is required; zero keys or several keys with this modulus both
                // abort.
                if (privKeys.Count != 1)
                    throw new Exception("Không tìm thấy khóa bí mật");
                IObjectHandle privKey = privKeys[0];

                // Read some important attributes of the given private key
                List<CKA> privKeyQueryAttributes = new List<CKA>();
                privKeyQueryAttributes.Add(CKA.CKA_LABEL);
                privKeyQueryAttributes.Add(CKA.CKA_ID);
                // Values come back in the order requested, so index 0 is the label and index 1 the
                // ID used below.
                List<IObjectAttribute> privKeyAttributes = session.GetAttributeValue(privKey, privKeyQueryAttributes);

                List<IObjectAttribute> certificateAttributes = new List<IObjectAttribute>();
                certificateAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
                certificateAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true));
                // Stored permanently on the token as a public object, readable without login.
                certificateAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, false));
                certificateAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODIFIABLE, true));
                certificateAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, privKeyAttributes[0].GetValueAsString()));
                certificateAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509));
                certificateAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TRUSTED, false));
                certificateAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SUBJECT, x509Cert.SubjectDN.GetDerEncoded()));
                // Giving the certificate the key's CKA_ID and label is what pairs the two objects
                // for software that finds a key through its certificate.
                certificateAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, privKeyAttributes[1].GetValueAsByteArray()));
                certificateAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ISSUER, x509Cert.IssuerDN.GetDerEncoded()));
                // The serial is stored as a full DER INTEGER, tag and length included, not as the
                // bare number.
                certificateAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SERIAL_NUMBER, new DerInteger(x509Cert.SerialNumber).GetDerEncoded()));
                certificateAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE, x509Cert.GetEncoded()));

                return session.CreateObject(certificateAttributes);
            }
            catch(Exception ex)
            {
                return null;
            }

        }

        /// <summary>
        /// Returns true when the time zone and clock already agree with server time or the user
        /// accepts the correction; a refusal or any error gives false.
        /// </summary>
        bool CheckTime()
        {
            try
            {
                SystemTime sysTime = new SystemTime();
                TimeZone localZone = TimeZone.CurrentTimeZone;
                DateTime serverNow = Util.GetTimeNow();
                DateTime localNow = DateTime.Now;
                // Any zone other than this standard name counts as wrong whatever the clock shows;
                // No is the default button, so pressing Enter declines.
                if (localZone.StandardName != "SE Asia Standard Time")
                {
                    if (MessageBox.Show("Thời gian trên máy của bạn không chính xác. Thời gian hiện tại là " + serverNow.ToString("dd-MM-yyyy HH:mm") + "(GMT+7). Bạn có muốn thay đổi?", "Thông báo", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.No)
                    {
                        return false;
                    }
                    else
                    {
                        // On Yes the zone is switched and the clock is set from server time, and
                        // the five-minute comparison is skipped.
                        sysTime.SetSystemTimeZone("SE Asia Standard Time", serverNow);
                        return true;
                    }
                }
                else if (localNow < serverNow.AddMinutes(-5) || localNow > serverNow.AddMinutes(5))
                {
                    // Reached only with the expected zone: with server time 10:00, a local clock
                    // from 09:55 to 10:05 passes, while 10:06 brings up this prompt.
                    if (MessageBox.Show("Thời gian trên máy của bạn không chính xác. Thời gian hiện tại là " + serverNow.ToString("dd-MM-yyyy HH:mm") + "(GMT+7). Bạn có muốn thay đổi?", "Thông báo", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.No)
                    {
                        return false;
                    }
                    else
                    {
                        // On Yes the local clock is overwritten with the server time.
                        sysTime.SetSystemDateTime(serverNow);
                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failure to fetch server time or to change the clock,
                // shows an error and returns false, which ImportCertError turns into 15.
                MessageBox.Show("Vui lòng chỉnh lại thời gian cho máy của bạn cho chính xác!", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

        }

    }
}
