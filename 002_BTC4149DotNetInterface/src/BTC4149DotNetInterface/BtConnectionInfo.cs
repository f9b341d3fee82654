/*
 * Plain holder of four text fields for one Bluetooth connection; nothing here fills or checks
 * them.
 */
namespace BTC4149DotNetInterface
{
    public class BtConnectionInfo
    {
        public string RemoteDeviceBtAddress;
        public string ProfileText;
        public string CodecText;
        public string SampleRate;
    }
}
