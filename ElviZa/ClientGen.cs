/*
 * Wraps a single settable token string.
 */
namespace ElviZa
{
    public class ClientGen
    {
        public string token { get; set; }
    }
}
