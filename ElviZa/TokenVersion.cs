/*
 * Maps CSP names of token generations to a DLL file name for each. GetTokenVersions builds a fresh
 * five-entry list on every call. Both lookups scan that list with ordinal, case-insensitive
 * matching.
 */
using System;
using System.Collections.Generic;


namespace ElviZa
{
    public class TokenVersion
    {
        public string tokenversion
        {
            set;
            get;
        }
        public string tokendll
        {
            set;
            get;
        }

        public TokenVersion(string version, string dll)
        {
            tokenversion = version;
            tokendll = dll;
        }

        public static List<TokenVersion> GetTokenVersions()
        {
            // The entry names differ in letter case (V4.0, GARROTIA), which the lookups tolerate
            // by ignoring case.
            return new List<TokenVersion>()
           {
               new TokenVersion("Garrotia-CA CSP v2.0", "Garrotia-CAv2.dll"),
               new TokenVersion("Garrotia-CA CSP v3.0", "Garrotia-CAv3.dll"),
               new TokenVersion("Garrotia-CA CSP V4.0", "Garrotia-CAv4.dll"),
               new TokenVersion("GARROTIA-CA CSP V5.0", "Garrotia-CAv5.dll"),
               new TokenVersion("Garrotia-CA CSP v6.0", "Garrotia-CAv6.dll")

            };
        }
        /// <summary>
        /// Returns the DLL name of the first matching entry, or null when none matches; for
        /// example, "garrotia-ca csp v3.0" yields Garrotia-CAv3.dll. A null version also returns
        /// null, because Equals with a null argument is false.
        /// </summary>
        public static string GetDllForVersion(string version)
        {
            var list = TokenVersion.GetTokenVersions();
            foreach (var entry in list)
            {
                if (entry.tokenversion.Equals(version, StringComparison.OrdinalIgnoreCase))
                    return entry.tokendll;
            }
            return null;
        }
        //Check is token version is supported
        public static bool TokenExists(string token)
        {
            // This gives the same answer as GetDllForVersion(token) != null, since every listed
            // DLL name is non-null.
            var tokens = TokenVersion.GetTokenVersions();
            foreach (var entry in tokens)
            {
                if (entry.tokenversion.Equals(token, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }

}
