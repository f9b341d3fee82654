/*
 * Holds the message number and raw payload bytes that BTC4148SerialPortParser.ReceiveMessage
 * produces.
 */
namespace BTC4148DotNetInterface
{
    public class Btc4148Message
    {
        public MessageNumberEnum MessageNumber;
        public byte[] PayloadBytes;
    }
}
