using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;

namespace BTC4149DotNetInterface
{
    public class BTC4149SerialPortParser
    {
        private System.IO.Ports.SerialPort _serialPort;
        private byte[] _receiveBuffer;

        public BTC4149SerialPortParser(System.IO.Ports.SerialPort instrumentSerialPort)
        {
            _serialPort = instrumentSerialPort;
            _parserState = ParserState.WAITING_FOR_START_OF_MESSAGE_SYMBOL;
            _receiveBuffer = new byte[8 + 2]; // allow to read the 8 bytes header, plus up to 2 bytes of checksum
        }

        private enum ParserState
        {
            WAITING_FOR_START_OF_MESSAGE_SYMBOL = 0,
            WAITING_FOR_MESSAGE_TYPE,
            WAITING_FOR_NUM_PAYLOAD_BYTES,
            RECEVING_PAYLOAD,
            WAITING_FOR_END_OF_MESSAGE_SYMBOL,
            MESSAGE_RECEIVED,
        }

        private ParserState _parserState;

        public Btc4148Message ReceiveMessage()
        {
            ArrayList payloadBytesList = new ArrayList();
            Btc4148Message messageFromModule = new Btc4148Message();
            int numPayloadBytesExpected = 0;
            int payloadBytesReceivedSoFar = 0;
            
            // Restarts at the '#' search on every call, so bytes left over from an earlier call
            // that threw are skipped until the next '#'.
            _parserState = ParserState.WAITING_FOR_START_OF_MESSAGE_SYMBOL;

            // Each pass reads one byte from the port and blocks until it arrives; nothing here
            // bounds the wait, so a timeout comes only from the port's own ReadTimeout.
            while (_parserState != ParserState.MESSAGE_RECEIVED)
            {
                // receive the next byte from the serial port
                _receiveBuffer[0] = (byte)_serialPort.ReadByte();
                
                switch (_parserState)
                {
                    case ParserState.WAITING_FOR_START_OF_MESSAGE_SYMBOL:
                        if (_receiveBuffer[0] == '#')
                        {
                            _parserState = ParserState.WAITING_FOR_MESSAGE_TYPE;
                        }
                        break;
                    case ParserState.WAITING_FOR_MESSAGE_TYPE:
                        // Any byte value is cast without checking it against the enum's defined
                        // members.
                        messageFromModule.MessageNumber = (MessageNumberEnum)(_receiveBuffer[0]);
                        _parserState = ParserState.WAITING_FOR_NUM_PAYLOAD_BYTES;
                        break;
                    case ParserState.WAITING_FOR_NUM_PAYLOAD_BYTES:
                        // One byte, so at most 255 payload bytes.
                        numPayloadBytesExpected = _receiveBuffer[0];
                        _parserState = ParserState.RECEVING_PAYLOAD;
                        break;
                    case ParserState.RECEVING_PAYLOAD:
                        // A ':' byte ends the payload early, so payload data can never hold that
                        // value and may come back shorter than the declared length.
                        if (payloadBytesReceivedSoFar < numPayloadBytesExpected && _receiveBuffer[0] != ':')
                        {
                            payloadBytesList.Add(_receiveBuffer[0]);
                            payloadBytesReceivedSoFar++;
                        }
                        else
                        {
                            // The byte that lands here is consumed but never stored: with a length
                            // of 3, bytes 1-3 are payload and byte 4 (normally ':') completes the
                            // message. A length of 0 completes on the very next byte.
                            if (payloadBytesReceivedSoFar == numPayloadBytesExpected || _receiveBuffer[0] == ':') // we've received all of the num payload bytes specified
                            {
                                // convert the payload bytes to a byte array (kind of annoying ... ArrayList -> byte[],
                                // but whatever...)
                                messageFromModule.PayloadBytes = new byte[payloadBytesList.Count];
                                payloadBytesList.CopyTo(messageFromModule.PayloadBytes);

                                // reset back to 0 for the next message
                                payloadBytesReceivedSoFar = 0;

                                _parserState = ParserState.MESSAGE_RECEIVED;
                            }

                            // note that the packet could be shorter than the number of payload bytes expected if
                            // there are unexpected errors ... so whether we receive all the expected bytes,
                            // or we receive an end of message symbol -- we're done with this packet either way
                            if (_receiveBuffer[0] == ':')
                            {
                                _parserState = ParserState.MESSAGE_RECEIVED;
                            }
                        }
                        break;
                    case ParserState.WAITING_FOR_END_OF_MESSAGE_SYMBOL:
                        if (_receiveBuffer[0] == ':')
                        {
                            _parserState = ParserState.MESSAGE_RECEIVED;
                        }
                        break;

                }
            }

            return messageFromModule;
        }
    }
}
