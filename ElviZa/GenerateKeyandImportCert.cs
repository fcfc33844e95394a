/*
 * Generates an RSA key pair on a PKCS#11 token, has a server issue a certificate for it and stores
 * that certificate back on the token, returning a numeric result code to the caller.
 * GenerateKeyPairV4 builds a PKCS#10 request from the new keys and hands it to InsertCertforV4.
 * InsertCertforV4 submits the request and then waits in a DoEvents loop while a WinForms timer
 * fires WriteCertToTokenV4 to poll for the issued chain, until the chain arrives or about a minute
 * passes. That polling leaves NewCertificationV4.cer in the executable's folder, and
 * GenerateKeyPairV4 reads it and writes it to the token through ImportCertificate under the key
 * pair's CKA_ID. If key generation fails for a reason other than a wrong PIN, a second path asks
 * TokenHandle for a request and polls through WriteCertToToken instead. Both wait loops and both
 * handlers share exitFlag, alarmCounter, maxCounter, myTimer and Config.msgErrorCreateToken, so a
 * second flow started during a wait would reset the same counters.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.X509;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Admin;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI41;

using Microsoft.Win32;

namespace ElviZa
{
    public class GenerateKeyandImportCert
    {
        /// <summary>
        /// Used only by the fallback path in GenerateKeyPairV4 and by WriteCertToToken, to build a
        /// request and to install the returned chain.
        /// </summary>
        private TokenHandle tokenHandle = new TokenHandle();
        /// <summary>
        /// Folder of the running assembly with a trailing backslash; the .p7b and .cer files passed
        /// from the polling handler to GenerateKeyPairV4 live here, whatever the current working
        /// directory is.
        /// </summary>
        private string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\";
        private string LibVINADLL = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\VinaDLL\";
        //***********************

        private string guideId = "00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// Replaced on every makeSecureString call, so it only ever holds the most recent instance.
        /// </summary>
        private SecureString sec_pass = new SecureString();


        //For V4
        public String messageID = "";
        public string requestIDV4 = "";
        public string tokenserial = "";
        /// <summary>
        /// Passed to every GetCertEnrollment call in both polling handlers.
        /// </summary>
        public String oldSerialNumber = "";

        /// <summary>
        /// Copies of GenerateKeyPairV4's arguments; both timer handlers read them when logging a
        /// failed PKCS#7 download, since their own parameters do not carry them.
        /// </summary>
        public string taxcodev4 = "";
        public string tokenserialv4 = "";
        /// <summary>
        /// Holds the id RequestCert returned in the fallback path; WriteCertToToken polls with it
        /// and passes it to DeleteError.
        /// </summary>
        public string uniqueIDV4 = "";

        /// <summary>
        /// Log file for cGlobal.writeLog, resolved against the current working directory when the
        /// object is built, unlike directory, which follows the assembly location.
        /// </summary>
        private String path = string.Format("{0}\\log.txt", Directory.GetCurrentDirectory());

        /// <summary>
        /// Poll attempt count; both wait loops reset it to 1 before starting the timer, and the
        /// handlers stop polling once it reaches maxCounter.
        /// </summary>
        public int alarmCounter = 1;
        /// <summary>
        /// A WinForms timer raises Tick on the UI thread, which is why the wait loops call
        /// Application.DoEvents: without pumping messages the handler would never run and exitFlag
        /// would never become true.
        /// </summary>
        public System.Windows.Forms.Timer myTimer = new System.Windows.Forms.Timer();

        /// <summary>
        /// Set to 60000 / Interval after the timer starts; with the 2000 ms interval used here it
        /// is 30.
        /// </summary>
        public int maxCounter;

        /// <summary>
        /// Builds a new read-only SecureString from the characters of guideId for each MainConnect
        /// construction and also stores it in sec_pass.
        /// </summary>
        private SecureString makeSecureString()
        {
            sec_pass = new SecureString();
            Array.ForEach(this.guideId.ToArray(), sec_pass.AppendChar);
            sec_pass.MakeReadOnly();
            return sec_pass;
        }
        private Pkcs11Slot _pkcs11Slot;
        /// <summary>
        /// Public-key info from the last GenerateKeyPairV4 run, handed together with the
        /// private-key info to GenerateCsr.
        /// </summary>
        private Pkcs11KeyInfo _pubKeyInfo;
        /// <summary>
        /// Returns 0 when tokenpassword is null or empty, and nothing else is done. It returns 1
        /// when the certificate ends up on the token and 2 when it was issued but could not be
        /// stored. It returns 3 for a wrong PIN and 5 for a timeout or web error. Codes 6, 7 or 8
        /// are passed through from InsertCertforV4. The fallback path yields 1, 2, 7 or 11.
        /// </summary>
        public int GenerateKeyPairV4(string tokenpassword, string librarydll, string companyname, string _taxcode, string _tokenserial, string _requestid, string pCertSerialold)
        {
            int result = 0;//error

            requestIDV4 = _requestid;


            taxcodev4 = _taxcode;
            tokenserialv4 = _tokenserial;


            oldSerialNumber = pCertSerialold;
            if (!string.IsNullOrEmpty(tokenpassword))
            {
                // Loads the PKCS#11 module at librarydll using the factories and application type
                // from the Settings class; the using blocks dispose the session and library on
                // every return, including the paths that skip Logout.
                using (IPkcs11Library factories = Net.Pkcs11Interop.Tests.Settings.Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Net.Pkcs11Interop.Tests.Settings.Factories, librarydll, Net.Pkcs11Interop.Tests.Settings.AppType))
                {
                    ISlot Slot = Net.Pkcs11Interop.Tests.HighLevelAPI.Helpers.GetUsableSlot(factories);
                    using (ISession session = Slot.OpenSession(SessionType.ReadWrite))
                    {
                        try
                        {
                            session.Login(CKU.CKU_USER, tokenpassword);
                            // 40 random bytes from the token become the CKA_ID of the public key,
                            // the private key and later the certificate, which is what ties the
                            // three objects together on the token.
                            byte[] ckaid = session.GenerateRandom(40);
                            List<IObjectAttribute> pubKeyAttributes = new List<IObjectAttribute>();
                            pubKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true));
                            pubKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, false));
                            pubKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, companyname + "'s PublicKey"));
                            pubKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaid));
                            pubKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ENCRYPT, true));
                            pubKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VERIFY, true));
                            pubKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VERIFY_RECOVER, true));
                            pubKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_WRAP, true));
                            // RSA key of 2048 bits; the exponent bytes 01 00 01 read as the
                            // big-endian integer 65537.
                            pubKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODULUS_BITS, 2048));
                            pubKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PUBLIC_EXPONENT, new byte[]
								{
									1,
									0,
									1
								}));

                            List<IObjectAttribute> privKeyAttributes = new List<IObjectAttribute>();
                            privKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true));
                            privKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, true));
                            privKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, companyname + "'s PrivateKey"));
                            privKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaid));
                            // CKA_SENSITIVE marks the private key so its value cannot be read back
                            // out of the token.
                            privKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SENSITIVE, true));
                            privKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_DECRYPT, true));
                            privKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN, true));
                            privKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN_RECOVER, true));
                            privKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_UNWRAP, true));

                            IMechanism mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS_KEY_PAIR_GEN);
                            IObjectHandle publicKeyHandle = null;
                            IObjectHandle privateKeyHandle = null;
                            // Generates both keys in one call; a PKCS#11 error here, as at Login,
                            // is thrown into the generic catch, which starts the fallback path
                            // unless the message names CKR_PIN_INCORRECT.
                            session.GenerateKeyPair(mechanism, pubKeyAttributes, privKeyAttributes,
                                    out publicKeyHandle, out privateKeyHandle);

                            Pkcs11KeyInfo privateKeyInfo = null;

                            List<ulong> attributes = new List<ulong>();

                            // The order of this list fixes the indexes read below: 0 private flag,
                            // 1 class, 2 key type, 3 label, 4 id; reordering one without the other
                            // reads the wrong attribute.
                            attributes.Add((ulong)CKA.CKA_PRIVATE);
                            attributes.Add((ulong)CKA.CKA_CLASS);
                            attributes.Add((ulong)CKA.CKA_KEY_TYPE);
                            attributes.Add((ulong)CKA.CKA_LABEL);
                            attributes.Add((ulong)CKA.CKA_ID);


                            List<IObjectAttribute> privateKeyAttributeValues = session.GetAttributeValue(privateKeyHandle, attributes);
                            // Null when the token does not report an object size.
                            ulong? objectSize = ReadObjectSize(session, privateKeyHandle);

                            privateKeyInfo = new Pkcs11KeyInfo(privateKeyHandle, privKeyAttributes, objectSize)
                            {
                                CkaPrivate = privateKeyAttributeValues[0].GetValueAsBool(),
                                CkaClass = privateKeyAttributeValues[1].GetValueAsUlong(),
                                CkaKeyType = privateKeyAttributeValues[2].GetValueAsUlong(),
                                CkaLabel = privateKeyAttributeValues[3].GetValueAsString(),
                                CkaId = privateKeyAttributeValues[4].GetValueAsByteArray()
                            };
                            // The public key info is built only from the template and size,
                            // without reading attributes back from the token.
                            _pubKeyInfo = new Pkcs11KeyInfo(publicKeyHandle, pubKeyAttributes, ReadObjectSize(session, publicKeyHandle));


                            //PKCS10
                            string subject = null;
                            byte[] csr = null;
                            DnEntry[] _entries;
                            DnEntry entry = new DnEntry(new Net.Pkcs11Admin.Configuration.DnEntryDefinition()
                            {

                                Oid = "2.5.4.3",
                                Name = "commonName",
                                ValueType = Net.Pkcs11Admin.Configuration.DnEntryValueType.PrintableString
                            },
                            "6AEK347fw8vWE424");
                            _entries = new DnEntry[1];
                            _entries[0] = entry;
                            _pkcs11Slot = new Pkcs11Slot(Slot);
                            // Signs the request with the private key on the token using SHA-256
                            // and returns its DER encoding in csr, which is then Base64-encoded
                            // for upload.
                            _pkcs11Slot.GenerateCsr(privateKeyInfo, _pubKeyInfo, _entries, Net.Pkcs11Admin.HashAlgorithm.SHA256, out subject, out csr);
                            string pkcs10 = System.Convert.ToBase64String(csr, 0, csr.Length);

                            //Gửi PKCS10 lên server

                            int resultCode = this.InsertCertforV4(pkcs10, taxcodev4, tokenserialv4, _requestid);
                            // InsertCertforV4 only returns 0, 6, 7 or 8, so the else branch runs
                            // only for 0, which it returns only when NewCertificationV4.cer
                            // exists.
                            if (resultCode == 6 || resultCode == 7 || resultCode == 8)
                            {
                                return resultCode;
                                // return 6 : Lỗi không tạo được PKCS10 trên client
                                // return 7 : Lỗi Khong tao Duoc PKCS10 V4
                                // return 8 : Lỗi Failed to create request
                            }
                            else
                            {
                                //Neu upload thanh cong thi ghi cts vao token
                                string filepath = directory + @"NewCertificationV4.cer";
                                string filename = Path.GetFileName(filepath);
                                // The file is present here because InsertCertforV4 returns 8 when
                                // it is missing.
                                byte[] fileContent = File.ReadAllBytes(filepath);


                                // The certificate is written with the same ckaid as the key pair
                                // generated above, in the session that is still logged in.
                                if (this.ImportCertificate(session, filename, fileContent, ckaid, companyname) == false)
                                {
                                    //Ajust ghi log loi Lỗi ghi CTS vào Token
                                    MainConnect wbconnect = new MainConnect(makeSecureString(), Config.tokenIDlogin);
                                    wbconnect.AddLogGenCertError("Lỗi ghi CTS vào Token bằng App", _taxcode, _tokenserial, "6", "APP Đại lý V4 - 2025", "9");
                                    string newCertFile = directory + @"NewCertificationV4.cer";
                                    string p7bFile = directory + @"CertificationV4.p7b";
                                    // The .p7b is deleted only inside this check; removing the
                                    // .cer on both outcomes matters because a leftover one would
                                    // make InsertCertforV4's existence check pass on a later run.
                                    if (File.Exists(newCertFile))
                                    {
                                        File.Delete(newCertFile);
                                        File.Delete(p7bFile);
                                    }
                                    session.Logout();
                                    result = 2;
                                    return result;
                                    // return 2: Lỗi ghi CTS vào Token bằng App
                                }
                                else
                                {
                                    //Xóa log lỗi cũ trước khi update Log mới
                                    new MainConnect(makeSecureString()).DeleteError(_requestid, messageID); //tức là đã thành công            
                                    string newCertFile = directory + @"NewCertificationV4.cer";
                                    string p7bFile = directory + @"CertificationV4.p7b";
                                    if (File.Exists(newCertFile))
                                    {
                                        File.Delete(newCertFile);
                                        File.Delete(p7bFile);
                                    }

                                    session.Logout();
                                    // messageID is the id InsertCertforV4 stored from RequestCert,
                                    // which the DeleteError call above pairs with the request id.
                                    result = 1;
                                    return result;
                                    // return 1: Cấp CTS thành công
                                }
                            }

                        }
                        catch (TimeoutException exe)
                        {
                            // A timeout or WebException from any step in the try block returns 5
                            // without starting the fallback.
                            cGlobal.writeLog(exe, path);
                            result = 5;
                            return result;
                        }
                        catch (WebException exe)
                        {
                            cGlobal.writeLog(exe, path);
                            result = 5;
                            return result;
                        }
                        catch (Exception exe)
                        {
                            string msg = exe.Message;
                            cGlobal.writeLog(exe, path);
                            // When the exception message contains the PKCS#11 code
                            // CKR_PIN_INCORRECT, returns 3 without trying the fallback.
                            if (msg.Contains("CKR_PIN_INCORRECT"))
                            {
                                result = 3;
                                return result;  // return 3: sai mã PIN
                            }

                            // Fallback: after logging the key-generation failure, asks the server
                            // for the token's version and has TokenHandle build a request for it.
                            // If that request is longer than 50 characters, it submits the request
                            // and waits for WriteCertToToken to fetch and install the result.
                            try
                            {
                                MainConnect wbconnect = new MainConnect(makeSecureString(), Config.tokenIDlogin);
                                wbconnect.AddLogGenCertError("Lỗi không tạo được cặp khóa trên APP đại lý ", _taxcode, _tokenserial, "6", "APP Đại lý V4 - 2025", "7");
                                string tokenversion = wbconnect.GetTokenVersion(tokenserialv4);
                                string p10 = tokenHandle.CreateRequest(tokenversion);
                                if (p10.Length > 50)
                                {
                                    string idcer = wbconnect.RequestCert(p10, requestIDV4, tokenserialv4);
                                    uniqueIDV4 = idcer;
                                    Config.msgErrorCreateToken = "";
                                    alarmCounter = 1;
                                    exitFlag = false;
                                    // WriteCertToToken is attached here and detached after the
                                    // wait, so the shared timer does not keep this handler for
                                    // later runs.
                                    myTimer.Tick += new EventHandler(WriteCertToToken);
                                    myTimer.Interval = 2000;
                                    myTimer.Start();
                                    // Computed after Start but before the first Tick can run,
                                    // since Tick is only raised once the loop below pumps
                                    // messages: 60000 / 2000 = 30.
                                    maxCounter = (60 * 1000) / myTimer.Interval;
                                    // Loop that pumps Windows messages until exitFlag becomes
                                    // true, which only the tick handler sets, either on receiving
                                    // the chain or when alarmCounter reaches maxCounter.
                                    while (exitFlag == false)
                                    {
                                        System.Windows.Forms.Application.DoEvents();
                                    }
                                    myTimer.Tick -= WriteCertToToken;
                                }
                                // 7 when the request was too short; otherwise 1 when
                                // WriteCertToToken left msgErrorCreateToken empty, and 2 when it
                                // left an error text after a timeout, a failed install or an
                                // exception.
                                result = p10.Length <= 50 ? 7 : Config.msgErrorCreateToken == "" ? 1 : 2;
                                return result;
                            }
                            catch (Exception ex)
                            {
                                // Any exception inside the fallback is logged locally and to the
                                // server and returns 11.
                                cGlobal.writeLog(ex, path);
                                MainConnect wbconnect = new MainConnect(makeSecureString(), Config.tokenIDlogin);
                                wbconnect.AddLogGenCertError("Lỗi ứng dụng không thể tạo được cặp khóa ", _taxcode, _tokenserial, "6", "APP Đại lý V4 - 2025", "7");
                                result = 11;
                                return result;
                            }
                        }
                    } //end use session session
                }  // end using factorries
            }
            // Reached only when tokenpassword is null or empty, since every path inside the using
            // blocks returns.
            return result;   //0: Gia tri khoi tao
        }

        /// <summary>
        /// Submits a Base64 PKCS#10 and waits up to about a minute for the issued chain. Returns 6
        /// for the "-1" marker and 7 for a request of 50 characters or fewer. Returns 8 when the
        /// server answers "0" or no certificate file appears. Returns 0 when NewCertificationV4.cer
        /// exists after the wait.
        /// </summary>
        public int InsertCertforV4(string PKCS10, string _taxCode, string _tokenSerial, string _requestId)
        {
            int result = 0;
            MainConnect wbconnect = new MainConnect(makeSecureString(), Config.tokenIDlogin);


            if (PKCS10 == "-1")
            {
                wbconnect.AddLogGenCertError("Lỗi không tạo được PKCS10 bằng App", _taxCode, _tokenSerial, "3", "APP Đại lý V4 - 2025", "7");
                result = 6;
                return result;  // return 6: Loi khong tao Duoc PKCS10 tren client
            }
            if (PKCS10.Length <= 50)
            {
                wbconnect.AddLogGenCertError("Lỗi không tạo được PKCS10 bằng App", _taxCode, _tokenSerial, "3", "APP Đại lý V4 - 2025", "7");
                result = 7;
                return result;  // return 7 : Lỗi không tạo được PKCS10 trên token
            }
            if (PKCS10.Length > 50)
            {   //ghi CTS vào Token

                // A reply other than "0" is kept as messageID, the id used both by the polling and
                // by GenerateKeyPairV4's DeleteError call.
                string status = wbconnect.RequestCert(PKCS10, _requestId, _tokenSerial);

                if (status != "0")
                {
                    messageID = status;
                }
                else
                {
                    result = 8;
                    return result;  // return 8: Loi trong qua trinh tao request
                }

                tokenserial = _tokenSerial;


                Config.msgErrorCreateToken = "";
                alarmCounter = 1;
                exitFlag = false;
                // Kept in a local so the same delegate instance can be removed after the wait; it
                // captures the caller's request id and serial along with messageID.
                EventHandler tick = (s, e) => WriteCertToTokenV4WithRequestId(s, e, messageID, _requestId, _tokenSerial);
                myTimer.Tick += tick;
                myTimer.Interval = 2000;
                myTimer.Start();
                // 30 with a 2000 ms interval; WriteCertToTokenV4 turns that into at most 29 server
                // requests.
                maxCounter = (60 * 1000) / myTimer.Interval;
                while (exitFlag == false)
                {
                    System.Windows.Forms.Application.DoEvents();
                }
                myTimer.Tick -= tick;
                // The polling reports success only by writing this file, so its presence decides
                // between 0 and 8.
                if (!File.Exists(directory + @"NewCertificationV4.cer"))
                {
                    result = 8;
                    return result;  // return 8: the CA's certificate did not come
                }
                return result;
            }
            // return 0: Gia tri khoi tao
            return result;
        }


        /// <summary>
        /// Adapter with the timer's Tick signature that forwards the captured ids.
        /// </summary>
        public void WriteCertToTokenV4WithRequestId(object myObject, EventArgs myEventArgs, string messageID, string _reqestID, string tokenserial)
        {
            WriteCertToTokenV4(messageID, _reqestID, tokenserial);
        }

        /// <summary>
        /// One poll: stops the timer, calls GetCertEnrollment, then either re-arms the timer for
        /// another try or saves the chain and sets exitFlag. Trace with maxCounter 30: alarmCounter
        /// starts at 1 and each failed poll adds 1 and re-arms. The poll that raises it to 30 logs
        /// the error and shows a message box. The next tick sees 30 &gt;= 30 and sets exitFlag.
        /// </summary>
        public void WriteCertToTokenV4(string messageId, string _requestID, string tokenserial)
        {
            // Stopped first so no further Tick is raised while this call runs; each branch that
            // wants another poll re-enables it.
            myTimer.Stop();
            if ((alarmCounter >= maxCounter) || (exitFlag == true))
            {
                exitFlag = true;
                return;
            }
            else
            {
                try
                {
                    MainConnect wbconnect = new MainConnect(makeSecureString(), Config.tokenIDlogin);
                    string p7bnew = wbconnect.GetCertEnrollment(messageId, _requestID, tokenserial, oldSerialNumber);

                    // The server uses "0" to "3" as status codes; any other reply is taken as the
                    // PKCS#7 content itself.
                    switch (p7bnew)
                    {
                        case "0":
                            Config.msgErrorCreateToken = "Xác thực không thành công.";
                            break;
                        case "1":
                            Config.msgErrorCreateToken = "Yêu cầu cấp chứng thư số đã được tạo trên hệ thống. Vui lòng chờ CA trả kết quả và thử lại sau.";
                            break;
                        case "2":
                            Config.msgErrorCreateToken = "CTS do CA trả về bị lỗi.";
                            break;
                        case "3":
                            Config.msgErrorCreateToken = "Không tìm thấy yêu cầu cấp chứng thư số trên hệ thống.";
                            break;
                        default:
                            Config.msgErrorCreateToken = "";
                            break;
                    }
                    if (Config.msgErrorCreateToken != "")
                    {
                        alarmCounter += 1;
                        myTimer.Enabled = true;
                        // exitFlag is still false here, having been checked above and not changed
                        // since, so the condition reduces to alarmCounter having reached
                        // maxCounter.
                        if (((alarmCounter >= maxCounter) || (exitFlag == true)) && Config.msgErrorCreateToken != "")
                        {
                            wbconnect.AddLogGenCertError("Lỗi không nhận được PKCS7", taxcodev4, tokenserialv4, "5", "APP Đại lý V4 - 2025", "8");
                            MessageBox.Show(Config.msgErrorCreateToken, "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    else
                    {
                        // Setting exitFlag ends the wait loop, and alarmCounter at maxCounter
                        // makes any later tick return at once; the timer is left stopped.
                        exitFlag = true;
                        alarmCounter = maxCounter;
                        File.WriteAllText(directory + @"CertificationV4.p7b", p7bnew);

                        string fullchainfile = directory + @"CertificationV4.p7b";
                        string passwpk = "12345678";
                        //Import File P7B , then reroute to get only leaf CTS(PTCG)
                        X509Certificate2Collection objX509Certificates = new X509Certificate2Collection();
                        // Imports every certificate in the saved .p7b into the collection.
                        objX509Certificates.Import(fullchainfile, passwpk, X509KeyStorageFlags.PersistKeySet);
                        // Takes the third certificate in the order Import returns them. With fewer
                        // than three, the indexer throws and the catch below re-arms the timer.
                        // exitFlag is already true, so the next tick ends the wait, and
                        // InsertCertforV4 returns 8 because no .cer was written.
                        X509Certificate2 newobjX509Certificate2 = new X509Certificate2(objX509Certificates[2]);
                        // Written as DER (X509ContentType.Cert) for GenerateKeyPairV4 to read and
                        // pass to ImportCertificate.
                        File.WriteAllBytes(directory + @"NewCertificationV4.cer", newobjX509Certificate2.Export(X509ContentType.Cert));
                    }
                }
                catch (Exception exe)
                {
                    // Any exception counts as a failed attempt: it shows a message box and re-arms
                    // the timer, without the server-side log the status branch writes.
                    cGlobal.writeLog(exe, path);
                    alarmCounter += 1;
                    MessageBox.Show("Lỗi trong quá trình ghi CTS vào Token", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    myTimer.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Creates a public X.509 certificate object on the token from the bytes in fileContent,
        /// returning false instead of throwing when either parsing or CreateObject fails.
        /// </summary>
        public bool ImportCertificate(ISession session, string fileName, byte[] fileContent, byte[] ckaid, string companyname)
        {
            try
            {
                Org.BouncyCastle.X509.X509Certificate cert = new X509CertificateParser().ReadCertificate(fileContent);
                List<IObjectAttribute> objectAttributes = new List<IObjectAttribute>();
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true));
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, false));
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODIFIABLE, true));
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, companyname + "'s SmartSign ID"));
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509));
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TRUSTED, false));
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SUBJECT, cert.SubjectDN.GetDerEncoded()));
                // Matches the key pair's CKA_ID, the usual PKCS#11 link between a certificate and
                // its keys.
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaid));
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ISSUER, cert.IssuerDN.GetDerEncoded()));
                // CKA_SERIAL_NUMBER holds the DER encoding of the INTEGER, not the bare number
                // bytes.
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SERIAL_NUMBER, new DerInteger(cert.SerialNumber).GetDerEncoded()));
                objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE, cert.GetEncoded()));

                session.CreateObject(objectAttributes);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Returns null when the token rejects C_GetObjectSize, which the standard permits; callers
        /// pass the null on to Pkcs11KeyInfo.
        /// </summary>
        public ulong? ReadObjectSize(ISession session, IObjectHandle objectHandle)
        {
            ulong? result = null;
            try
            {
                result = session.GetObjectSize(objectHandle);
            }
            catch
            {
                // It is legal to return oretically empty OBJECTSIZE
                // http://docs.oasis-open.org/pkcs11/pkcs11-base/v2.40/pkcs11-base-v2.40.html#_Toc416960403
            }
            return result;
        }

        /// <summary>
        /// Shared by both wait loops and both tick handlers: set false before the timer starts, set
        /// true only by a handler, and read by the loops to stop pumping messages.
        /// </summary>
        public bool exitFlag;
        /// <summary>
        /// Poll handler for the fallback path, with the same counter logic as WriteCertToTokenV4
        /// (at most 29 requests with maxCounter 30). It takes its ids from uniqueIDV4, requestIDV4
        /// and tokenserialv4 and installs the chain through TokenHandle instead of writing files.
        /// </summary>
        private void WriteCertToToken(object myObject, EventArgs myEventArgs)
        {
            myTimer.Stop();
            if ((alarmCounter >= maxCounter) || (exitFlag == true))
            {
                exitFlag = true;
                return;
            }
            else
            {
                try
                {
                    MainConnect wbconnect = new MainConnect(makeSecureString(), Config.tokenIDlogin);
                    string p7bnew = wbconnect.GetCertEnrollment(uniqueIDV4, requestIDV4, tokenserialv4, oldSerialNumber);
                    switch (p7bnew)
                    {
                        case "0":
                            // Status replies map to ModelError entries 32 to 35, whose texts match
                            // the strings WriteCertToTokenV4 sets directly.
                            Config.msgErrorCreateToken = ModelError.GetDetailMessage(32);
                            break;
                        case "1":
                            Config.msgErrorCreateToken = ModelError.GetDetailMessage(33);
                            break;
                        case "2":
                            Config.msgErrorCreateToken = ModelError.GetDetailMessage(34);
                            break;
                        case "3":
                            Config.msgErrorCreateToken = ModelError.GetDetailMessage(35);
                            break;
                        default:
                            Config.msgErrorCreateToken = "";
                            break;
                    }
                    if (Config.msgErrorCreateToken != "")
                    {
                        alarmCounter += 1;
                        myTimer.Enabled = true;
                        if (((alarmCounter >= maxCounter) || (exitFlag == true)) && Config.msgErrorCreateToken != "")
                        {
                            wbconnect.AddLogGenCertError("Lỗi không nhận được PKCS7", taxcodev4, tokenserialv4, "5", "APP Đại lý V4 - 2025", "8");
                            MessageBox.Show(Config.msgErrorCreateToken, "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    else
                    {
                        exitFlag = true;
                        alarmCounter = maxCounter;
                        // An empty reply logs a write failure and sets message 5, "1" clears the
                        // server error and shows message 1, and anything else sets message 36.
                        // Only "1" leaves msgErrorCreateToken empty, which GenerateKeyPairV4 turns
                        // into result 1.
                        var writetoTokenResult = tokenHandle.InstantCer(p7bnew);
                        if (writetoTokenResult == "")   //failed to ins tall
                        {
                            wbconnect.AddLogGenCertError("Lỗi ghi CTS vào Token bằng App", taxcodev4, tokenserialv4, "6", "APP Đại lý V4 - 2025", "9");
                            Config.msgErrorCreateToken = ModelError.GetDetailMessage(5);
                        }
                        else if (writetoTokenResult == "1") //install successfully
                        {
                            wbconnect.DeleteError(requestIDV4, uniqueIDV4);//tức là đã thành công    
                            ModelError.Getlogmessage(1);
                        }
                        else
                        {
                            Config.msgErrorCreateToken = ModelError.GetDetailMessage(36);
                        }
                    }

                }
                catch (Exception exe)
                {
                    cGlobal.writeLog(exe, path);
                    // Message 5 stays set unless a later poll succeeds, so an exception on the
                    // last attempt yields result 2; if exitFlag was already true, the next tick
                    // ends the wait.
                    Config.msgErrorCreateToken = ModelError.GetDetailMessage(5);
                    alarmCounter += 1;
                    myTimer.Enabled = true;
                }
            }

        }

    }
}
