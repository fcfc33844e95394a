/*
 * Carries a PKCS7 string and a CERTIFICATE string as two settable properties.
 */
namespace ElviZa
{
    public class CertInfo
    {
        public string PKCS7 { get; set; }
        public string CERTIFICATE { get; set; }
    }
}
