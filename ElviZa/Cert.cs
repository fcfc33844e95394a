/*
 * Plain data holder for uniqueid, requestId, taxCode and tokenSerial strings.
 */
namespace ElviZa
{
    public class Cert
    {
        public string uniqueid { get; set; }
        public string requestId { get; set; }
        public string taxCode { get; set; }
        public string tokenSerial { get; set; }
    }
}
