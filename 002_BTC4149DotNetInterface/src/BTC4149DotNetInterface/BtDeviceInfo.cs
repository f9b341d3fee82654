/*
 * Pairs a device's MAC address with its friendly name, both fixed by the constructor and read-only
 * outside the class.
 */
namespace BTC4149DotNetInterface
{
    public class BtDeviceInfo
    {
        /// <summary>
        /// Arguments are stored exactly as passed, without null or format checks.
        /// </summary>
        public BtDeviceInfo(string macAddress, string friendlyName)
        {
            MacAddress = macAddress;
            FriendlyName = friendlyName;
        }

        public string MacAddress { get; private set; }
        public string FriendlyName { get; private set; }
    }
}
