/*
 * Reads one framed message from a serial port byte by byte with a state machine. Bytes are skipped
 * until '#'; the next byte is taken as the message number and the one after it as the payload
 * length. Payload bytes are then collected until that count is met or ':' arrives. Both header
 * bytes are used as raw byte values. ReceiveMessage blocks on ReadByte, so it returns only once a
 * frame completes, or throws when the port's ReadTimeout runs out.
 */
using System.Linq;
using System.IO.Ports;
using System.Collections;

namespace BTC4148DotNetInterface
{
    public class BTC4148SerialPortParser
    {
        enum ParserState
        {
            WAITING_FOR_START_OF_MESSAGE_SYMBOL = 0,
            WAITING_FOR_MESSAGE_TYPE,
            WAITING_FOR_NUM_PAYLOAD_BYTES,
            RECEVING_PAYLOAD,
            WAITING_FOR_END_OF_MESSAGE_SYMBOL,
            MESSAGE_RECEIVED
        };

        /// <summary>
        /// Reset to WAITING_FOR_START_OF_MESSAGE_SYMBOL at the start of every ReceiveMessage, so no
        /// state carries over between messages.
        /// </summary>
        private ParserState _parserState;
        private SerialPort _serialPort;
        /// <summary>
        /// Only element 0 is used, to hold the byte just read.
        /// </summary>
        private byte[] _receiveBuffer;

        public BTC4148SerialPortParser(SerialPort instrumentSerialPort)
        {
            this._serialPort = instrumentSerialPort;
            this._parserState = ParserState.WAITING_FOR_START_OF_MESSAGE_SYMBOL;
            this._receiveBuffer = new byte[10];
        }

        /// <summary>
        /// The frame '#', 0x05, 0x02, 'a', 'b', ':' gives message number 5 and the payload {'a',
        /// 'b'}. After two payload bytes the count is met, and the next byte read, here ':',
        /// completes the message.
        /// </summary>
        public Btc4148Message ReceiveMessage()
        {
            ArrayList payloadBytes = new ArrayList();
            Btc4148Message recvdMessage = new Btc4148Message();
            int numPayloadBytes = 0;
            int numBytesReceivedSoFar = 0;

            this._parserState = ParserState.WAITING_FOR_START_OF_MESSAGE_SYMBOL;
            while (this._parserState != ParserState.MESSAGE_RECEIVED)
            {
                this._receiveBuffer[0] = (byte)this._serialPort.ReadByte();

                switch (this._parserState)
                {
                    case ParserState.WAITING_FOR_START_OF_MESSAGE_SYMBOL:
                        if (this._receiveBuffer[0] == '#')
                        {
                            this._parserState = ParserState.WAITING_FOR_MESSAGE_TYPE;
                        }
                        break;

                    case ParserState.WAITING_FOR_MESSAGE_TYPE:
                        recvdMessage.MessageNumber = (MessageNumberEnum)this._receiveBuffer[0];
                        this._parserState = ParserState.WAITING_FOR_NUM_PAYLOAD_BYTES;
                        break;

                    case ParserState.WAITING_FOR_NUM_PAYLOAD_BYTES:
                        numPayloadBytes = (int)this._receiveBuffer[0];
                        this._parserState = ParserState.RECEVING_PAYLOAD;
                        break;

                    case ParserState.RECEVING_PAYLOAD:
                        // A ':' ends the payload even before the declared count, so a payload
                        // cannot carry ':'. A length byte of 0 makes the next byte read end the
                        // message with an empty payload.
                        if (numBytesReceivedSoFar < numPayloadBytes && this._receiveBuffer[0] != ':')
                        {
                            payloadBytes.Add(this._receiveBuffer[0]);
                            numBytesReceivedSoFar++;
                        }
                        else
                        {
                            if (numBytesReceivedSoFar == numPayloadBytes || this._receiveBuffer[0] == ':')
                            {
                                // convert payload array list to command object
                                recvdMessage.PayloadBytes = (byte[])payloadBytes.ToArray(typeof(byte));
                                numBytesReceivedSoFar = 0;
                                this._parserState = ParserState.MESSAGE_RECEIVED;
                            }

                            if (this._receiveBuffer[0] == ':')
                            {
                                this._parserState = ParserState.MESSAGE_RECEIVED;
                            }
                        }
                        break;

                    case ParserState.WAITING_FOR_END_OF_MESSAGE_SYMBOL:
                        if (this._receiveBuffer[0] == ':')
                        {
                            this._parserState = ParserState.MESSAGE_RECEIVED;
                        }
                        break;

                } // eof switch
            } // eof while

            return recvdMessage;
        }

    } // eof class
}
