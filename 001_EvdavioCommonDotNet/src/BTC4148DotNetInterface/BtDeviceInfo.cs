/*
 * Pairs a Bluetooth MAC address with a friendly name, read-only from outside and built from #BtDev
 * and #BtPair reply lines.
 */
namespace BTC4148DotNetInterface
{
    public class BtDeviceInfo
    {
        public string MacAddress { get; private set; }
        public string FriendlyName { get; private set; }

        public BtDeviceInfo(string macAddress, string friendlyName)
        {
            this.MacAddress = macAddress;
            this.FriendlyName = friendlyName;
        }
    }
}
