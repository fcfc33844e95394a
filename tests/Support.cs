/*
 * Provides what the tests share: a CA API process started once on a free loopback port, with
 * Config's links and login pointed at it on every call; fresh SoftHSM2 tokens; read-only
 * SecureString guides; closing of WinForms dialogs raised during an action; and lookup of a
 * certificate the CA issued for a token key. StartCaApi keeps the process in a static field but
 * rewrites Config each time, so a test that redirects a link is undone by the next call. NewToken
 * changes the process-wide SOFTHSM2_CONF variable, which later PKCS#11 loads read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElviZa.Tests
{
    // Starts what the tests need: the CA API stand-in (stubs/CaApi) on a free port, with ElviZa's links pointed at it,
    // and SoftHSM2 tokens, each in a folder of its own.
    static class Support
    {
        public const string Module = "/usr/lib/softhsm/libsofthsm2.so";
        public const string Pin = "11223344";
        public const string GuideId = "00000000-0000-0000-0000-000000000000";
        public const string AgentLogin = "{\"token\":\"agent-7f3a\",\"taxCode\":\"0101234567\",\"user_id\":\"7\"}";
        public const string ExpiredLogin = "{\"token\":\"agent-old-91c2\",\"taxCode\":\"0107654321\",\"user_id\":\"8\"}";
        /// <summary>
        /// Computed once when the type initializes; StartCaApi also uses this string as its lock
        /// object.
        /// </summary>
        public static readonly string Root = FindRoot();
        static Process caApi;
        static string link;

        /// <summary>
        /// Walks up from the test binaries' folder until it reaches the folder holding ElviZa.slnx.
        /// </summary>
        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "ElviZa.slnx")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public static void StartCaApi()
        {
            lock (Root)
            {
                if (caApi == null)
                {
                    // Port 0 lets the OS pick a free port; the listener is stopped again at once
                    // so the child process can bind that port itself.
                    var listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    listener.Stop();
                    // Takes the most recently written CaApi.dll anywhere under bin, whatever
                    // configuration built it; First throws if none has been built.
                    string dll = Directory.GetFiles(Path.Combine(Root, "stubs", "CaApi", "bin"), "CaApi.dll", SearchOption.AllDirectories)
                        .OrderByDescending(File.GetLastWriteTimeUtc).First();
                    caApi = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
                    // Blocks until the child writes its first line, so no test talks to it before
                    // then.
                    caApi.StandardOutput.ReadLine();
                    // The child is killed when the test process exits, not after each test.
                    AppDomain.CurrentDomain.ProcessExit += (s, e) => caApi.Kill();
                    link = "http://127.0.0.1:" + port;
                }
                // Runs on every call, even when the process already exists, restoring links a
                // previous test pointed elsewhere.
                Config.linkAPI = link;
                Config.linkAPISign = link + "/sign/";
                Config.linkTMS = link + "/";
                Config.keyAuthorization = "YOUR_AUTHORIZATION_KEY";
                Config.tokenIDlogin = AgentLogin;
            }
        }

        /// <summary>
        /// Each call returns a new read-only SecureString holding value's characters, GuideId by
        /// default.
        /// </summary>
        public static SecureString Guide(string value = GuideId)
        {
            var secure = new SecureString();
            foreach (char c in value) secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }

        // A new SoftHSM2 token with the user PIN Pin; later loads of the module see only it.
        public static void NewToken()
        {
            string dir = Path.Combine(Path.GetTempPath(), "elviza-token-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "tokens"));
            // The token directory is new and empty, so the token made below is the only one this
            // configuration shows.
            File.WriteAllText(Path.Combine(dir, "softhsm2.conf"), "directories.tokendir = " + Path.Combine(dir, "tokens") + "\nobjectstore.backend = file\n");
            // Set for this whole process; the softhsm2-util child inherits it and later loads of
            // the module read it.
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(dir, "softhsm2.conf"));
            // --free puts the token in the first free slot.
            var init = Process.Start(new ProcessStartInfo("softhsm2-util", "--init-token --free --label elviza --so-pin 87654321 --pin " + Pin) { UseShellExecute = false, RedirectStandardOutput = true });
            // Output is read to the end before WaitForExit so a full pipe cannot block the child.
            init.StandardOutput.ReadToEnd();
            init.WaitForExit();
            Assert.Equal(0, init.ExitCode);
        }

        // Closes each dialog that opens while action runs, and answers the texts they showed.
        public static string[] ClosingDialogs(Action action)
        {
            var shown = new System.Collections.Generic.List<string>();
            // A WinForms Timer ticks only through the message loop, so action must pump messages,
            // as a modal dialog's own loop does.
            using (var timer = new Timer { Interval = 300 })
            {
                timer.Tick += (s, e) =>
                {
                    // ToList takes a snapshot because Close removes the form from OpenForms. Each
                    // entry is the title, a colon, then every control's text joined by spaces;
                    // with no dialogs the result is empty.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        shown.Add(form.Text + ": " + string.Join(" ", form.Controls.Cast<Control>().Select(c => c.Text)));
                        form.Close();
                    }
                };
                timer.Start();
                action();
            }
            return shown.ToArray();
        }
    }
}

namespace ElviZa.Tests
{
    using System.Collections.Generic;
    using Org.BouncyCastle.Crypto.Parameters;
    using Org.BouncyCastle.X509;

    /// <summary>
    /// Finds, among the CA's error requests, the certificate issued for a given token key.
    /// </summary>
    static class Issued
    {
        // The certificate the CA holds, as an error to re-import, for the key with this modulus on the token.
        public static Tuple<Cert, X509Certificate> ForKey(string taxCode, string tokenSerial, string requestId, byte[] modulus)
        {
            var main = new MainConnect(Support.Guide(), Config.tokenIDlogin);
            foreach (Cert pending in main.GetRequestError(taxCode, tokenSerial))
            {
                // Only the pending request with this id is fetched; its answer's CERTIFICATE field
                // is Base64 DER, parsed with BouncyCastle.
                if (pending.requestId != requestId) continue;
                string answer = main.GetErrorCertEnrollmentwithnewAPI(pending.uniqueid, requestId, tokenSerial);
                var certificate = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<CertInfo>(answer).CERTIFICATE));
                // Compares the modulus as unsigned big-endian bytes, the form a PKCS#11
                // CKA_MODULUS takes; a non-RSA public key would fail the cast.
                if (((RsaKeyParameters)certificate.GetPublicKey()).Modulus.ToByteArrayUnsigned().SequenceEqual(modulus))
                    return Tuple.Create(pending, certificate);
            }
            // Null when no pending request with this id holds a certificate for the key.
            return null;
        }
    }
}
