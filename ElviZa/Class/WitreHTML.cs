/*
 * Generates two local HTML pages whose script drives the Windows certificate-enrollment ActiveX
 * objects. One page creates a key and a PKCS#10 request through a named CSP; the other installs a
 * PKCS#7 response. Each public method replaces placeholder words in a fixed template with values
 * passed through EscapeJsString, then writes the page into the current directory. The script runs
 * on window load and reports its outcome only through a text file beside the page: for PKCS#10,
 * the request text or an empty line; for PKCS#7, a 1 or a 0.
 */
using System;

namespace ElviZa.Class
{
    public class WitreHTML
    {
        /// <summary>
        /// Turns any string into text that can sit between single or double quotes in a JavaScript
        /// literal and read back as the same value. Each character is handled on its own, so the
        /// output differs from the input only by the escapes added. For example, the path
        /// C:\Tools\PKCS10.txt becomes C:\\Tools\\PKCS10.txt, which the script engine reads back
        /// with single backslashes.
        /// </summary>
        private static string EscapeJsString(string value)
        {
            // A null input yields an empty literal instead of throwing, so a null provider name or
            // PKCS#7 leaves the quotes empty in the page.
            if (value == null) return "";
            // Capacity starts at the input length because escapes only lengthen the result; the
            // builder grows as needed.
            var sb = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    // Doubling each backslash keeps it from combining with the following character
                    // into an escape sequence.
                    case '\\': sb.Append("\\\\"); break;
                    // Both quote kinds are escaped, so the result fits inside either quoting
                    // style; the templates here use single quotes.
                    case '\'': sb.Append("\\'"); break;
                    case '"': sb.Append("\\\""); break;
                    // A raw line break would end a JavaScript string literal with a syntax error,
                    // so it becomes a two-character escape.
                    case '\r': sb.Append("\\r"); break;
                    case '\n': sb.Append("\\n"); break;
                    // Angle brackets and the ampersand become hex escapes. The script still reads
                    // them as the same characters, but the HTML parser never sees a sequence such
                    // as </script> that would end the surrounding script element early.
                    case '<': sb.Append("\\x3C"); break;
                    case '>': sb.Append("\\x3E"); break;
                    case '&': sb.Append("\\x26"); break;
                    // Older script engines treat U+2028 and U+2029 as line terminators inside
                    // string literals, so they are written as escapes too.
                    case '\u2028': sb.Append("\\u2028"); break;
                    case '\u2029': sb.Append("\\u2029"); break;
                    default:
                        if (c < ' ') sb.AppendFormat("\\u{0:X4}", (int)c); else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds PKCS10.html in the current directory for the CSP named by providerName. When
        /// loaded in a host that allows ActiveX, the page first empties PKCS10.txt. It then creates
        /// a new 2048-bit private key with that provider name, builds a PKCS#10 request with a
        /// fixed subject from the key, and writes the encoded request to PKCS10.txt. If any step
        /// throws, the catch block rewrites the file with an empty line, so an empty file after
        /// loading means no request was produced.
        /// </summary>
        public void CreatePKCS10HTML(string providerName)
        {
            // The current directory is read twice, here for the page and below for the text file,
            // so both files land in one directory as long as it does not change in between.
            string currentActiveDirectory = System.IO.Directory.GetCurrentDirectory();
            
            // This full path of the result file is embedded in the page's script as the file it
            // writes.
            string txtFile = System.IO.Directory.GetCurrentDirectory() + "\\PKCS10.txt";

            // The template holds two placeholder words that are replaced below. strProviderName is
            // the CSP name given to both the CSP information object and the private key; txtFile
            // is the target of all three file writes. The script's CreateObject helper asks the
            // class-factory object element for X509Enrollment names and falls back to new
            // ActiveXObject if that throws, or for any other name. Doubled quotes inside the
            // verbatim string become single double quotes in the page's font style.
            string content = @"<html>
                            <head>
                                <title>ValvaVel - Tạo chứng thư số</title>
                                <meta http-equiv='Content-Type' content='text/html; charset=utf-8' />
                                <script type='text/javascript'>
                                    window.objectLoadFailure = false;
                                    function CreateObject(name) {
                                        if (name.match(/X509Enrollment/i)) {
                                            try {
                                                var objCertEnrollClassFactory = document.getElementById('objCertEnrollClassFactory');
                                                return objCertEnrollClassFactory.CreateObject(name);
                                            }
                                            catch (e) {
                                            }
                                        }
                                        return new ActiveXObject(name);
                                    }
                                    function CreateRequest() {
                                        try {
                                            var pdffile = 'txtFile';
                                            var fso = new ActiveXObject('Scripting.FileSystemObject');
                                            var s = fso.CreateTextFile(pdffile, true);
                                            s.WriteLine('');
                                            s.Close();
                                            var objCSP = CreateObject('X509Enrollment.CCspInformation');
                                            var objCSPs = CreateObject('X509Enrollment.CCspInformations');
                                            var objPrivateKey = CreateObject('X509Enrollment.CX509PrivateKey');
                                            var objRequest = CreateObject('X509Enrollment.CX509CertificateRequestPkcs10')
                                            var objObjectIds = CreateObject('X509Enrollment.CObjectIds');
                                            var objObjectId = CreateObject('X509Enrollment.CObjectId');
                                            var objX509ExtensionEnhancedKeyUsage = CreateObject('X509Enrollment.CX509ExtensionEnhancedKeyUsage');
                                            var objExtensionTemplate = CreateObject('X509Enrollment.CX509ExtensionTemplate');
                                            var objDn = CreateObject('X509Enrollment.CX500DistinguishedName');
                                            var objEnroll = CreateObject('X509Enrollment.CX509Enrollment');
                                            var objExtensionKeyUsage = CreateObject('X509Enrollment.CX509ExtensionKeyUsage');
                                            var version = 'strProviderName';
                                            objCSP.InitializeFromName(version);
                                            objCSPs.Add(objCSP);
                                            objPrivateKey.Length = 2048;
                                            objPrivateKey.KeySpec = 1;
                                            objPrivateKey.ExportPolicy = 1;
                                            objPrivateKey.Existing = false;
                                            objPrivateKey.ProviderName = version;
                                            objPrivateKey.ProviderType = 75;
                                            objRequest.InitializeFromPrivateKey(1, objPrivateKey, '');
                                            var X500DistinguishedName = CreateObject('X509Enrollment.CX500DistinguishedName')
                                            X500DistinguishedName.Encode('CN=6AEK347fw8vWE424', 0)
                                            objRequest.Subject = X500DistinguishedName;
                                            objRequest.SmimeCapabilities = true;
                                            objEnroll.InitializeFromRequest(objRequest);
                                            var pkcs10 = objEnroll.CreateRequest(3);
                                            var pdffile = 'txtFile';
                                            var fso = new ActiveXObject('Scripting.FileSystemObject');
                                            var s = fso.CreateTextFile(pdffile, true);
                                            s.WriteLine(pkcs10);
                                            s.Close();
                                        }
                                        catch (ex) {
                                            var pdffile = 'txtFile';
                                            var fso = new ActiveXObject('Scripting.FileSystemObject');
                                            var s = fso.CreateTextFile(pdffile, true);
                                            s.WriteLine('');
                                            s.Close();
                                        }
                                    }
                                </script>
                                <script type='text/javascript' for='window' event='onload'>
                                    CreateRequest();
                                </script>
                            </head>

                            <body style='font-family: ""Times New Roman""'>
                                <object id='objCertEnrollClassFactory' classid='clsid:884e2049-217d-11da-b2a4-000e7bbb2b09'></object>
                                <table border='0' cellspacing='0' cellpadding='0'
                                    style='width:auto;margin: auto; display: flex;justify-content:center;align-items: center;text-align: center;'>
                                    <tbody>
                                        <tr>
                                            <td>
                                                <div style='margin: auto;min-width:240px; border: 5px solid #ff8000; padding:10px;'>
                                                    <div style='border-style:solid;border-width:thin;border-color:#dadce0;border-radius:8px;padding:20px'
                                                        align='center'>
                                                        <div> <img src='http://logo-host.example/images/logo.png'></div>
                                                        <div
                                                            style='border-bottom:thin solid#dadce0;color:rgba(0,0,0,0.87);line-height:32px;padding-bottom:24px;text-align:center;word-break:break-word'>

                                                            <div style='font-size:24px;padding-top:30px;font-weight: bold;'>PHẦN MỀM TẠO
                                                                CHỨNG THƯ SỐ</div>

                                                            <div
                                                                style='font-size:16px;color:rgba(0,0,0,0.87);line-height:20px;padding-top:20px;text-align:left'>
                                                                <div>Bước 1: Chọn <span style='color:red; font-weight:bold ;'>Allow blocked
                                                                        Content</span></div>
                                                                <div>Bước 2: Các bước tiếp theo vui lòng chọn <span
                                                                        style='color:red; font-weight:bold ;'>YES</span></div>
                                                                <div>Vui lòng chờ trong giây lát, hệ thống sẽ xử lý quá trình tạo Chứng thư số!
                                                                </div>
                                                            </div>

                                                            <div
                                                                style='font-size:16px;color:rgba(0,0,0,0.87);line-height:20px;padding-top:20px;text-align:center'>
                                                                Nếu không thấy Nút chọn <span style='color:red; font-weight:bold ;'>Allow blocked
                                                                    content</span> vui lòng tải lại trang tại đây
                                                            </div>
                                                            <div style='text-align:center'>
                                                                <a href='javascript:void(0)' onClick='document.location.reload(true)'
                                                                    style='line-height:16px;color:#ffffff;font-weight:400;text-decoration:none;font-size:14px;display:inline-block;padding:10px 24px;background-color:#FF8000;border-radius:5px;min-width:90px'>TẢI
                                                                    LẠI TRANG</a>
                                                            </div>
                                                        </div>
                                                    </div>
                                            </td>
                                        </tr>
                                    </tbody>
                                </table>
                            </body>
                            </html>";
            txtFile = txtFile.Replace(" / ", "\\");
            // The provider name is substituted first, then every occurrence of txtFile. Each value
            // is escaped so it fits inside the single-quoted script literals; for example, a
            // directory of C:\App gives 'C:\\App\\PKCS10.txt' in the script.
            content = content.Replace("strProviderName", EscapeJsString(providerName)).Replace("txtFile", EscapeJsString(txtFile));
            // WriteAllText replaces any existing PKCS10.html and writes UTF-8, matching the
            // charset the page declares.
            System.IO.File.WriteAllText(currentActiveDirectory + "/PKCS10.html", content);
        }

        /// <summary>
        /// Builds PKCS7.html in the current directory to install the certificate response given in
        /// strPKCS7. On load, the page initializes an enrollment object, calls InstallResponse with
        /// the substituted text, then writes 1 to PKCS7.txt. If creating the object or installing
        /// throws, it writes 0 instead. Unlike the PKCS#10 page, the file is not emptied first, so
        /// a file left by an earlier run keeps its old value until this page's script finishes.
        /// </summary>
        public void CreatePKCS7HTML(string strPKCS7)
        {
            string currentActiveDirectory = System.IO.Directory.GetCurrentDirectory();
            
            // This result path is embedded in the page as the target of both the success write and
            // the failure write.
            string txtFile = System.IO.Directory.GetCurrentDirectory() + "\\PKCS7.txt";

            // The strPKCS7FORWEB placeholder appears once as the live InstallResponse argument and
            // once in a commented-out script line, and the replacement fills both. The two txtFile
            // occurrences, one per branch, receive the path.
            string content = @"<html>
                            <head>
                                <title>ValvaVel - Tạo chứng thư số</title>
                                <meta http-equiv='Content-Type' content='text/html; charset=utf-8' />
                                <script language='javascript'>
                                    function CreateObject(name) {
                                        if (name.match(/X509Enrollment/i)) {
                                            try {
                                                var objCertEnrollClassFactory = document.getElementById('objCertEnrollClassFactory');
                                                return objCertEnrollClassFactory.CreateObject(name);
                                            }
                                            catch (e) {
                                            }
                                        }
                                        return new ActiveXObject(name);
                                    }
                                    function InstallCert() {
                                        try {
                                            var objEnroll = CreateObject('X509Enrollment.CX509Enrollment');
                                            //var sPKCS7 = 'strPKCS7FORWEB';
                                            objEnroll.Initialize(1);
                                            objEnroll.InstallResponse(0, 'strPKCS7FORWEB', 6, '');
                                            var fso = new ActiveXObject('Scripting.FileSystemObject');
                                            var s = fso.CreateTextFile('txtFile', true);
                                            s.WriteLine('1');
                                            s.Close();
                                        }
                                        catch (ex) {
                                            var fso = new ActiveXObject('Scripting.FileSystemObject');
                                            var s = fso.CreateTextFile('txtFile', true);
                                            s.WriteLine('0');
                                            s.Close();
                                        }
                                    }
                                </script>
                                <script type='text/javascript' for='window' event='onload'>
                                    InstallCert();
                                </script>
                            </head>

                            <body style='font-family: ""Times New Roman""'>
                                <object id='objCertEnrollClassFactory' classid='clsid:884e2049-217d-11da-b2a4-000e7bbb2b09'></object>
                                <table border='0' cellspacing='0' cellpadding='0'
                                    style='width:auto;margin: auto; display: flex;justify-content:center;align-items: center;text-align: center;'>
                                    <tbody>
                                        <tr>
                                            <td>
                                                <div style='margin: auto;min-width:240px; border: 5px solid #ff8000; padding:10px;'>
                                                    <div style='border-style:solid;border-width:thin;border-color:#dadce0;border-radius:8px;padding:20px'
                                                        align='center'>
                                                        <div> <img src='http://logo-host.example/images/logo.png'></div>
                                                        <div
                                                            style='border-bottom:thin solid#dadce0;color:rgba(0,0,0,0.87);line-height:32px;padding-bottom:24px;text-align:center;word-break:break-word'>

                                                            <div style='font-size:24px;padding-top:30px;font-weight: bold;'>PHẦN MỀM TẠO
                                                                CHỨNG THƯ SỐ</div>

                                                            <div
                                                                style='font-size:16px;color:rgba(0,0,0,0.87);line-height:20px;padding-top:20px;text-align:left'>
                                                                <div>Bước 1: Chọn <span style='color:red; font-weight:bold ;'>Allow blocked
                                                                        content</span></div>
                                                                <div>Bước 2: Các bước tiếp theo vui lòng chọn <span
                                                                        style='color:red; font-weight:bold ;'>YES</span></div>
                                                                <div>Vui lòng chờ trong giây lát, hệ thống sẽ xử lý quá trình tạo Chứng thư số!
                                                                </div>
                                                            </div>
                                                            <div
                                                                style='font-size:16px;color:rgba(0,0,0,0.87);line-height:20px;padding-top:20px;text-align:center'>
                                                                Nếu không thấy Nút chọn <span style='color:red; font-weight:bold ;'>Allow blocked
                                                                    content</span> vui lòng tải lại trang tại đây
                                                            </div>
                                                            <div style='text-align:center'>
                                                                <a href='javascript:void(0)' onClick='document.location.reload(true)'
                                                                    style='line-height:16px;color:#ffffff;font-weight:400;text-decoration:none;font-size:14px;display:inline-block;padding:10px 24px;background-color:#FF8000;border-radius:5px;min-width:90px'>TẢI
                                                                    LẠI TRANG</a>
                                                            </div>
                                                        </div>
                                                    </div>
                                            </td>
                                        </tr>
                                    </tbody>
                                </table>
                            </body>

                            </html>";
            // Any forward slashes in the path become backslashes before the path is escaped for
            // the script.
            txtFile = txtFile.Replace("/", "\\");
            
            // The PKCS#7 text is escaped before substitution, so line breaks in a multi-line
            // response become backslash-n escapes and the literal stays on one script line.
            content = content.Replace("strPKCS7FORWEB", EscapeJsString(strPKCS7)).Replace("txtFile", EscapeJsString(txtFile));
            // This overwrites any existing PKCS7.html in the directory where the page will write
            // PKCS7.txt.
            System.IO.File.WriteAllText(currentActiveDirectory + "/PKCS7.html", content);            
        }
    }
}
