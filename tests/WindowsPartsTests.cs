/*
 * Checks the Windows-facing helpers: trusted-site and ActiveX zone values under the current user's
 * registry, the clock and time zone calls, server time and GMT+7 conversion, the PKCS10 and PKCS7
 * HTML pages, MyObject's event and the token version table. Tests that change shared state (the
 * registry tree, TZ, the current directory, Config.linkAPI) either clear or restore it themselves
 * or rely on Support.StartCaApi to rewrite the links.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using ElviZa.Class;
using Microsoft.Win32;
using Xunit;

namespace ElviZa.Tests
{
    public class IEOptionsTests
    {
        const string Zones = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\";

        public IEOptionsTests()
        {
            // Removes the whole Internet Settings tree so each test starts with no zones or
            // domains; false makes a missing tree no error.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", false);
        }

        [Fact]
        public void AddTrustedSites_PutsTheDomainInTheZoneMap_AndRefusesAUrlWithoutProtocol()
        {
            Assert.Equal("success:https://www.garrotia-ca.example added as trusted site.", IEOptions.Security.AddTrustedSites("https://www.garrotia-ca.example", 2));
            // A three-label host is split: the last two labels form the domain key and the first a
            // subkey, whose value named after the scheme holds the zone number.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\garrotia-ca.example\www"))
                Assert.Equal(2, key.GetValue("https"));
            Assert.Equal("success:http://localhost added as trusted site.", IEOptions.Security.AddTrustedSites("http://localhost", 2));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\localhost"))
                Assert.Equal(2, key.GetValue("http"));
            // Without a scheme the URL is refused with a 'failed:' message and nothing is expected
            // to be written.
            Assert.StartsWith("failed:Invalid URL garrotia-ca.example.", IEOptions.Security.AddTrustedSites("garrotia-ca.example", 2));
        }

        [Fact]
        public void CustomizeIEActiveX_EnablesActiveXInTheTrustedZone_AndSetCustomLevelSettingFailsWithoutTheZone()
        {
            // The zone key is created first because the constructor deleted it.
            Registry.CurrentUser.CreateSubKey(Zones + "2").Close();
            Util.CustomizeIEActiveX();
            using (RegistryKey zone = Registry.CurrentUser.OpenSubKey(Zones + "2"))
                foreach (string setting in new[] { "1001", "1200", "1201" })
                    Assert.Equal(0, zone.GetValue(setting));
            Assert.Equal("success:ActiveX plugins Download signed ActiveX controls : Disable", IEOptions.Security.SetCustomLevelSetting(2, 1001, -1));
            // Zone 77 has no key, since only zone 2 was created, so the call fails.
            Assert.StartsWith("failed:", IEOptions.Security.SetCustomLevelSetting(77, 1001, 0));
        }
    }
}

namespace ElviZa.Tests
{
    public class SystemTimeTests
    {
        // Windows only: the kernel32 call and tzutil.exe are not on this machine, and its clock stays as it is.
        [Fact]
        public void SetSystemDateTimeAndTimeZone_ReachTheWindowsCalls()
        {
            var time = new SystemTime();
            Assert.ThrowsAny<TypeLoadException>(() => time.SetSystemDateTime(new DateTime(2020, 1, 1, 9, 0, 0)));
            Assert.Throws<Win32Exception>(() => time.SetSystemTimeZone("SE Asia Standard Time", new DateTime(2020, 1, 1, 9, 0, 0)));
            // Confirms the clock was not moved to the 2020 value passed above.
            Assert.InRange(DateTime.UtcNow.Year, 2025, 2100);
        }
    }

    public class TimeTests
    {
        [Fact]
        public void ServerTimeAndConversions_AnswerGmt7()
        {
            Support.StartCaApi();
            // Server time must lie within one minute of UTC plus seven hours.
            Assert.InRange(Util.GetTimeNow(), DateTime.UtcNow.AddHours(7).AddMinutes(-1), DateTime.UtcNow.AddHours(7).AddMinutes(1));
            var local = new DateTime(2026, 3, 9, 8, 30, 0);
            Assert.Equal(local, Util.ConvertLocalToUTCwithTimeZone(local));
            // 01:30 UTC plus seven hours gives 08:30.
            Assert.Equal(new DateTime(2026, 3, 9, 8, 30, 0), new TimeUtil().UTCToGMT7(new DateTime(2026, 3, 9, 1, 30, 0, DateTimeKind.Utc)));
        }

        [Fact]
        public void UTCToGMT7_AnswersGmt7OnAPcInAnotherTimeZone()
        {
            string zone = Environment.GetEnvironmentVariable("TZ");
            // Berlin is UTC+1 on this date, so a result built from local time would be 02:30, not
            // 08:30.
            Environment.SetEnvironmentVariable("TZ", ":/usr/share/zoneinfo/Europe/Berlin");
            // Clears cached data so the changed TZ is read again as the local zone.
            CultureInfo.CurrentCulture.ClearCachedData();
            try
            {
                Assert.Equal(new DateTime(2026, 3, 9, 8, 30, 0), new TimeUtil().UTCToGMT7(new DateTime(2026, 3, 9, 1, 30, 0, DateTimeKind.Utc)));
            }
            finally
            {
                // Restores the earlier zone, or removes TZ if it was unset, so later tests see the
                // original zone.
                Environment.SetEnvironmentVariable("TZ", zone);
                CultureInfo.CurrentCulture.ClearCachedData();
            }
        }

        [Fact]
        public void GetTimeNow_FallsBackToThePcsClockWhenTheServerIsUnreachable()
        {
            Support.StartCaApi();
            // Nothing listens on port 1; the result must then come from DateTime.Now, within the
            // five seconds before this assertion.
            Config.linkAPI = "http://127.0.0.1:1";
            Assert.InRange(Util.GetTimeNow(), DateTime.Now.AddSeconds(-5), DateTime.Now);
        }
    }

    public class WitreHTMLTests
    {
        [Fact]
        public void CreatePKCS10HTMLAndPKCS7HTML_WriteThePagesWithTheirValuesEscaped()
        {
            string before = Directory.GetCurrentDirectory();
            string dir = Path.Combine(Path.GetTempPath(), "elviza-html-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The pages are written to the current directory, so a fresh temp folder keeps them
            // apart, and the finally block restores the directory.
            Directory.SetCurrentDirectory(dir);
            try
            {
                new WitreHTML().CreatePKCS10HTML("Garrotia-CA CSP v3.0");
                new WitreHTML().CreatePKCS7HTML("MIIB'x\n<end>");
                string pkcs10 = File.ReadAllText(Path.Combine(dir, "PKCS10.html"));
                Assert.Contains("var version = 'Garrotia-CA CSP v3.0';", pkcs10);
                // The backslash is doubled inside the JavaScript string; the verbatim '\\' matches
                // those two characters.
                Assert.Contains("var pdffile = '" + dir + @"\\PKCS10.txt';", pkcs10);
                string pkcs7 = File.ReadAllText(Path.Combine(dir, "PKCS7.html"));
                // The single quote becomes \', the newline \n, and the angle brackets \x3C and
                // \x3E, so the value cannot end the string or the script.
                Assert.Contains(@"objEnroll.InstallResponse(0, 'MIIB\'x\n\x3Cend\x3E', 6, '');", pkcs7);
            }
            finally
            {
                Directory.SetCurrentDirectory(before);
            }
        }
    }

    public class MyObjectTests
    {
        [Fact]
        public void SayHello_RaisesOnUpdateStringWithTheName_AndNeedsNoHandler()
        {
            // The first call has no subscriber and must not throw; only the second, made after
            // subscribing, sets said.
            var activeX = new MyObject();
            ((IActiveX)activeX).SayHello("Nguyen Van An");
            string said = null;
            activeX.OnUpdateString += data => said = data;
            ((IActiveX)activeX).SayHello("Nguyen Van An");
            Assert.Equal("Nguyen Van An", said);
        }
    }

    public class TokenVersionTests
    {
        [Fact]
        public void GetDllForVersion_MatchesTheVersionWithoutCase_AndKnowsNoOther()
        {
            Assert.Equal("Garrotia-CAv5.dll", TokenVersion.GetDllForVersion("Garrotia-CA CSP v5.0"));
            Assert.Equal("Garrotia-CAv4.dll", TokenVersion.GetDllForVersion("Garrotia-CA CSP v4.0"));
            // An upper-case version is still found, so matching ignores case.
            Assert.True(TokenVersion.TokenExists("GARROTIA-CA CSP V3.0"));
            // A version outside the table gives null, and TokenExists false.
            Assert.Null(TokenVersion.GetDllForVersion("Garrotia-CA CSP v9.0"));
            Assert.False(TokenVersion.TokenExists("Garrotia-CA CSP v9.0"));
        }
    }
}
