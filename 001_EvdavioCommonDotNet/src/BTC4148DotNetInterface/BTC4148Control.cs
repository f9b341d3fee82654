/*
 * Controls a BTC-4148 instrument over one serial port by writing short ASCII command frames and
 * reading replies that end in ':'. Each frame is '#', a message character (the message number plus
 * 0x30), a payload-length character, the payload and ':'. Replies are read with ReadTo(":"), which
 * drops the ':' terminator. Queries return the reply text, most setters block in
 * _waitForInstrumentToReportTransactionDone until a TransactionDone line arrives, and list
 * requests read reply lines until TransactionDone. A constructor must bind _instrumentSerialPort
 * first, either from a port the caller supplies or by scanning detected ports for a BTC-4148.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.IO.Ports;
using EvdavioCommonDotNet;
using System.Drawing;
using System.Drawing.Imaging;

namespace BTC4148DotNetInterface
{
    /// <summary>
    /// Nothing here locks the port, and each reply is matched only by reading after the write. Two
    /// commands issued at once from different threads can therefore read each other's replies.
    /// </summary>
    public class BTC4148Control : IBTC4148DotNetInterface
    {
        /// <summary>
        /// Set by a constructor and used by every command. It stays null when the scanning
        /// constructor finds no BTC-4148.
        /// </summary>
        SerialPort _instrumentSerialPort;
        const int NUM_BYTES_FOR_FLOAT_VALUE = 7;
        const string FLOAT_FORMAT_STRING = "%07.0f";

        /// <summary>
        /// Instrument description read at construction. It is also null in the scanning case when
        /// no port matches.
        /// </summary>
        private EvdavioInstrumentInfo _instrumentInfo;

        /// <summary>
        /// Maps each setting to the message that queries it, for QueryInstrument. A setting not
        /// listed here makes the lookup throw KeyNotFoundException before anything is written.
        /// </summary>
        private Dictionary<BTC4148Setting, MessageNumberEnum> _getSettingMap;
        /// <summary>
        /// Lists only three settings, so getSetMessageNumberEnumForSetting throws
        /// KeyNotFoundException for every other setting.
        /// </summary>
        private Dictionary<BTC4148Setting, MessageNumberEnum> _setSettingMap;

        const int MICROCHIP_USB_VID = 0x04d8;

        /// <summary>
        /// True after SetBluetoothTerminalMode last asked for ASCII or UPDATE mode, which tells the
        /// next call to send ESC first. It records only what this object sent, not what the
        /// instrument reports.
        /// </summary>
        private bool _instrumentInBluetoothTerminalMode = false;

        /// <summary>
        /// Binds to a port the caller has already found. readInstrumentInfo runs before the model
        /// check, so an instrument that is not a BTC-4148 is still queried, and then this
        /// constructor throws SystemException.
        /// </summary>
        public BTC4148Control(SerialPort instrumentSerialPort, int connectionNumber)
        {
            this._getSettingMap = this.buildGetSettingMap();
            this._setSettingMap = this.buildSetSettingMap();

            _instrumentSerialPort = instrumentSerialPort;
            _instrumentInfo = EvdavioInstrumentInfo.readInstrumentInfo(_instrumentSerialPort);

            _instrumentInfo.InstrumentConnectionNumber = connectionNumber;
            
            // string.Compare here is case-sensitive and needs an exact match, so 'btc-4148' or
            // 'BTC-4148 ' with a trailing space is rejected.
            if (string.Compare(this._instrumentInfo.ModelString, "BTC-4148") != 0)
            {
                throw new System.SystemException("Detected instrument is not a BTC-4148.");
            }
        }

        /// <summary>
        /// Binds to the first detected port whose model string is BTC-4148. When none matches, it
        /// returns normally with the port and the instrument info still null, so callers should
        /// check GetInstrumentSerialPort before sending commands.
        /// </summary>
        public BTC4148Control()
        {
            this._getSettingMap = this.buildGetSettingMap();
            this._setSettingMap = this.buildSetSettingMap();

            EvdavioInstrumentDetector detector = new EvdavioInstrumentDetector();

            var serialPortList = detector.scanForEvdavioDeviceSerialPorts();

            foreach (SerialPort serialPort in serialPortList)
            {
                if (serialPort != null)
                {
                    // A null or empty model string skips the trimming and then fails the
                    // comparison below, so that port is passed over.
                    string modelString = EvdavioInstrumentInfo.getModelString(serialPort);
                    if (!string.IsNullOrEmpty(modelString))
                    {
                        // Keeps only the text after the first '=', so 'Model= BTC-4148 ' becomes
                        // 'BTC-4148' after Trim. With no '=', IndexOf gives -1 and Substring(0)
                        // keeps the whole string.
                        modelString = modelString.Substring(modelString.IndexOf('=') + 1);
                        modelString = modelString.Trim();
                    }

                    /* Now check if the instrument is a BTC-4148 */
                    if (string.Compare(modelString, "BTC-4148") == 0)
                    {

                        // The first match wins, and later ports in the list are not examined.
                        this._instrumentSerialPort = serialPort;
                        this._instrumentInfo = EvdavioInstrumentInfo.readInstrumentInfo(_instrumentSerialPort);

                        return;
                    }
                }
            }   
            
            return;
        }
        /// <summary>
        /// Closes the port only when the garbage collector finalizes this object, so the port stays
        /// open until then. Close errors are swallowed because an exception escaping a finalizer
        /// would end the process.
        /// </summary>
        ~BTC4148Control()
        {
            if (_instrumentSerialPort != null)
            {
                try
                {
                     _instrumentSerialPort.Close();
                }
                catch (System.SystemException exception)
                     {
                        // Do nothing, probably because the instrument was disconnected
                     }
            }
        }

        /// <summary>
        /// Eight readable settings, each mapped to the message number that queries it.
        /// </summary>
        private Dictionary<BTC4148Setting, MessageNumberEnum> buildGetSettingMap()
        {
            return new Dictionary<BTC4148Setting, MessageNumberEnum>
                {
                    { BTC4148Setting.SETTING_FRAMEBIT_FS_FREQ, MessageNumberEnum.MSG_GET_FRAMEBIT_FS_FREQ },
                    { BTC4148Setting.SETTING_DATA_REAR_PANEL_SOURCE, MessageNumberEnum.MSG_GET_DATA_REAR_PANEL_DATA_SOURCE },
                    { BTC4148Setting.SETTING_BT_ADDRESS, MessageNumberEnum.MSG_GET_BT_ADDR },
                    { BTC4148Setting.SETTING_BT_FRIENDLY_NAME, MessageNumberEnum.MSG_GET_BT_NAME },
                    { BTC4148Setting.SETTING_BT_ROLE, MessageNumberEnum.MSG_GET_BT_ROLE },
                    { BTC4148Setting.SETTING_REAR_PANEL_SAMPLE_RATE, MessageNumberEnum.MSG_GET_REAR_PANEL_AUDIO_SAMPLING_RATE },
                    { BTC4148Setting.SETTING_BT_COMMAND_TIMEOUT, MessageNumberEnum.MSG_GET_BT_COMMAND_TIMEOUT },
                    { BTC4148Setting.SETTING_AVRCP_VOLUME, MessageNumberEnum.MSG_GET_AVRCP_VOLUME },
                };
        }
        /// <summary>
        /// Only these three settings have a set message. Some of the others are changed through
        /// their own methods, such as SetBluetoothName, SetBluetoothRole or SetAvrcpVolume.
        /// </summary>
        private Dictionary<BTC4148Setting, MessageNumberEnum> buildSetSettingMap()
        {
            return new Dictionary<BTC4148Setting, MessageNumberEnum>
                {
                    { BTC4148Setting.SETTING_FRAMEBIT_FS_FREQ, MessageNumberEnum.MSG_SET_FRAMEBIT_FS_FREQ },
                    { BTC4148Setting.SETTING_DATA_REAR_PANEL_SOURCE, MessageNumberEnum.MSG_SET_DATA_REAR_PANEL_DATA_SOURCE },
                    { BTC4148Setting.SETTING_BT_COMMAND_TIMEOUT, MessageNumberEnum.MSG_SET_BT_COMMAND_TIMEOUT },
                };
        }

        public EvdavioInstrumentInfo getInstrumentInfo()
        {
            return _instrumentInfo;
        }

        public SerialPort GetInstrumentSerialPort()
        {
            return _instrumentSerialPort;
        }

        /// <summary>
        /// Writes the text through the port's Encoding without discarding pending input first, so
        /// unread replies from earlier commands stay in the buffer.
        /// </summary>
        private void sendCommandToInstrument(String command)
        {
            _instrumentSerialPort.Write(command.ToString());
        }

        private void sendCommandToInstrument(Byte[] command)
        {
            _instrumentSerialPort.Write(command, 0, command.Length);
        }

        private MessageNumberEnum getQueryMessageNumberEnumForSetting(BTC4148Setting whichSetting)
        {
            return this._getSettingMap[whichSetting];
        }

        private MessageNumberEnum getSetMessageNumberEnumForSetting(BTC4148Setting whichSetting)
        {
            return this._setSettingMap[whichSetting];
        }


        /// <summary>
        /// Sends a zero-payload query for the setting and returns the raw reply up to, but not
        /// including, the ':' terminator, with the leading '#' kept. The map lookup runs outside
        /// the try, so an unmapped setting throws instead of returning 'NoResponseError'.
        /// </summary>
        public string QueryInstrument(BTC4148Setting queryEnum)
        {
            MessageNumberEnum msgNum = getQueryMessageNumberEnumForSetting(queryEnum);

            // The message number goes on the wire as one character offset from '0' (0x30). Number
            // 7 becomes '7', and number 12 becomes '<' because the offset runs past the digits.
            Char msgNumChar = (Char)((Byte)msgNum + 0x30);

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('0');  // zero payload bytes
            queryCommand.Append(':');

            // Dropping stale input first makes the ReadTo below see the reply to this query rather
            // than leftovers from an earlier command.
            _instrumentSerialPort.DiscardInBuffer();
            _instrumentSerialPort.Write(queryCommand.ToString());
            
            try
            {
                // ReadTo blocks until ':' arrives or the port's ReadTimeout elapses. A timeout, a
                // closed port or any other exception is turned into the string 'NoResponseError'.
                return _instrumentSerialPort.ReadTo(":");
            }
            catch (Exception exception)
            {
                return "NoResponseError";
            }
        }

        /// <summary>
        /// Uses the same zero-payload query pattern as QueryInstrument, but returns only the text
        /// after the first '='.
        /// </summary>
        public string GetBtModuleFwVerString()
        {
            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_GET_BT_FW_VERSION + 0x30);

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('0');  // zero payload bytes
            queryCommand.Append(':');

            _instrumentSerialPort.DiscardInBuffer();
            _instrumentSerialPort.Write(queryCommand.ToString());

            string response;

            try
            {
                response = _instrumentSerialPort.ReadTo(":");

                int equalSignIndex = response.IndexOf('=');

                // A reply 'a=b' gives 'b'. With no '=', IndexOf gives -1 and the whole reply is
                // kept.
                response = response.Substring(equalSignIndex + 1);
            }
            catch (Exception exception)
            {
                response = "NoResponseError";
            }

            return response;
        }

        /// <summary>
        /// Sends the name as the payload, cut to Btc4148Limits.BT_FRIENDLY_NAME_LENGTH characters,
        /// and blocks until TransactionDone. A null name throws NullReferenceException before
        /// anything is sent.
        /// </summary>
        public void SetBluetoothName(string friendlyName)
        {
            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_SET_BT_NAME + 0x30);
            String trimmedName;

            // A 40-character name keeps only its first 32 characters.
            if (friendlyName.Length > Btc4148Limits.BT_FRIENDLY_NAME_LENGTH)
            {
                // too long, truncate it
                trimmedName = friendlyName.Substring(0, Btc4148Limits.BT_FRIENDLY_NAME_LENGTH);

            }
            else
            {
                // keep it as-is
                trimmedName = friendlyName;
            }

            int numPayloadBytes = trimmedName.Length;

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            // The length is one character offset from '0'. A 5-character name gives '5', 12 gives
            // '<', and the 32-character maximum gives 'P'.
            queryCommand.Append((Char)(0x30 + numPayloadBytes));
            queryCommand.Append(trimmedName);
            queryCommand.Append(':');

            _instrumentSerialPort.DiscardInBuffer();
            _instrumentSerialPort.Write(queryCommand.ToString());

            // wait for TransactionDone message, with a timeout
            this._waitForInstrumentToReportTransactionDone();
        }

        /// <summary>
        /// Asks the instrument to restore its factory settings and blocks until TransactionDone. A
        /// missing acknowledgement surfaces as the exception rethrown by the wait.
        /// </summary>
        public void RestoreFactoryDefaults()
        {
            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_RESTORE_FACTORY_DEFAULTS + 0x30);

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('0');  // no payload bytes
            queryCommand.Append(':');

            this.sendCommandToInstrument(queryCommand.ToString());

            // wait for TransactionDone message, with a timeout
            this._waitForInstrumentToReportTransactionDone();
        }

        /// <summary>
        /// Stores the present settings as power-on defaults, using the same zero-payload frame and
        /// TransactionDone wait as RestoreFactoryDefaults.
        /// </summary>
        public void SaveCurrentSettingsAsPowerOnDefaults()
        {
            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_SAVE_DEFAULTS + 0x30);

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('0');  // no payload bytes
            queryCommand.Append(':');

            this.sendCommandToInstrument(queryCommand.ToString());

            // wait for TransactionDone message, with a timeout
            this._waitForInstrumentToReportTransactionDone();
        }

        /// <summary>
        /// Sends the new source as the single payload entry and waits for TransactionDone.
        /// </summary>
        public void SetRearPanelDataSource(RearPanelDataSourceEnum newSource)
        {
            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_SET_DATA_REAR_PANEL_DATA_SOURCE + 0x30);

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('1');
            // Append(byte) writes the decimal text of the value, not a raw byte. The enum value is
            // shifted down by one, so value 1 sends '0' and value 2 sends '1'.
            queryCommand.Append((byte)(((byte)newSource) - 1));
            queryCommand.Append(':');

            this.sendCommandToInstrument(queryCommand.ToString());

            // wait for TransactionDone message, with a timeout
            this._waitForInstrumentToReportTransactionDone();
        }

        /// <summary>
        /// Returns right after writing, without DiscardInBuffer or a TransactionDone wait. Any
        /// acknowledgement stays in the input buffer until the next command that discards input.
        /// </summary>
        public void SetRearPanelSampleRate(SampleRateEnum newFs)
        {
            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_SET_REAR_PANEL_AUDIO_SAMPLING_RATE + 0x30);

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('1');

            // SR_44100 sends '1' and SR_48000 sends '2'. Any other value appends nothing, so the
            // frame ends right after the length character.
            switch (newFs)
            {
                case SampleRateEnum.SR_44100:
                    queryCommand.Append('1');
                    break;
                case SampleRateEnum.SR_48000:
                    queryCommand.Append('2');
                    break;
            }

            queryCommand.Append(':');

            this.sendCommandToInstrument(queryCommand.ToString());
        }

        /// <summary>
        /// Downloads the instrument's screen one pixel query at a time and writes it as a
        /// black-and-white BMP. The format reply gives the width and height. Capture mode is
        /// switched on before the pixel loop and off in a finally block, so a failing pixel parse
        /// still returns the instrument to normal mode. Progress is drawn in place on the console,
        /// and a failed save is printed rather than thrown.
        /// </summary>
        public void SaveScreenCaptureToFile(string filename)
        {
            // query the current operational screen image format
            string query = this.QueryScreenImageFormatFromInstrument();

            /* The response should be of the form "#*=320,128,2:" where "320" is the
             * width of the image", "128" is the height of the image, and "2" represents
             * a screen format value.
             */

            // trim off the leading "#*="
            int equalIndex = query.IndexOf('=');
            // With no '=' (for example the 'NoResponseError' fallback), IndexOf is -1 and the
            // whole string is kept. That string then splits into one token and takes the error
            // path below.
            string trimmedResponse = query.Substring(equalIndex + 1);

            // split into tokens, using comma as delimiter
            char[] charArr = new char[] { ',' };
            // '320,128,2' gives the tokens '320', '128' and '2'. The ':' terminator is already
            // gone because ReadTo strips it.
            string[] tokens = trimmedResponse.Split(charArr);
            // Fewer than three tokens ends the method before capture mode is touched or any file
            // is written.
            if (tokens.Length < 3)
            {
                System.Console.WriteLine("ERROR - unable to get the screen image format: {0}", query);
                return;
            }

            // get height & width as 32-bit signed int
            // ignore format for now since it's already known
            int width = int.Parse(tokens[0]);
            // int.Parse throws FormatException on non-numeric text. The parsing sits outside any
            // try, so that exception leaves this method.
            int height = int.Parse(tokens[1]);
            int depth = int.Parse(tokens[2]); // not needed here

            // specify the desired in-memory (i.e. not on disk) bitmap image format
            PixelFormat pixelFormat = PixelFormat.Format16bppArgb1555; // 16 bits per pixel

            // create an in-memory image
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(width, height, pixelFormat);

            System.Console.WriteLine("Capturing screen image.");

            // enable screen capture mode, instrument will hog CPU cycles
            // when screen-capture is complete, 'normal' mode is restored
            SetScreenCaptureState(true);

            // The cursor position is remembered so that each progress update overwrites the
            // previous one on the same console line.
            int consoleCursorX = System.Console.CursorLeft;
            int consoleCursorY = System.Console.CursorTop;
            
            // The finally block turns capture mode off even when UInt16.Parse throws on a bad
            // pixel reply. If enabling capture mode itself fails, the exception leaves before this
            // try is reached.
            try
            {
                // request pixel data pixel-by-pixel
                for (int yPos = 0; yPos < height; yPos++)
                {
                    // Progress is counted in finished rows, so row 64 of 128 shows 50 %. The loop
                    // never shows 100 %, which is written after it ends.
                    int percentComplete = (int)(((double)yPos / (double)height) * 100);

                    try
                    {
                        // SetCursorPosition throws when there is no console or the saved position
                        // is out of range. Such failures only cost the progress display.
                        System.Console.SetCursorPosition(consoleCursorX, consoleCursorY);
                        System.Console.Write("{0} %", percentComplete );
                    }
                    catch (Exception exception)
                    {
                        // eat any exceptions
                    }

                    // Each pixel takes one serial round trip, so a 320 by 128 screen takes 40,960
                    // queries.
                    for (int xPos = 0; xPos < width; xPos++)
                    {
                        UInt16 pixelIntensity = this.GetPixelValueFromInstrument(xPos, yPos);

                        // any lit pixel is shown as white, an unlit one as black
                        Color pixelColor = Color.Black;
                        // 0xFFFF is the value GetPixelValueFromInstrument returns when a read
                        // fails, so failed pixels come out black instead of white.
                        if (pixelIntensity > 0 && pixelIntensity != 0xFFFF)
                        {
                            pixelColor = Color.White;
                        }

                        bitmap.SetPixel(xPos, yPos, pixelColor );
                    }
                }
            }
            finally
            {
                // reset instrument back to 'normal' mode
                SetScreenCaptureState(false);
            }

            try
            {
                System.Console.SetCursorPosition(consoleCursorX, consoleCursorY);
                System.Console.Write("100 %");
            }
            catch (Exception exception)
            {
                // eat any exceptions
            }

            System.Console.WriteLine("");

            // add a 'nice' .BMP file extension if needed
            string bareFilename = Path.GetFileNameWithoutExtension(filename);
            // Path.GetExtension gives an empty string when the name has no extension, so 'screen'
            // becomes 'screen.bmp'. 'screen.png' keeps its name but is still written in BMP
            // format.
            if (string.IsNullOrEmpty(Path.GetExtension(filename)))
            {
                filename += ".bmp";
            }

            // attempt to save file
            try
            {
                System.Console.WriteLine("Saving screen image to: {0}", filename);
                // Save errors, such as a missing directory, are reported on the console and not
                // rethrown. The caller cannot tell from the return whether the file was written.
                bitmap.Save(filename, ImageFormat.Bmp);
            }
            catch( Exception exception )
            {
                System.Console.WriteLine("ERROR - unable to create file: {0}", filename);
            }

            // Runs after both a successful and a failed save.
            bitmap.Dispose();
        }

        /// <summary>
        /// Switches screen capture mode with a one-character payload ('1' on, '0' off) and blocks
        /// until TransactionDone. A missing acknowledgement is rethrown from the wait, so a failed
        /// enable ends SaveScreenCaptureToFile before any pixel is read.
        /// </summary>
        private void SetScreenCaptureState(bool newState)
        {
            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_SET_SCREEN_CAPTURE_STATE + 0x30);

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('1');
            if( newState )
            {
                queryCommand.Append('1');  // Enable Screen Capture Mode
            }
            else
            {
                queryCommand.Append('0');  // Disable Screen Capture Mode
            }
            queryCommand.Append(':');

            _instrumentSerialPort.DiscardInBuffer();
            _instrumentSerialPort.Write(queryCommand.ToString());

            // wait for TransactionDone message, with a timeout
            this._waitForInstrumentToReportTransactionDone();
        }

        /// <summary>
        /// Returns the raw format reply without its ':' terminator, or 'NoResponseError' on any
        /// read failure. The const is allowed because the enum-to-character arithmetic is evaluated
        /// at compile time.
        /// </summary>
        private string QueryScreenImageFormatFromInstrument()
        {
            const Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_GET_SCREEN_IMAGE_FORMAT + 0x30);

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('0');  // zero payload bytes
            queryCommand.Append(':');

            _instrumentSerialPort.DiscardInBuffer();
            _instrumentSerialPort.Write(queryCommand.ToString());

            try
            {
                return _instrumentSerialPort.ReadTo(":");
            }
            catch (Exception exception)
            {
                return "NoResponseError";
            }
        }

        /// <summary>
        /// Asks for one pixel and returns its numeric value. A read failure returns 0xFFFF, while a
        /// reply that is not a number from 0 to 65535 throws from UInt16.Parse.
        /// </summary>
        private UInt16 GetPixelValueFromInstrument(int x, int y)
        {
            const Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_GET_SCREEN_PIXEL + 0x30);

            // each coordinate is sent as exactly three digits
            string xString = x.ToString("D3");
            // D3 pads each coordinate to three digits, so (5, 127) becomes '005' and '127'.
            // Coordinates above 999 would take four digits and lengthen the payload.
            string yString = y.ToString("D3");

            // combine into payload, should be 3 + 1 + 3 + 1 = 8 bytes
            string strPayload = String.Format("{0},{1},", xString, yString);

            int numPayloadBytes = strPayload.Length;

            StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            // Append(int) writes the length as decimal text, so the 8-character payload gives '8',
            // the same character the 0x30 offset gives. The full frame for pixel (5, 127) reads
            // '#<n>8005,127,:'.
            queryCommand.Append(numPayloadBytes);
            queryCommand.Append(strPayload);
            queryCommand.Append(':');

            _instrumentSerialPort.DiscardInBuffer();
            _instrumentSerialPort.Write(queryCommand.ToString());

            string response = null;

            try
            {
                // Each pixel read waits up to the port's ReadTimeout, so a silent instrument makes
                // every pixel time out in turn.
                response = _instrumentSerialPort.ReadTo(":");
            }
            catch (Exception exception)
            {
                // return 0xFFFF as an error identifier
                System.Console.WriteLine("ERROR - unable to get pixel {0}, {1}", x, y);
                return 0xFFFF;
            }

            // trim off the leading "#*="
            int equalIndex = response.IndexOf('=');
            // Keeps the text after the first '='. ReadTo has already removed the ':' terminator.
            string trimmedResponse = response.Substring(equalIndex + 1);

            return UInt16.Parse(trimmedResponse);
        }

        /// <summary>
        /// If this object last asked for a terminal mode, a bare ESC is written first to leave it.
        /// Then a one-character mode frame is sent, and the TransactionDone wait runs with its
        /// failure ignored.
        /// </summary>
        public void SetBluetoothTerminalMode(BluetoothTerminalModeEnum newTerminalMode)
        {
            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_SET_BT_TERMINAL_MODE + 0x30);
            // let's first just try to disable any terminal mode
            if (_instrumentInBluetoothTerminalMode)
            {
                // from http://www.commfront.com/b5/terminal_mode/ //
                //to exit the terminal mode
                //
                // 1. Transparent Bridge Mode
                //      Hold the pio0 (GPIO5 on the EVM) high for longer than 100ms
                // 2. Bypass Mode
                //      Send Bypass exit message, or toggle pio0
                // 3. Smart Bridge Mode
                //      Send ESC character   

                string exitCommand = ((char)0x1b).ToString();

                // A failed ESC write is rethrown unchanged, so no mode frame is sent and the flag
                // keeps its value.
                try
                {
                    // The ESC goes out on its own, with no '#' framing and no wait, right before
                    // the mode frame.
                    _instrumentSerialPort.Write(exitCommand);
                }
                catch (Exception)
                {
                    // if this fails, don't continue
                    throw;
                }
            }

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('1');  // one payload byte

            // OFF sends '0', ASCII '1' and UPDATE '2'. The flag is set before the write. Invalid
            // or any other value appends nothing and leaves the flag unchanged.
            if (BluetoothTerminalModeEnum.OFF == newTerminalMode)
            {
                queryCommand.Append('0');
                this._instrumentInBluetoothTerminalMode = false;
            }
            else if (BluetoothTerminalModeEnum.ASCII == newTerminalMode)
            {
                queryCommand.Append('1');
                this._instrumentInBluetoothTerminalMode = true;
            }
            else if (BluetoothTerminalModeEnum.UPDATE == newTerminalMode)
            {
                queryCommand.Append('2');
                this._instrumentInBluetoothTerminalMode = true;
            }

            queryCommand.Append(':');

            try
            {
                _instrumentSerialPort.DiscardInBuffer();
                _instrumentSerialPort.Write(queryCommand.ToString());
            }
            catch (Exception)
            {
                // the new mode was not sent, and the ESC above has ended any terminal mode
                this._instrumentInBluetoothTerminalMode = false;
                throw;
            }

            // Because the wait's exception is swallowed, this method returns normally even when no
            // TransactionDone arrives.
            try
            {
                // wait for TransactionDone message, with a timeout
                this._waitForInstrumentToReportTransactionDone();
            }
            catch (Exception exception)
            {
                // this can happen if the instrument is the process of resetting after calling this
                // method.
            }
        }

        /// <summary>
        /// Starts a Bluetooth inquiry lasting timeout_sec seconds on the instrument and collects
        /// the #BtDev lines it reports until TransactionDone.
        /// </summary>
        public List<BtDeviceInfo> ScanForBluetoothDevices(int timeout_sec)
        {
            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_START_BT_INQUIRY + 0x30);

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('1');  // one payload byte
            // The timeout travels as one character whose code is the number of seconds. A
            // 10-second scan sends the character with code 10, not the text '10'.
            queryCommand.Append((char)timeout_sec);
            queryCommand.Append(':');

            _instrumentSerialPort.DiscardInBuffer();
            _instrumentSerialPort.Write(queryCommand.ToString());

            // the instrument reports what it finds while it scans, so a reply may take timeout_sec longer
            int readTimeout = _instrumentSerialPort.ReadTimeout;
            // An infinite read timeout already covers the scan, so only a finite one is stretched.
            // For example, 500 ms plus a 10 s scan gives 10,500 ms.
            if (readTimeout != SerialPort.InfiniteTimeout)
            {
                _instrumentSerialPort.ReadTimeout = readTimeout + timeout_sec * 1000;
            }

            List<BtDeviceInfo> resultList;
            try
            {
                resultList = _getListOfDetectedDevicesFromInstrument(_instrumentSerialPort);
            }
            finally
            {
                // The original read timeout is restored even when the list read throws, so later
                // commands keep their usual timeout.
                _instrumentSerialPort.ReadTimeout = readTimeout;
            }

            return resultList;
        }

        /// <summary>
        /// Requests the open link list and parses its #BtLink lines. No extra time is added, so
        /// each line must arrive within the port's ReadTimeout.
        /// </summary>
        public List<BtConnectionInfo> GetOpenBtConnections()
        {
            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_GET_OPEN_LINK_LIST + 0x30);

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('0');  // no payload bytes
            queryCommand.Append(':');

            _instrumentSerialPort.DiscardInBuffer();
            _instrumentSerialPort.Write(queryCommand.ToString());

            List<BtConnectionInfo> resultList = _getListOfOpenConnectionsFromInstrument(_instrumentSerialPort);

            return resultList;
        }

        /// <summary>
        /// Requests the detected-devices list and parses it with the same #BtDev reader as
        /// ScanForBluetoothDevices, under the port's normal ReadTimeout.
        /// </summary>
        public List<BtDeviceInfo> GetDetectedDevicesList()
        {
            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_GET_DETECTED_DEVICES_LIST + 0x30);

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('0');  // no payload bytes
            queryCommand.Append(':');

            _instrumentSerialPort.DiscardInBuffer();
            _instrumentSerialPort.Write(queryCommand.ToString());

            List<BtDeviceInfo> resultList = _getListOfDetectedDevicesFromInstrument(_instrumentSerialPort);

            return resultList;
        }

        /// <summary>
        /// Requests the profile/codec list and returns each angle-bracketed entry without its
        /// brackets. A reply with no '&lt;' gives an empty list.
        /// </summary>
        public List<string> GetProfileCodecList()
        {
            List<string> resultList = new List<string>();

            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_GET_PROFILE_CODEC_LIST + 0x30);

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('0');  // no payload bytes
            queryCommand.Append(':');

            _instrumentSerialPort.DiscardInBuffer();
            _instrumentSerialPort.Write(queryCommand.ToString());

            // Unlike QueryInstrument, this ReadTo is not wrapped in a try, so a timeout reaches
            // the caller as TimeoutException.
            string queryResult = _instrumentSerialPort.ReadTo(":");
            if (!string.IsNullOrEmpty(queryResult) && queryResult.Contains("<"))
            {
                // start at the first '<'
                int indexOfOpenAngleBrace = queryResult.IndexOf('<');
                // Text before the first '<' is dropped, and the rest is split on commas, so
                // '<x>,<y>' yields the two tokens '<x>' and '<y>'.
                queryResult = queryResult.Substring(indexOfOpenAngleBrace);

                // split into tokens, using comma as delimiter
                char[] charArr = new char[] { ',' };
                string[] tokens = queryResult.Split(charArr);

                foreach (string token in tokens)
                {
                    /* Trim off the leading '<' and the trailing '>'*/
                    string profileCodecPair = token.Substring(0, token.Length);
                    // Substring(1, Length - 1) drops the first character and Remove drops the
                    // last, so '<x y>' becomes 'x y'.
                    profileCodecPair = profileCodecPair.Substring(1, profileCodecPair.Length - 1);
                    profileCodecPair = profileCodecPair.Remove(profileCodecPair.Length - 1);

                    resultList.Add(profileCodecPair);
                }
            }

            return resultList;
        }

        /// <summary>
        /// Requests the pair list and reads reply lines until TransactionDone. Each #BtPair line
        /// becomes a BtDeviceInfo, and other lines are ignored.
        /// </summary>
        public List<BtDeviceInfo> GetPairedDevicesList()
        {
            List<BtDeviceInfo> resultList = new List<BtDeviceInfo>();

            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_GET_PAIR_LIST + 0x30);

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('0');  // no payload bytes
            queryCommand.Append(':');

            _instrumentSerialPort.DiscardInBuffer();
            _instrumentSerialPort.Write(queryCommand.ToString());

            BtDeviceInfo devInfo;
            bool timeToExit = false;
            while (!timeToExit)
            {
                // The 100 ms pause before each read adds to every line, so a list of 20 entries
                // takes at least two seconds.
                Thread.Sleep(100);
                string response = null;

                try
                {
                    response = _instrumentSerialPort.ReadTo(":");

                    if (response.Contains("TransactionDone"))
                    {
                        // look for "TransactionDone", indicating we can break out.  
                        timeToExit = true;
                        break;
                    }
                    else if (response.StartsWith("#BtPair="))
                    {
                        // trim off the leading "#BtPair="
                        int equalSignIndex = response.IndexOf('=');
                        response = response.Substring(equalSignIndex + 1);

                        /* The response string should be the readable MAC address: a concatenation of the 6 digit hexidecimal pairs, 
                         * followed by a semicolon, followed by a friendly name (aka 'pretty name'), which can be up to 32
                         * characters, but could also be empty.
                         * 
                         * The portion from the beginning of the string to the semicolon will be the readable MAC address.
                         * The portion from the semicolon to the end of the string will be the friendly ('pretty') name.
                         */

                        string[] tokens = response.Split(';');

                        // '0123456789AB;Phone' gives the address '0123456789AB' and the name
                        // 'Phone'. With no ';' the name is empty, and any text after a second ';'
                        // is dropped.
                        string macAddress = tokens[0];
                        string friendlyName = tokens.Length > 1 ? tokens[1] : "";

                        devInfo = new BtDeviceInfo(macAddress, friendlyName);

                        resultList.Add(devInfo);
                    }
                }
                catch (Exception exception)
                {
                    // a line that can't be parsed is skipped; a read that fails (no reply within the port's
                    // read timeout, or the port is gone) ends the list
                    if (response == null) throw;
                }
            }

            return resultList;
        }

        /// <summary>
        /// Clears the instrument's pair list and blocks until TransactionDone.
        /// </summary>
        public void ClearPairList()
        {
            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_CLEAR_PAIR_LIST + 0x30);

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('0');  // no payload bytes
            queryCommand.Append(':');

            _instrumentSerialPort.DiscardInBuffer();
            _instrumentSerialPort.Write(queryCommand.ToString());

            // wait for TransactionDone message, with a timeout
            this._waitForInstrumentToReportTransactionDone();
        }

        /* Parses the list of detected devices reported by the instrument */
        private List<BtDeviceInfo> _getListOfDetectedDevicesFromInstrument(SerialPort instrumentSerialPort)
        {
            // Reads lines until TransactionDone. A line starting '#BtDev=' becomes a device, other
            // lines are skipped, and a failed read ends the method by rethrowing.
            List<BtDeviceInfo> resultList = new List<BtDeviceInfo>();

            bool timeToExit = false;
            while (!timeToExit)
            {
                Thread.Sleep(100);
                string response = null;

                try
                {
                    response = _instrumentSerialPort.ReadTo(":");

                    if (response.Contains("TransactionDone"))
                    {
                        // look for "TransactionDone", indicating we can break out.  
                        timeToExit = true;
                        break;
                    }
                    else if (response.StartsWith("#BtDev="))
                    {
                        // trim off the leading "#BtDev="
                        int equalSignIndex = response.IndexOf('=') + 1;
                        // The address is exactly the 12 characters after '=', and the name is
                        // everything after the first comma, so '#BtDev=0123456789AB,Speaker' gives
                        // '0123456789AB' and 'Speaker'. A line too short for 12 characters throws
                        // ArgumentOutOfRangeException, and the catch below skips it.
                        string macAddress = response.Substring(equalSignIndex, 12);

                        int commaIndex = response.IndexOf(',') + 1;
                        // With no comma, IndexOf gives -1, so the name becomes the whole reply
                        // line.
                        string friendlyName = response.Substring(commaIndex);

                        BtDeviceInfo devInfo = new BtDeviceInfo(macAddress, friendlyName);

                        resultList.Add(devInfo);
                    }
                }
                catch (Exception exception)
                {
                    // a line that can't be parsed is skipped; a read that fails (no reply within the port's
                    // read timeout, or the port is gone) ends the list
                    if (response == null) throw;
                }
            }

            return resultList;
        }

        /// <summary>
        /// Reads lines until TransactionDone. Each #BtLink line is split on spaces, with fields 3
        /// and 4 giving the profile and remote address; the later fields depend on the profile.
        /// </summary>
        private List<BtConnectionInfo> _getListOfOpenConnectionsFromInstrument(SerialPort instrumentSerialPort)
        {
            List<BtConnectionInfo> resultList = new List<BtConnectionInfo>();

            bool timeToExit = false;
            while (!timeToExit)
            {
                Thread.Sleep(100);
                string response = null;

                try
                {
                    response = _instrumentSerialPort.ReadTo(":");

                    if (response.Contains("TransactionDone"))
                    {
                        // look for "TransactionDone", indicating we can break out.  
                        timeToExit = true;
                        break;
                    }
                    else if (response.StartsWith("#BtLink="))
                    {
                        // trim off the leading "#BtLink="
                        int equalSignIndex = response.IndexOf('=') + 1;
                        response = response.Substring(equalSignIndex);

                        /* Split the remainder into an array of space-separated sub-tokens */
                        string[] subTokens = response.Split( new char[] {' '} );

                        BtConnectionInfo btConnectionInfo = new BtConnectionInfo();

                        // Fields 0 to 2 are not read. A line with fewer fields than a branch
                        // indexes throws IndexOutOfRangeException and is skipped by the catch
                        // below.
                        btConnectionInfo.ProfileText = subTokens[3];
                        btConnectionInfo.RemoteDeviceBtAddress = subTokens[4];
                        // A2DP takes the codec and rate from fields 5 and 6. AVRCP has no codec,
                        // so '---' is stored and field 5 is the rate. For HFP, field 5 'NB' or
                        // 'WB' becomes a codec name with a fixed 8 or 16 kHz rate.
                        if (string.Equals("A2DP", btConnectionInfo.ProfileText))
                        {
                            btConnectionInfo.CodecText = subTokens[5];
                            btConnectionInfo.SampleRate = subTokens[6];
                        }
                        else if (string.Equals("AVRCP", btConnectionInfo.ProfileText))
                        {
                            btConnectionInfo.CodecText = "---";
                            btConnectionInfo.SampleRate = subTokens[5];
                        }
                        else if (string.Equals("HFP", btConnectionInfo.ProfileText))
                        {
                            string hfpResponse = subTokens[5];
                            // Any HFP value other than NB or WB, and any profile not listed,
                            // leaves CodecText and SampleRate null in the added entry.
                            if (string.Equals("NB", hfpResponse))
                            {
                                btConnectionInfo.CodecText = BluetoothCodec.NARROW_BAND.ToString();
                                btConnectionInfo.SampleRate = "8 kHz";
                            }
                            else if (string.Equals("WB", hfpResponse))
                            {
                                btConnectionInfo.CodecText = BluetoothCodec.WIDE_BAND.ToString();
                                btConnectionInfo.SampleRate = "16 kHz";
                            }
                        }
                        
                        resultList.Add(btConnectionInfo);
                    }
                }
                catch (Exception exception)
                {
                    // a line that can't be parsed is skipped; a read that fails (no reply within the port's
                    // read timeout, or the port is gone) ends the list
                    if (response == null) throw;
                }
            }

            return resultList;
        }

        /// <summary>
        /// Starts a connection to the address with the given profile and waits for a #BtCallStatus
        /// reply. It returns CONNECTED or FAILED from that reply, or Invalid when a read fails
        /// before one arrives.
        /// </summary>
        public BluetoothCallStatus ConnectToBluetoothDevice(string btAddress, BluetoothProfile desiredProfile)
        {
            BluetoothCallStatus status = BluetoothCallStatus.Invalid;

            // message includes the 12-byte MAC address and a 1-byte profile.
            int messageLength = btAddress.Length;
            // A 12-character address gives a length of 13, sent as the character 0x30 + 13, which
            // is '='.
            messageLength++;  // for the profile.

            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_START_BT_CONNECTION + 0x30);

            System.Text.StringBuilder command = new StringBuilder();

            command.Append('#');
            command.Append(msgNumChar);
            command.Append((Char)(0x30 + messageLength));
            command.Append(btAddress);
            // Append(byte) writes the profile number as decimal text, so A2DP sends '1' and HFP
            // sends '2'. Each is one character, which matches the +1 above.
            command.Append((byte)desiredProfile);
            command.Append(':');

            _instrumentSerialPort.DiscardInBuffer();
            _instrumentSerialPort.Write(command.ToString());

            // wait for success or failure, not necessarily a full timeout
            bool timeToExit = false;
            while (!timeToExit)
            {
                // Give the instrument time to respond
                Thread.Sleep(100);

                string response = null;

                try
                {
                    response = _instrumentSerialPort.ReadTo(":");

                    // Lines other than the two status prefixes, such as TransactionDone, are
                    // skipped, and reading continues.
                    if (response.StartsWith("#BtCallStatus=connected"))
                    {
                        status = BluetoothCallStatus.CALL_STATUS_CONNECTED;
                        timeToExit = true;
                    }
                    else if (response.StartsWith("#BtCallStatus=failed"))
                    {
                        status = BluetoothCallStatus.CALL_STATUS_FAILED;
                        timeToExit = true;
                    }
                }
                catch (Exception exception)
                {
                    // no status within the port's read timeout, or the port is gone: the status stays Invalid
                    timeToExit = true;
                }
            }

            return status;
        }

        /// <summary>
        /// Closes every open Bluetooth link and blocks until TransactionDone.
        /// </summary>
        public void CloseAllOpenBtConnections()
        {
           Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_DISCONNECT_ALL + 0x30);

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('0');  // no payload bytes
            queryCommand.Append(':');

            _instrumentSerialPort.DiscardInBuffer();
            _instrumentSerialPort.Write(queryCommand.ToString());

            // wait for TransactionDone message, with a timeout
            this._waitForInstrumentToReportTransactionDone();
        }

        public void SetBluetoothRole(BluetoothRole desiredRole)
        {
            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_SET_BT_ROLE + 0x30);
            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('1');  // one payload byte

            // SOURCE sends '1' and SINK sends '2'. Invalid appends nothing, so the frame ends
            // right after the length character.
            switch (desiredRole)
            {
                case BluetoothRole.SOURCE:
                    queryCommand.Append('1');
                    break;
                case BluetoothRole.SINK:
                    queryCommand.Append('2');
                    break;
            }
            queryCommand.Append(':');

            _instrumentSerialPort.DiscardInBuffer();
            _instrumentSerialPort.Write(queryCommand.ToString());

            // wait for TransactionDone message, with a timeout
            this._waitForInstrumentToReportTransactionDone();
        }

        public void SetA2dpAudioState(OnOffEnum newA2dpAudioState)
        {
            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_SET_A2DP_AUDIO_STATE + 0x30);

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('1');  // one payload byte

            // On sends '1' and Off sends '0'. Any other value appends nothing.
            switch (newA2dpAudioState)
            {
                case OnOffEnum.On:
                    queryCommand.Append('1');
                    break;
                case OnOffEnum.Off:
                    queryCommand.Append('0');
                    break;
            }
            queryCommand.Append(':');

            _instrumentSerialPort.DiscardInBuffer();
            _instrumentSerialPort.Write(queryCommand.ToString());

            // wait for TransactionDone message, with a timeout
            this._waitForInstrumentToReportTransactionDone();
        }

        public void SetHfpAudioState(OnOffEnum newHfpAudioState)
        {
            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_SET_HFP_AUDIO_STATE + 0x30);

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('1');  // one payload byte

            // Uses the same encoding as SetA2dpAudioState: On sends '1' and Off sends '0'.
            switch (newHfpAudioState)
            {
                case OnOffEnum.On:
                    queryCommand.Append('1');
                    break;
                case OnOffEnum.Off:
                    queryCommand.Append('0');
                    break;
            }
            queryCommand.Append(':');

            _instrumentSerialPort.DiscardInBuffer();
            _instrumentSerialPort.Write(queryCommand.ToString());

            // wait for TransactionDone message, with a timeout
            this._waitForInstrumentToReportTransactionDone();
        }

        public void SetBluetoothProfileCodec(BluetoothProfile desiredProfile, BluetoothCodec desiredCodec)
        {
            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_SET_PROFILE_CODEC + 0x30);

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('2');  // two payload bytes
            // Append(int) writes the enum values as decimal text. Each is a single digit because
            // the defined values stop at 2 and 6, so A2DP with AAC sends '13'.
            queryCommand.Append(((int)desiredProfile)); 
            queryCommand.Append((int )desiredCodec);
            queryCommand.Append(':');

            _instrumentSerialPort.DiscardInBuffer();
            _instrumentSerialPort.Write(queryCommand.ToString());

            // wait for TransactionDone message, with a timeout
            this._waitForInstrumentToReportTransactionDone();
        }

        /// <summary>
        /// Resets the instrument's Bluetooth radio and blocks until TransactionDone.
        /// </summary>
        public void ResetBluetoothRadio()
        {
            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_RESET_BT + 0x30);

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('0');
            queryCommand.Append(':');

            _instrumentSerialPort.DiscardInBuffer();
            _instrumentSerialPort.Write(queryCommand.ToString());

            // wait for TransactionDone message, with a timeout
            this._waitForInstrumentToReportTransactionDone();
        }

        public void SetBluetoothCommandTimeout(int newTimeout)
        {
            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_SET_BT_COMMAND_TIMEOUT + 0x30);

            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('1');
            // The timeout goes as one character whose code is the value, so 5 sends the character
            // with code 5, not the text '5'. Casting to Char keeps only the low 16 bits.
            queryCommand.Append((Char)newTimeout);
            queryCommand.Append(':');

            _instrumentSerialPort.DiscardInBuffer();
            _instrumentSerialPort.Write(queryCommand.ToString());

            // wait for TransactionDone message, with a timeout
            this._waitForInstrumentToReportTransactionDone();
        }

        public void SetAvrcpVolume(int newVolume)
        {
            Char msgNumChar = (Char)((Byte)MessageNumberEnum.MSG_SET_AVRCP_VOLUME + 0x30);
            
            System.Text.StringBuilder queryCommand = new StringBuilder();

            queryCommand.Append('#');
            queryCommand.Append(msgNumChar);
            queryCommand.Append('1');
            // Uses the same single-character encoding as the command timeout, so a volume of 100
            // sends the character with code 100, which is 'd'.
            queryCommand.Append((Char)newVolume);
            queryCommand.Append(':');

            _instrumentSerialPort.DiscardInBuffer();
            _instrumentSerialPort.Write(queryCommand.ToString());

            // wait for TransactionDone message, with a timeout
            this._waitForInstrumentToReportTransactionDone();
        }

        /// <summary>
        /// Blocks until a reply line containing TransactionDone arrives, discarding other lines.
        /// Each read waits up to the port's ReadTimeout, and a TimeoutException is rethrown. There
        /// is no overall limit, so a steady stream of other replies keeps it reading.
        /// </summary>
        private void _waitForInstrumentToReportTransactionDone()
        {
            bool timeToExit = false;
            while (!timeToExit)
            {
                // Every read is preceded by a 100 ms pause, so even an immediate acknowledgement
                // costs at least 100 ms.
                Thread.Sleep(100);

                try
                {
                    string response = _instrumentSerialPort.ReadTo(":");

                    if (response.Contains("TransactionDone"))
                    {
                        // look for "TransactionDone", indicating we can break out.  
                        timeToExit = true;
                        break;
                    }
                }
                catch (Exception exception)
                {
                    // no TransactionDone within the port's read timeout, or the port is gone: the caller must know
                    throw;
                }
            }
        }
    } // eof class BTC4148Control
}
