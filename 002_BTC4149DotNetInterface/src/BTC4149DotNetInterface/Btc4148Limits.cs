/*
 * Holds length limits; names and PINs are truncated to two of them.
 */
namespace BTC4149DotNetInterface
{
    public class Btc4148Limits
    {
        public const int BT_FRIENDLY_NAME_LENGTH = 32;
        public const int MAX_HOST_PAYLOAD_LEN_BYTES = 35;
        public const int BT_PIN_LENGTH = 4;
    }

}
