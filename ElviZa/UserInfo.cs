/*
 * Bundles three settable strings: token, taxCode and user_id.
 */
namespace ElviZa
{
    public class UserInfo
    {
        public string token { get; set; }
        public string taxCode { get; set; }
        public string user_id { get; set; }
    }
}
