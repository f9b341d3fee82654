/*
 * Builds a one-line query for the chassis model number, sends it over an already open serial port
 * and turns the reply into an EvdavioInstrumentInfo. readInstrumentInfo relies on getModelString
 * for the raw reply and keeps only the text after the '='.
 */
using System;
using System.Text;
using System.IO.Ports;
using BTC4148DotNetInterface;

namespace EvdavioCommonDotNet
{
    public class EvdavioInstrumentInfo
    {
        public string ModelString;
        public int InstrumentConnectionNumber;

        /* Returns the instrument's model reply up to the ':', e.g. "ModelString=BTC-4148", or null if there is no reply */
        public static string getModelString(SerialPort instrumentSerialPort)
        {
            // Adding 0x30 turns the message number into the ASCII digit with that value, so a
            // message number of 5 would give '5'.
            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_GET_CHASSIS_MODEL_NUMBER + 0x30);

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('0');  // zero payload bytes
            queryCommand.Append(':');

            try
            {
                // Stale input is dropped first, so ReadTo sees only bytes that arrive after this
                // query.
                instrumentSerialPort.DiscardInBuffer();
                instrumentSerialPort.Write(queryCommand.ToString());

                // When nothing ending in ':' arrives within ReadTimeout, ReadTo throws, and the
                // catch turns that into null.
                return instrumentSerialPort.ReadTo(":");
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static EvdavioInstrumentInfo readInstrumentInfo(SerialPort instrumentSerialPort)
        {
            EvdavioInstrumentInfo instrumentInfo = new EvdavioInstrumentInfo();

            string modelString = getModelString(instrumentSerialPort);
            // A null or empty reply leaves ModelString null. A reply without '=' gets IndexOf -1,
            // so Substring(0) keeps the whole trimmed reply. InstrumentConnectionNumber is not set
            // here and stays 0.
            if (!string.IsNullOrEmpty(modelString))
            {
                // "ModelString=BTC-4148" becomes "BTC-4148"
                instrumentInfo.ModelString = modelString.Substring(modelString.IndexOf('=') + 1).Trim();
            }

            return instrumentInfo;
        }
    }
}
