/*
 * Plain data holder pairing a MAC address string with an integer value.
 */
namespace ElviZa
{
    public class MACAddress
    {
        public string USR_MAC { get; set; }
        public int USR_MACNums { get; set; }

        public MACAddress() { }
    }
}
