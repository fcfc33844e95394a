/*
 * Generates a 2048-bit RSA key pair on a PKCS#11 token, builds a certificate request from it,
 * obtains a certificate from a remote service through MainConnect, and stores that certificate on
 * the token under the same CKA_ID as the keys. GenerateKeyPairV7 runs the whole flow inside one
 * logged-in read-write session and returns an integer status code. ImportCertificate and
 * ReadObjectSize are helpers it calls within that session. If the token path throws anything other
 * than a timeout, a web error or a PIN mismatch, it falls back to tokenHandle to build the request
 * and install the certificate. Each call stores its tax code, token serial and old certificate
 * serial on the instance, so one instance should not serve overlapping calls.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Net.Pkcs11Admin;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI41;
using Net.Pkcs11Interop.Tests;
using Net.Pkcs11Interop.Tests.HighLevelAPI;

namespace ElviZa
{
    public class GenerateKeyPairandImportCertV7
    {
        /// <summary>
        /// Used only in the fallback path of GenerateKeyPairV7, to create a request and install a
        /// certificate when on-token generation fails.
        /// </summary>
        private TokenHandle tokenHandle = new TokenHandle();

        /// <summary>
        /// Source characters for makeSecureString; its value is passed to every MainConnect built
        /// here.
        /// </summary>
        private string guideId = "00000000-0000-0000-0000-000000000000";

        /// <summary>
        /// Replaced on every successful key generation; it wraps the slot that generated the keys
        /// so the CSR is signed on that same slot.
        /// </summary>
        private Pkcs11Slot _pkcs11Slot;

        /// <summary>
        /// Holds the public key of the most recent pair; the CSR reads it to embed the public key.
        /// </summary>
        private Pkcs11KeyInfo _pubKeyInfo;

        private SecureString sec_pass = new SecureString();

        /// <summary>
        /// Assembly folder with a trailing backslash, so file names can be appended directly; the
        /// temporary certificate files are written here.
        /// </summary>
        private string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";

        private string LibVINADLL = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\GarrotiaDLL\\";

        private string oldSerialNumber = "";

        private string taxcodev7 = "";

        private string tokenserialv7 = "";

        private string uniqueIDV7 = "";

        public Timer myTimer = new Timer();

        /// <summary>
        /// Builds a new read-only SecureString from guideId, stores it in sec_pass and returns it;
        /// it is called every time a MainConnect is created.
        /// </summary>
        private SecureString makeSecureString()
        {
            sec_pass = new SecureString();
            Array.ForEach(guideId.ToArray(), sec_pass.AppendChar);
            // After this the string can no longer be changed, so callers cannot append to the
            // shared instance.
            sec_pass.MakeReadOnly();
            return sec_pass;
        }

        /// <summary>
        /// Resolved from the current working directory when the object is created, which can differ
        /// from the assembly folder held in directory.
        /// </summary>
        private string path = $"{System.IO.Directory.GetCurrentDirectory()}\\log.txt";
        /// <summary>
        /// Status codes: 0 empty or null password, 1 success, 2 certificate write failed, 3 wrong
        /// PIN, 5 timeout or web error, 6/9/10 service replied "0"/"1"/"2", 7 fallback request too
        /// short, 11 fallback failed.
        /// </summary>
        public int GenerateKeyPairV7(string tokenpassword, string librarydll, string companyname, string _taxcode, string _tokenserial, string _requestid, string pCertold, DnEntry[] dnEntriesInput = null)
        {
            int result = 0;
            taxcodev7 = _taxcode;
            tokenserialv7 = _tokenserial;
            oldSerialNumber = pCertold;
            // With no password the token is never opened and the method returns 0.
            if (tokenpassword != "" && tokenpassword != null)
            {
                // Loads the PKCS#11 module at librarydll; the using blocks dispose the session
                // before the library on every return path.
                using (IPkcs11Library pkcs11Library = Settings.Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Settings.Factories, librarydll, Settings.AppType))
                {
                    ISlot usableSlot = Helpers.GetUsableSlot(pkcs11Library);
                    // A read-write session is required because GenerateKeyPair and CreateObject
                    // both create persistent token objects.
                    using (ISession session = usableSlot.OpenSession(SessionType.ReadWrite))
                    {
                        try
                        {
                            // A wrong PIN throws here; the general catch detects it by the message
                            // text and returns 3 without trying the fallback.
                            session.Login(CKU.CKU_USER, tokenpassword);
                            // These 40 random bytes become the CKA_ID of the public key, the
                            // private key and later the certificate, which is what links the three
                            // objects on the token.
                            byte[] ckaid = session.GenerateRandom(40);
                            List<IObjectAttribute> pubKeyAttributes = new List<IObjectAttribute>();
                            // CKA_TOKEN true makes the key persist after the session ends;
                            // CKA_PRIVATE false lets the public key be read without logging in.
                            pubKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, value: true));
                            pubKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, value: false));
                            pubKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, companyname + "'s PublicKey"));
                            pubKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaid));
                            pubKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ENCRYPT, value: true));
                            pubKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VERIFY, value: true));
                            pubKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VERIFY_RECOVER, value: true));
                            pubKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_WRAP, value: true));
                            pubKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODULUS_BITS, 2048uL));
                            // The exponent bytes 01 00 01 are big-endian 65537.
                            pubKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PUBLIC_EXPONENT, new byte[3] { 1, 0, 1 }));
                            List<IObjectAttribute> privKeyAttributes = new List<IObjectAttribute>();
                            privKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, value: true));
                            privKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, value: true));
                            privKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, companyname + "'s PrivateKey"));
                            privKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaid));
                            // A sensitive private key cannot have its value read off the token; it
                            // can only be used through token operations such as signing.
                            privKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SENSITIVE, value: true));
                            privKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_DECRYPT, value: true));
                            privKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN, value: true));
                            privKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN_RECOVER, value: true));
                            privKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_UNWRAP, value: true));
                            IMechanism mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS_KEY_PAIR_GEN);
                            IObjectHandle publicKeyHandle = null;
                            IObjectHandle privateKeyHandle = null;
                            session.GenerateKeyPair(mechanism, pubKeyAttributes, privKeyAttributes, out publicKeyHandle, out privateKeyHandle);
                            Pkcs11KeyInfo privateKeyInfo = null;
                            // The indexes 0 to 4 used below depend on this order (private, class,
                            // key type, label, id); reordering this list means changing those
                            // indexes too.
                            List<ulong> attributes = new List<ulong>();
                            attributes.Add((ulong)CKA.CKA_PRIVATE);
                            attributes.Add((ulong)CKA.CKA_CLASS);
                            attributes.Add((ulong)CKA.CKA_KEY_TYPE);
                            attributes.Add((ulong)CKA.CKA_LABEL);
                            attributes.Add((ulong)CKA.CKA_ID);
                            List<IObjectAttribute> privateKeyAttributeValues = session.GetAttributeValue(privateKeyHandle, attributes);
                            // Null when the token cannot report the object size; Pkcs11KeyInfo is
                            // given that null as is.
                            ulong? objectSize = ReadObjectSize(session, privateKeyHandle);
                            // Combines the generation template with the values read back, so the
                            // label and ID reflect what the token actually stored.
                            privateKeyInfo = new Pkcs11KeyInfo(privateKeyHandle, privKeyAttributes, objectSize)
                            {
                                CkaPrivate = privateKeyAttributeValues[0].GetValueAsBool(),
                                CkaClass = privateKeyAttributeValues[1].GetValueAsUlong(),
                                CkaKeyType = privateKeyAttributeValues[2].GetValueAsUlong(),
                                CkaLabel = privateKeyAttributeValues[3].GetValueAsString(),
                                CkaId = privateKeyAttributeValues[4].GetValueAsByteArray()
                            };
                            _pubKeyInfo = new Pkcs11KeyInfo(publicKeyHandle, pubKeyAttributes, ReadObjectSize(session, publicKeyHandle));
                            string csrData = null;
                            byte[] _csrBytes = null;
                            if (dnEntriesInput == null)
                            {
                                dnEntriesInput = new DnEntry[1] { new DnEntry(new Net.Pkcs11Admin.Configuration.DnEntryDefinition
                                {
                                    Oid = "2.5.4.3",
                                    Name = "commonName",
                                    ValueType = Net.Pkcs11Admin.Configuration.DnEntryValueType.PrintableString
                                }, "6AEK347fw8vWE424") };
                            }
                            _pkcs11Slot = new Pkcs11Slot(usableSlot);
                            // Signs the request with the new private key using SHA-256; the
                            // encoded request comes back in _csrBytes.
                            _pkcs11Slot.GenerateCsr(privateKeyInfo, _pubKeyInfo, dnEntriesInput, HashAlgorithm.SHA256, out csrData, out _csrBytes);
                            // Base64 of the encoded request is what CreateCert receives as the
                            // PKCS#10 text.
                            string pkcs10 = Convert.ToBase64String(_csrBytes, 0, _csrBytes.Length);
                            MainConnect mainConnect = new MainConnect(makeSecureString(), Config.tokenIDlogin);
                            var type = "PKCS7";
                            // The reply is either a one-character status ("0", "1", "2") or the
                            // certificate data itself, so the status checks must run before any
                            // parsing.
                            string data = mainConnect.CreateCert(pkcs10, _requestid, _tokenserial, oldSerialNumber, type);
                            // These early returns skip session.Logout; only disposal of the
                            // session by the using block ends it.
                            if(data == "0")
                            {
                                mainConnect.AddLogGenCertError("Lỗi trong quá trình lấy PKCS7 từ CA", _taxcode, _tokenserial, "6", "APP Đại lý V4 - 2028", "9");
                                result = 6;
                                return result;
                            }
                            if (data == "1")
                            {
                                mainConnect.AddLogGenCertError("Lỗi trong quá trình kết nối CA và API", _taxcode, _tokenserial, "6", "APP Đại lý V4 - 2028", "9");
                                result = 9;
                                return result;
                            }
                            if (data == "2")
                            {
                                mainConnect.AddLogGenCertError("Lỗi không tìm thấy thông tin khách hàng trên API", _taxcode, _tokenserial, "6", "APP Đại lý V4 - 2028", "9");
                                result = 10;
                                return result;
                            }
                            byte[] bytesCert = null;
                            if (type == "PKCS7")
                            {
                                // The service reply is saved as a .p7b file so
                                // X509Certificate2Collection can import it from disk.
                                System.IO.File.WriteAllText(this.directory + "CertificationV4.p7b", data);
                                var certFileName = this.directory + "CertificationV4.p7b";
                                var certPwd = "12345678";
                                var certCollection = new X509Certificate2Collection();
                                certCollection.Import(certFileName, certPwd, X509KeyStorageFlags.PersistKeySet);
                                // Takes the first certificate in the collection; if the reply
                                // holds a chain, its order decides which certificate gets stored.
                                X509Certificate2 cert = new X509Certificate2(certCollection[0]);
                                System.IO.File.WriteAllBytes(this.directory + "NewCertificationV4.cer", cert.Export(X509ContentType.Cert));
                                // The exported DER certificate is read back from the .cer file,
                                // and those bytes are what get written to the token.
                                bytesCert = System.IO.File.ReadAllBytes(this.directory + "NewCertificationV4.cer");
                            }
                            else
                            {
                                // Here the reply would be treated as Base64 DER certificate bytes
                                // with no file round-trip.
                                bytesCert = Convert.FromBase64String(data);
                            }
                            // ImportCertificate returns false on any exception, whether from
                            // parsing the certificate or from the token, and that maps to status
                            // 2.
                            if (!ImportCertificate(session, bytesCert, ckaid, companyname))
                            {
                                new MainConnect(makeSecureString(), Config.tokenIDlogin).AddLogGenCertError("Lỗi ghi CTS vào Token bằng App", _taxcode, _tokenserial, "6", "APP Đại lý V4 - 2028", "9");
                                var pCertpath = this.directory + "NewCertificationV4.cer";
                                var pCertpath1 = this.directory + "CertificationV4.p7b";
                                // Both temporary files are deleted only when the .cer file exists,
                                // and the .p7b is removed along with it.
                                if (System.IO.File.Exists(pCertpath))
                                {
                                    System.IO.File.Delete(pCertpath);
                                    System.IO.File.Delete(pCertpath1);
                                }
                                session.Logout();
                                result = 2;
                                return result;
                            }
                            // After a successful write, DeleteErrorv2 is called for this request
                            // ID; this MainConnect is built without Config.tokenIDlogin.
                            new MainConnect(makeSecureString()).DeleteErrorv2(_requestid);
                            string pCertpath2 = this.directory + "NewCertificationV4.cer";
                            string pCertpath3 = this.directory + "CertificationV4.p7b";
                            if (System.IO.File.Exists(pCertpath2))
                            {
                                System.IO.File.Delete(pCertpath2);
                                System.IO.File.Delete(pCertpath3);
                            }
                            session.Logout();
                            result = 1;
                            return result;
                        }
                        catch (TimeoutException e)
                        {
                            // Timeouts and web errors are logged and return 5 without trying the
                            // fallback.
                            cGlobal.writeLog(e, path);
                            result = 5;
                            return result;
                        }
                        catch (System.Net.WebException e)
                        {
                            cGlobal.writeLog(e, path);
                            result = 5;
                            return result;
                        }
                        catch (Exception e)
                        {
                            cGlobal.writeLog(e, path);
                            // The PIN failure is recognised only by the exception message
                            // containing CKR_PIN_INCORRECT.
                            if (e.Message.Contains("CKR_PIN_INCORRECT"))
                            {
                                result = 3;
                                return result;
                            }
                            // Fallback: the request is built and installed through tokenHandle
                            // instead of through this PKCS#11 session.
                            try
                            {
                                MainConnect mainConnect = new MainConnect(makeSecureString(), Config.tokenIDlogin);
                                mainConnect.AddLogGenCertError("Lỗi không tạo được cặp khóa trên APP đại lý", _taxcode, _tokenserial, "6", "APP Đại lý V4 - 2028", "7");
                                string tokenType = mainConnect.GetTokenVersion(_tokenserial);
                                // tokenType comes from the service's answer for this token serial
                                // and picks how tokenHandle builds the request.
                                string p10 = tokenHandle.CreateRequest(tokenType);
                                // A request of 50 characters or fewer counts as a failed
                                // generation; a null result would throw here and end up as 11.
                                if (p10.Length <= 50)
                                {
                                    result = 7;
                                    return result;
                                }
                                // The certificate returned for the fallback request is also kept
                                // in uniqueIDV7.
                                string certificate = mainConnect.CreateCertforException(p10, _requestid, _tokenserial, pCertold);
                                uniqueIDV7 = certificate;
                                // Only the exact reply "1" from InstantCer counts as installed;
                                // anything else returns 2.
                                if (tokenHandle.InstantCer(certificate) != "1")
                                {
                                    result = 2;
                                    return result;
                                }
                                mainConnect.DeleteErrorv2(_requestid);
                                ModelError.Getlogmessage(1);
                                result = 1;
                                return result;
                            }
                            catch (Exception e2)
                            {
                                // Any failure inside the fallback is logged to file and to the
                                // service, then returned as 11.
                                cGlobal.writeLog(e2, path);
                                new MainConnect(makeSecureString(), Config.tokenIDlogin).AddLogGenCertError("Lỗi ứng dụng không thể tạo được cặp khóa ", _taxcode, _tokenserial, "6", "APP Đại lý V4 - 2028", "7");
                                result = 11;
                                return result;
                            }
                        }
                    }
                }
            }
            // Reached only when the password was null or empty, so result is still 0.
            return result;
        }

        /// <summary>
        /// Parses the certificate with BouncyCastle and creates a persistent, public, modifiable
        /// X.509 certificate object carrying the key pair's CKA_ID, so the token links it to those
        /// keys; returns true on success, false on any exception.
        /// </summary>
        private bool ImportCertificate(ISession session, byte[] fileContent, byte[] ckaid, string companyname)
        {
            try
            {
                Org.BouncyCastle.X509.X509Certificate x509Certificate = new X509CertificateParser().ReadCertificate(fileContent);
                List<IObjectAttribute> objectAttributes = new List<IObjectAttribute>();
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true));
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, false));
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODIFIABLE, true));
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, companyname + "'s SmartSign ID"));
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509));
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TRUSTED, false));
                // PKCS#11 expects the subject and issuer as DER-encoded names, so the parsed names
                // are encoded back to DER.
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SUBJECT, x509Certificate.SubjectDN.GetDerEncoded()));
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaid));
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ISSUER, x509Certificate.IssuerDN.GetDerEncoded()));
                // CKA_SERIAL_NUMBER holds the DER encoding of the INTEGER, not the raw serial
                // bytes, so the serial is wrapped in DerInteger first.
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SERIAL_NUMBER, new DerInteger(x509Certificate.SerialNumber).GetDerEncoded()));
                // CKA_VALUE holds the complete DER certificate.
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE, x509Certificate.GetEncoded()));
                session.CreateObject(objectAttributes);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the token's size for the object, or null if GetObjectSize throws, for example on
        /// tokens that do not support the query.
        /// </summary>
        private ulong? ReadObjectSize(ISession session, IObjectHandle objectHandle)
        {
            ulong? result = null;
            try
            {
                result = session.GetObjectSize(objectHandle);
                return result;
            }
            catch
            {
                return result;
            }
        }
    }
}
