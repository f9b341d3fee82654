/*
 * Wraps an already open serial port to one instrument and holds what the updater needs: the
 * Bluetooth module's firmware version and switching the module's terminal mode. The constructor
 * reads the instrument info through that port and throws unless the model string matches exactly.
 * Each command is written as an ASCII frame: '#', a message char, a payload-length char, the
 * payload, then ':'. Replies are read up to ':'. The terminal-mode flag carries over between calls
 * to SetBluetoothTerminalMode, and it only stays right if every mode change goes through this
 * object.
 */
using System;
using System.Text;
using System.IO.Ports;
using EvdavioCommonDotNet;
using BTC4148DotNetInterface;

namespace BQC4148DotNetInterface
{
    public enum BluetoothTerminalModeEnum
    {
        Invalid = 0,
        OFF = 1,
        ASCII = 2,
        UPDATE = 3
    }

    /* The BQC-4148 speaks the BTC-4148 protocol; this holds what the updater uses */
    public class BQC4148Control
    {
        SerialPort _instrumentSerialPort;

        private EvdavioInstrumentInfo _instrumentInfo;

        private bool _instrumentInBluetoothTerminalMode = false;

        public BQC4148Control(SerialPort instrumentSerialPort, int connectionNumber)
        {
            _instrumentSerialPort = instrumentSerialPort;
            _instrumentInfo = EvdavioInstrumentInfo.readInstrumentInfo(_instrumentSerialPort);

            _instrumentInfo.InstrumentConnectionNumber = connectionNumber;

            if (string.Compare(this._instrumentInfo.ModelString, "BQC-4148") != 0)
            {
                throw new System.SystemException("Detected instrument is not a BQC-4148.");
            }
        }

        public string GetBtModuleFwVerString()
        {
            // The message number plus 0x30 gives its ASCII char; number 12, for example, gives
            // '<'. The "0" in the frame is the length char for an empty payload.
            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_GET_BT_FW_VERSION + 0x30);

            // Clears stale input so that the first ':'-terminated read is this command's reply.
            // The Write after it is outside the try, so a write failure reaches the caller.
            _instrumentSerialPort.DiscardInBuffer();
            _instrumentSerialPort.Write("#" + msgNumChar + "0:");

            try
            {
                string response = _instrumentSerialPort.ReadTo(":");

                // A reply "Key=value" yields "value". With no '=', IndexOf gives -1, so the whole
                // reply comes back.
                return response.Substring(response.IndexOf('=') + 1);
            }
            catch (Exception)
            {
                // A read timeout or any other failure becomes this marker string instead of an
                // exception.
                return "NoResponseError";
            }
        }

        public void SetBluetoothTerminalMode(BluetoothTerminalModeEnum newTerminalMode)
        {
            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_SET_BT_TERMINAL_MODE + 0x30);

            // While in terminal mode the module passes bytes on instead of parsing them, so ESC
            // must go out before the new command.
            if (_instrumentInBluetoothTerminalMode)
            {
                // ESC leaves the terminal mode
                _instrumentSerialPort.Write(((char)0x1b).ToString());
            }

            // OFF, ASCII and UPDATE are sent as '0', '1' and '2'
            Char modeChar = (Char)('0' + (int)newTerminalMode - 1);
            // Set before writing. ASCII and UPDATE both count as terminal mode, so the next call
            // will send ESC first.
            this._instrumentInBluetoothTerminalMode = (newTerminalMode != BluetoothTerminalModeEnum.OFF);

            try
            {
                _instrumentSerialPort.DiscardInBuffer();
                // The length char is '1' for the single mode char. ASCII, for example, is framed
                // as '#', message char, '1', '1', ':'.
                _instrumentSerialPort.Write("#" + msgNumChar + "1" + modeChar + ":");
            }
            catch (Exception)
            {
                // the new mode was not sent, and the ESC above has ended any terminal mode
                this._instrumentInBluetoothTerminalMode = false;
                throw;
            }

            // Discards ':'-terminated replies until one contains TransactionDone. A read timeout
            // lands in the catch, so the method returns normally without confirmation.
            try
            {
                // wait for TransactionDone message
                while (!_instrumentSerialPort.ReadTo(":").Contains("TransactionDone"))
                {
                }
            }
            catch (Exception)
            {
                // this can happen if the instrument is in the process of resetting
            }
        }
    }
}
