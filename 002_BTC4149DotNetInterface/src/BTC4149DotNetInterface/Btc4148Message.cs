/*
 * Carries one frame from BTC4149SerialPortParser: the message-type byte cast to MessageNumberEnum,
 * plus its payload bytes.
 */
using BTC4149DotNetInterface;

namespace BTC4149DotNetInterface
{
    public class Btc4148Message
    {
        public MessageNumberEnum MessageNumber;
        public byte[] PayloadBytes;

        public Btc4148Message()
        {
            
        }
    }
}
