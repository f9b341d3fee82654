namespace BTC4148DotNetInterface
{
    public class Btc4148Limits
    {
        public const int BT_FRIENDLY_NAME_LENGTH = 32;
        /// <summary>
        /// This is a separate literal, 3 more than BT_FRIENDLY_NAME_LENGTH, so changing one does
        /// not update the other.
        /// </summary>
        public const int MAX_HOST_PAYLOAD_LEN_BYTES = 35; // based on the length of MSG_SET_BT_NAME
    }
}
