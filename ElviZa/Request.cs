/*
 * Data holder for a request: requestId, taxCode, company_name, tokenSerial and certOld strings.
 */
namespace ElviZa
{
    public class Request
    {
        public string requestId { get; set; }
        public string taxCode { get; set; }
        public string company_name { get; set; }
        public string tokenSerial { get; set; }
        public string certOld { get; set; }
    }
}
