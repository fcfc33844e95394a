/*
 * Compares two SecureString values by copying each into unmanaged BSTR memory and comparing the
 * managed copies ordinally with ==. The finally block zeroes and frees each BSTR that was
 * allocated, even when the second conversion throws. A null argument makes SecureStringToBSTR
 * throw.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace SecureClass
{
    public class Secure
    {
        public static bool IsEqualTo(SecureString ss1, SecureString ss2)
        {
            IntPtr bstr1 = IntPtr.Zero;
            IntPtr bstr2 = IntPtr.Zero;
            try
            {
                bstr1 = Marshal.SecureStringToBSTR(ss1);
                bstr2 = Marshal.SecureStringToBSTR(ss2);
                return Marshal.PtrToStringBSTR(bstr1) == Marshal.PtrToStringBSTR(bstr2);
            }
            finally
            {
                if (bstr1 != IntPtr.Zero) Marshal.ZeroFreeBSTR(bstr1);
                if (bstr2 != IntPtr.Zero) Marshal.ZeroFreeBSTR(bstr2);
            }
        }
    }
}
