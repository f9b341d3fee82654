/*
 * Drives one BTC-4149 instrument over a serial port by writing short ASCII command frames and
 * reading colon-terminated replies. A constructor first binds the port, either the one passed in
 * or the first scanned port whose model string is BTC-4149, and reads the instrument info. Each
 * command is '#', a message-number character, a length character, the payload and ':', and most
 * methods discard the input buffer before writing it. Replies are read with ReadTo(":") in stream
 * order. Single-answer queries read one line, while setters and list queries keep reading until a
 * line containing TransactionDone. Each call therefore expects the incoming data to belong to its
 * own request.
 */
namespace BTC4149DotNetInterface
{
    using System;
    using System.Text;
    using EvdavioCommonDotNet;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Drawing;

    /// <summary>
	/// Controls a BTC-4149 Bluetooth codec instrument
	/// </summary>
    public class BTC4149Control : IBTC4149DotNetInterface
    {
        private const int NUM_BYTES_FOR_FLOAT_VALUE = 7;

        private const string FLOAT_FORMAT_STRING = "%07.0f";

        // Microchip's Vendor ID
        private const int MICROCHIP_USB_VID = 0x04D8;

        // constructor inputs 
        private SerialPort _instrumentSerialPort;

        /// <summary>
        /// Holds the instrument info read at construction. The parameterized constructor also
        /// stores the caller's connection number in it.
        /// </summary>
        private EvdavioInstrumentInfo _instrumentInfo;

        /// <summary>
        /// Lookup from setting to query message, used by QueryInstrument. A setting missing from it
        /// makes the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        private Dictionary<BTC4149Setting, MessageNumberEnum> _getSettingMap;
        private Dictionary<BTC4149Setting, MessageNumberEnum> _setSettingMap;

        /// <summary>
        /// True after SetBluetoothTerminalMode has selected ASCII or UPDATE. While it is true, the
        /// next mode change first sends ESC to the instrument.
        /// </summary>
        private bool _instrumentInBluetoothTerminalMode;  

        /// <summary>
        /// Binds to a port the caller has already chosen. It rejects the port unless the instrument
        /// info read from it reports model BTC-4149.
        /// </summary>
        public BTC4149Control(SerialPort instrumentSerialPort, int connectionNumber)
        {
            _instrumentInBluetoothTerminalMode = false;

            _getSettingMap = buildGetSettingMap();
            _setSettingMap = buildSetSettingMap();

            this._instrumentSerialPort = instrumentSerialPort;
            this._instrumentInfo = EvdavioInstrumentInfo.readInstrumentInfo(_instrumentSerialPort);
            // Only this constructor records the connection number. The scanning constructor leaves
            // whatever readInstrumentInfo set.
            this._instrumentInfo.InstrumentConnectionNumber = connectionNumber;

            // Make sure this instrument is a BTC-4149
            if (0 != string.Compare(_instrumentInfo.ModelString, "BTC-4149"))
            {
                // string.Compare here is case-sensitive and exact, so 'btc-4149', or a model
                // string with extra text, is rejected with a SystemException.
                throw (new SystemException("Detected instrument is not a BTC-4149."));
            }
        }

        /// <summary>
        /// Finds the instrument itself by asking each port from the Evdavio scan for its model
        /// string and keeping the first one that reports BTC-4149. If none matches, the port and
        /// instrument info fields stay null and the terminal-mode flag keeps its default of false.
        /// </summary>
        public BTC4149Control()
        {
            _getSettingMap = buildGetSettingMap();
            _setSettingMap = buildSetSettingMap();

            EvdavioInstrumentDetector instrumentDetector = new EvdavioInstrumentDetector();
            SerialPort[] allWindowsDetectedSerialPorts = instrumentDetector.scanForEvdavioDeviceSerialPorts();

            // Loop thorugh each serial port in the system, and then read model string from instrument.
            // Determine if detected instrument matches the selected type.
            foreach (SerialPort serialPort in allWindowsDetectedSerialPorts)
            {
                // Null entries in the scan result are skipped without being queried.
                if (null != serialPort)
                {
                    // This returned string needs to be in the form ModelString=BTC-4149
                    string instrumentModelString = EvdavioInstrumentInfo.getModelString(serialPort);
                    // A null or empty reply is left as it is and fails the comparison below.
                    if (!String.IsNullOrEmpty(instrumentModelString))
                    {
                        // Should be "ModelString=BTC-4149", so make it "BTC-4149"
                        instrumentModelString = instrumentModelString.Substring(instrumentModelString.IndexOf('=') + 1);
                        // Trim removes surrounding whitespace or line endings that would otherwise
                        // fail the exact comparison.
                        instrumentModelString = instrumentModelString.Trim();
                    }

                    // See if this one is the type we seek
                    if (0 == string.Compare(instrumentModelString, "BTC-4149"))
                    {
                        // The first matching port is kept and read for full instrument info. The
                        // break stops the loop, so no later port is queried.
                        _instrumentSerialPort = serialPort;
                        _instrumentInfo = EvdavioInstrumentInfo.readInstrumentInfo(_instrumentSerialPort);
                        break;
                    }

                } // if (null != serialPort)

            } // foreach (SerialPort serialPort in allWindowsDetectedSerialPorts)
        } // ctor()

        /// <summary>
        /// In case the caller forgets to do it.
        /// </summary>
        ~BTC4149Control()
        {
            // Close can throw if the port is already gone. The exception is swallowed because an
            // exception escaping a finalizer ends the process.
            if (null != _instrumentSerialPort)
            {
                try
                {
                    _instrumentSerialPort.Close();
                }
                catch (SystemException)
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Maps each queryable setting to its GET message. It covers 13 settings, and
        /// QueryInstrument accepts only these.
        /// </summary>
        private Dictionary<BTC4149Setting, MessageNumberEnum> buildGetSettingMap()
        {
            return new Dictionary<BTC4149Setting, MessageNumberEnum>
                {
                    {BTC4149Setting.SETTING_FRAMEBIT_FS_FREQ, MessageNumberEnum.MSG_GET_FRAMEBIT_FS_FREQ},
                    {BTC4149Setting.SETTING_DATA_REAR_PANEL_SOURCE, MessageNumberEnum.MSG_GET_DATA_REAR_PANEL_DATA_SOURCE},
                    {BTC4149Setting.SETTING_BT_ADDRESS, MessageNumberEnum.MSG_GET_BT_ADDR},
                    {BTC4149Setting.SETTING_BT_FRIENDLY_NAME, MessageNumberEnum.MSG_GET_BT_NAME},
                    {BTC4149Setting.SETTING_BT_ROLE, MessageNumberEnum.MSG_GET_BT_ROLE},
                    {BTC4149Setting.SETTING_REAR_PANEL_SAMPLE_RATE, MessageNumberEnum.MSG_GET_REAR_PANEL_AUDIO_SAMPLING_RATE},
                    {BTC4149Setting.SETTING_BT_COMMAND_TIMEOUT, MessageNumberEnum.MSG_GET_BT_COMMAND_TIMEOUT},
                    {BTC4149Setting.SETTING_AVRCP_VOLUME, MessageNumberEnum.MSG_GET_AVRCP_VOLUME},
                    {BTC4149Setting.SETTING_HFP_VOLUME, MessageNumberEnum.MSG_GET_HFP_VOLUME},
                    {BTC4149Setting.SETTING_HFP_MIC_GAIN, MessageNumberEnum.MSG_GET_HFP_MIC_GAIN},
                    {BTC4149Setting.SETTING_MITM_STATE, MessageNumberEnum.MSG_GET_MITM_STATE},
                    {BTC4149Setting.SETTING_BT_PAIR_PIN, MessageNumberEnum.MSG_GET_BT_PIN},
                    {BTC4149Setting.SETTING_HFP_SCO_ROLE, MessageNumberEnum.MSG_GET_HFP_SCO_ROLE},
                };
        }

        /// <summary>
        /// Maps the three writable settings to their SET messages.
        /// </summary>
        private Dictionary<BTC4149Setting, MessageNumberEnum> buildSetSettingMap()
        {
            return new Dictionary<BTC4149Setting, MessageNumberEnum>
                {
                    {BTC4149Setting.SETTING_FRAMEBIT_FS_FREQ, MessageNumberEnum.MSG_SET_FRAMEBIT_FS_FREQ},
                    {BTC4149Setting.SETTING_DATA_REAR_PANEL_SOURCE, MessageNumberEnum.MSG_SET_DATA_REAR_PANEL_DATA_SOURCE},
                    {BTC4149Setting.SETTING_BT_COMMAND_TIMEOUT, MessageNumberEnum.MSG_SET_BT_COMMAND_TIMEOUT},
                };
        }


        /// <summary>
        /// Returns with the PTD instrument info structure
        /// </summary>
        /// <returns></returns>
        public EvdavioInstrumentInfo getInstrumentInfo()
        {
            // This is null if the scanning constructor found no BTC-4149.
            return _instrumentInfo;
        }

        /// <summary>
        /// Returns the serial port object for communication to the instrument
        /// </summary>
        /// <returns></returns>
        public SerialPort GetInstrumentSerialPort()
        {
            // Exposes the live port. Anything a caller writes through it shares the reply stream
            // these methods read.
            return _instrumentSerialPort;
        }

        /// <summary>
        /// Sends a message to the instrument using an ASCII string
        /// </summary>
        /// <param name="command"></param>
        private void sendCommandToInstrument(string command)
        {
            // Writes the text through the port's Encoding. It does not discard the input buffer
            // first, unlike most commands below.
            this._instrumentSerialPort.Write(command.ToString());
        }

        /// <summary>
        /// Sends a message to the instrument using binary data
        /// </summary>
        /// <param name="command"></param>
        private void sendCommandToInstrument(byte[] command)
        {
            this._instrumentSerialPort.Write(command, 0, command.Length);
        }

        /// <summary>
        /// Given a setting enum, returns the query (GET) MessageNumberEnum
        /// </summary>
        /// <param name="whichSetting"></param>
        /// <returns></returns>
        private MessageNumberEnum getQueryMessageNumberEnumForSetting(BTC4149Setting whichSetting)
        {
            // Throws KeyNotFoundException for a setting not listed in buildGetSettingMap.
            return (_getSettingMap[whichSetting]);
        }

        /// <summary>
        /// Given a setting enum, returns the set (SET) MessageNumberEnum
        /// </summary>
        /// <param name="whichSetting"></param>
        /// <returns></returns>
        private MessageNumberEnum getSetMessageNumberEnumForSetting(BTC4149Setting whichSetting)
        {
            return _setSettingMap[whichSetting];
        }

        /// <summary>
        /// Queries arbitrary setting from instrument.
        /// </summary>
        /// <param name="queryEnum"></param>
        /// <returns></returns>
        public string QueryInstrument(BTC4149Setting queryEnum)
        {
            // Get Setting enum, and build command to send to instrument.
            MessageNumberEnum messageEnum = getQueryMessageNumberEnumForSetting(queryEnum);
            // The message number travels as one character offset from '0'. Enum value 5 becomes
            // '5', and value 17 becomes 'A', because '0' is code 48 and code 65 is 'A'.
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            // '0' is the payload length character. A query carries no payload, so the whole frame
            // is '#', the number character, '0' and ':'.
            outboundString.Append('0');
            outboundString.Append(':');
            // Both buffers are cleared so that stale bytes neither precede this reply nor trail
            // behind this command.
            this._instrumentSerialPort.DiscardInBuffer();
            this._instrumentSerialPort.DiscardOutBuffer();
            // Send the command to the instrument
            this._instrumentSerialPort.Write(outboundString.ToString());
            string responseString;
            
            // Now try to read a reply in
            try
            {
                // ReadTo blocks until ':' arrives or ReadTimeout elapses, and returns the text
                // before the colon. The reply therefore keeps its 'NAME=value' prefix, as in the
                // 'HFP_SCO_ROLE=MASTER' that GetDesiredHfpScoRole compares against.
                responseString = this._instrumentSerialPort.ReadTo(":");
            }
            catch (System.Exception)
            {
                // Any read failure, a timeout included, becomes this marker string rather than an
                // exception, so callers must compare against it.
                responseString = "NoResponseError";
            }

            return responseString;
        }

        /// <summary>
        /// Reads the Bluetooth module firmware version and returns only the text after the first
        /// '='.
        /// </summary>
        public string GetBtModuleFwVerString()
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_GET_BT_FW_VERSION;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append('0');
            outboundString.Append(':');
            // Only the input buffer is discarded here, not the output buffer as in
            // QueryInstrument.
            this._instrumentSerialPort.DiscardInBuffer();
            this._instrumentSerialPort.Write(outboundString.ToString());

            string responseString;
            try
            {
                responseString = this._instrumentSerialPort.ReadTo(":");
                int equalsCharIndex = responseString.IndexOf('=');
                // If the reply has no '=', IndexOf is -1 and Substring(0) returns the whole reply
                // unchanged.
                responseString = responseString.Substring(equalsCharIndex+1);
            }
            catch (System.Exception)
            {
                responseString = "NoResponseError";
            }

            return responseString;
        }

        /// <summary>
        /// Asks for the stored link key of a 12-character Bluetooth address. It returns the key or
        /// one of the markers InvalidBtAddress, NoLinkKey or NoResponseError, and never throws for
        /// a failed read.
        /// </summary>
        public string GetBluetoothLinkKey(string btAddress)
        {
            string linkKey = "Error";

            // Only the length is checked, and any 12 characters are sent as the address. A null
            // address throws NullReferenceException here.
            if (12 == btAddress.Length)
            {
                MessageNumberEnum messageEnum = MessageNumberEnum.MSG_GET_BT_LINK_KEY;
                char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

                StringBuilder outboundString = new StringBuilder();
                outboundString.Append('#');
                outboundString.Append(btc4149MessageNumber);
                // The length character is '0' plus the payload length. For 12 that is code 60, the
                // character '<'.
                outboundString.Append((char)('0' + btAddress.Length));
                outboundString.Append(btAddress);
                outboundString.Append(':');
                this._instrumentSerialPort.DiscardInBuffer();
                this._instrumentSerialPort.Write(outboundString.ToString());

                try
                {
                    linkKey = this._instrumentSerialPort.ReadTo(":");
                    int equalsCharIndex = linkKey.IndexOf('=');
                    linkKey = linkKey.Substring(equalsCharIndex + 1);
                    // A key is accepted only when it is exactly 32 characters long. Any other
                    // length, an empty value included, becomes NoLinkKey.
                    if (32 != linkKey.Length)
                    {
                        linkKey = "NoLinkKey";
                    }
                }
                catch (System.Exception)
                {
                    linkKey = "NoResponseError";
                }
            }
            else
            {
                linkKey = "InvalidBtAddress";
            }

            return (linkKey);

        } // GetBluetoothLinkKey(...)


        /// <summary>
        /// Returns the RSSI reported for a 12-character address. -127 stands for each failure: a
        /// wrong address length, no reply, or a value that int.TryParse rejects.
        /// </summary>
        public int GetBluetoothRssiLevel(string btAddress)
        {
            int rssiLevel = -127;

            if (12 == btAddress.Length)
            {
                MessageNumberEnum messageEnum = MessageNumberEnum.MSG_GET_RSSI;
                char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

                StringBuilder outboundString = new StringBuilder();
                outboundString.Append('#');
                outboundString.Append(btc4149MessageNumber);
                outboundString.Append((char)('0' + btAddress.Length));
                outboundString.Append(btAddress);
                outboundString.Append(':');
                this._instrumentSerialPort.DiscardInBuffer();
                this._instrumentSerialPort.Write(outboundString.ToString());

                try
                {
                    string responseString = this._instrumentSerialPort.ReadTo(":");
                    int equalsCharIndex = responseString.IndexOf('=');
                    // The text after '=' must be a plain integer. For example, a reply 'name=-62'
                    // yields -62, while 'name=' or 'name=abc' leaves the -127 flag.
                    if (!int.TryParse(responseString.Substring(equalsCharIndex + 1), out rssiLevel))
                    {
                        rssiLevel = -127;   // error flag
                    }
                }
                catch (System.Exception)
                {
                    rssiLevel = -127;   // error flag
                }
            }
            else
            {
                rssiLevel = -127;   // error flag
            }

            return (rssiLevel);

        } // GetBluetoothRssiLevel(...)

        /// <summary>
        /// Changes the friendly name of the module
        /// </summary>
        /// <param name="friendlyName"></param>
        public void SetBluetoothName(string friendlyName)
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_SET_BT_NAME;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            // truncate to friendly name max length
            if (friendlyName.Length > Btc4148Limits.BT_FRIENDLY_NAME_LENGTH)
            {
                friendlyName = friendlyName.Substring(0, Btc4148Limits.BT_FRIENDLY_NAME_LENGTH);
            }

            int friendlyNameStrLength = friendlyName.Length;

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            // The length travels as one character offset from '0', so a 5-character name is sent
            // as '5' followed by the name. An empty name sends '0' and no text.
            outboundString.Append((char)('0' + friendlyNameStrLength));
            outboundString.Append(friendlyName);
            outboundString.Append(':');
            this._instrumentSerialPort.DiscardInBuffer();
            this._instrumentSerialPort.Write(outboundString.ToString());

            // Blocks until a line containing TransactionDone arrives. A timeout while waiting
            // propagates to the caller.
            _waitForInstrumentToReportTransactionDone();

        } // SetBluetoothName(...)


        /// <summary>
        /// Changes the PIN/Passkey to be used for pairing with other Bluetooth devices.
        /// </summary>
        /// <param name="pinString"></param>
        public void SetBluetoothPairPin(string pinString)
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_SET_BT_PIN;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            // truncate to PIN max length
            if (pinString.Length > Btc4148Limits.BT_PIN_LENGTH)
            {
                pinString = pinString.Substring(0, Btc4148Limits.BT_PIN_LENGTH);
            }

            int pinStringLength = pinString.Length;

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append((char)('0' + pinStringLength));
            outboundString.Append(pinString);
            outboundString.Append(':');
            this._instrumentSerialPort.DiscardInBuffer();
            this._instrumentSerialPort.Write(outboundString.ToString());

            _waitForInstrumentToReportTransactionDone();

        } // SetBluetoothPairPin(...)

        /// <summary>
        /// Sets the desired master/slave role for HFP/HFS SCO Link establishment.
        /// </summary>
        /// <param name="newRole"></param>
        public void SetDesiredHfpScoRole(HfpScoRoleEnum newRole)
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_SET_HFP_SCO_ROLE;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            // Payload length 1: the role is a single digit, '1' for master and '2' for slave.
            outboundString.Append('1');
            
            switch (newRole)
            {
                case HfpScoRoleEnum.HFP_SCO_ROLE_MASTER:
                    outboundString.Append('1');
                    break;

                case HfpScoRoleEnum.HFP_SCO_ROLE_SLAVE:
                    outboundString.Append('2');
                    break;
            }
            
            outboundString.Append(':');
            this._instrumentSerialPort.DiscardInBuffer();
            this._instrumentSerialPort.Write(outboundString.ToString());

            _waitForInstrumentToReportTransactionDone();

        } // SetDesiredHfpScoRole(...)

        /// <summary>
        /// Returns the current desired (not actual) master/slave role for HFP/HFS SCO Link establishment.
        /// </summary>
        public HfpScoRoleEnum GetDesiredHfpScoRole()
        {
            // Stays INVALID unless the raw reply exactly equals one of the two strings.
            // NoResponseError and any other text fall through to INVALID.
            HfpScoRoleEnum currRole = HfpScoRoleEnum.HFP_SCO_ROLE_INVALID;

            string responseString = QueryInstrument(BTC4149Setting.SETTING_HFP_SCO_ROLE);
            if (0 == string.Compare("HFP_SCO_ROLE=MASTER", responseString))
            {
                currRole = HfpScoRoleEnum.HFP_SCO_ROLE_MASTER;
            }
            else if (0 == string.Compare("HFP_SCO_ROLE=SLAVE", responseString))
            {
                currRole = HfpScoRoleEnum.HFP_SCO_ROLE_SLAVE;
            }

            return (currRole);

        } // GetDesiredHfpScoRole(...)        


        /// <summary>
        /// Restore all parameters to the factory defaults (as though the module was brand new)
        /// </summary>
        public void RestoreFactoryDefaults()
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_RESTORE_FACTORY_DEFAULTS;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append('0');
            outboundString.Append(':');
            // Sent through sendCommandToInstrument, which writes without discarding the input
            // buffer first.
            this.sendCommandToInstrument(outboundString.ToString());
            
            // The method returns only after TransactionDone, so the next command is written after
            // the instrument has reported completion.
            _waitForInstrumentToReportTransactionDone();

        } // RestoreFactoryDefaults(...)

        /// <summary>
        /// Commits the current values to be used on a power-on
        /// (instead of the factory default values).
        /// </summary>
        public void SaveCurrentSettingsAsPowerOnDefaults()
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_SAVE_DEFAULTS;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append('0');
            outboundString.Append(':');
            // Same frame shape as RestoreFactoryDefaults: no payload, no buffer discard, then a
            // wait for TransactionDone.
            this.sendCommandToInstrument(outboundString.ToString());

            _waitForInstrumentToReportTransactionDone();

        } // SaveCurrentSettingsAsPowerOnDefaults(...)


        public void SetRearPanelDataSource(RearPanelDataSourceEnum newSource)
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_SET_DATA_REAR_PANEL_DATA_SOURCE;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append('1');
            // Appending a byte adds its decimal text, and the enum value is shifted down by one.
            // Source value 1 is therefore sent as '0', and value 2 as '1'.
            outboundString.Append((byte)((int)newSource - 1));
            outboundString.Append(':');
            this.sendCommandToInstrument(outboundString.ToString());

            _waitForInstrumentToReportTransactionDone();

        } // SetRearPanelDataSource(...)


        public void SetRearPanelSampleRate(SampleRateEnum newFs)
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_SET_REAR_PANEL_AUDIO_SAMPLING_RATE;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            // Length '1' precedes a single rate digit chosen below.
            outboundString.Append('1');

            switch (newFs)
            {
                case SampleRateEnum.SR_44100:
                    outboundString.Append('1');     // 44,100
                    break;

                case SampleRateEnum.SR_48000:
                    outboundString.Append('2');     // 48,000
                    break;
            }

            outboundString.Append(':');
            this.sendCommandToInstrument(outboundString.ToString());

            _waitForInstrumentToReportTransactionDone();

        } // SetRearPanelSampleRate(...)


        /// <summary>
        /// Outputs the current screen image to a correctly formatted Bitmap file.
        /// </summary>
        /// <param name="filename"></param>
        public void SaveScreenCaptureToFile(string filename)
        {
            // Get format of the current screen (black/white, RGB565, etc.)
            string responseString = QueryScreenImageFormatFromInstrument();

            // The format reply is expected as 'name=width,height,format'; for example,
            // 'name=320,240,16' splits into three fields. With fewer than three fields,
            // NoResponseError included, the method logs and returns before capture mode is turned
            // on.
            int equalCharIndex = responseString.IndexOf('=');
            string stringBetweenEqualAndColon = responseString.Substring(equalCharIndex + 1);
            string[] parameters= stringBetweenEqualAndColon.Split(',');
            if (parameters.Length < 3)
            {
                System.Console.WriteLine("ERROR - unable to get the screen image format: {0}", responseString);
                return;
            }

            // int.Parse throws FormatException on a non-numeric field. That exception propagates
            // before capture mode is switched on.
            int screenWidthX = int.Parse(parameters[0]);
            int screenHeightY = int.Parse(parameters[1]);
            int screenFormat = int.Parse(parameters[2]);

            // The Bitmap's default pixel format is 32-bit ARGB. It is filled one pixel at a time
            // below.
            Bitmap screenBitmap = new Bitmap(screenWidthX, screenHeightY);

            System.Console.WriteLine("Capturing screen image.");
            // Capture mode is turned on before the first pixel read and off again in the finally
            // block. The instrument therefore leaves capture mode even if a pixel read throws.
            SetScreenCaptureState(true);

            // Save these so we can update the same place with the new value
            int currCursorLeftPosition = System.Console.CursorLeft;
            int currCursorTopPosition = System.Console.CursorTop;

            try
            {
                // Each pixel costs one command and reply round trip. A 320 by 240 screen, for
                // example, means 76,800 requests.
                for (int y = 0; y < screenHeightY; y++)
                {
                    // Progress is the share of rows already finished, so row 120 of 240 prints 50
                    // %. '100 %' is written after the loop because y never reaches the height.
                    int percentComplete = (int)((double)y / (double)screenHeightY * 100.0);
                
                    // In case we are redirecting stdout to a log file, bail if it errors out
                    try
                    {
                        System.Console.SetCursorPosition(currCursorLeftPosition, currCursorTopPosition);
                        System.Console.Write("{0} %", percentComplete);
                    }
                    catch(System.Exception)
                    {
                        //ignore
                    }
                

                    for (int x = 0; x < screenWidthX; x++)
                    {
                        ushort pixelValue = GetPixelValueFromInstrument(x, y);
                        System.Drawing.Color pixelColor = System.Drawing.Color.Black;

                        // Format 1 is one-bit monochrome, where any nonzero value is white. Every
                        // other format value is decoded as RGB565.
                        if (1 == screenFormat)
                        {
                            // One bit black/white pixels
                            if (pixelValue > 0)
                            {
                                pixelColor = System.Drawing.Color.White;
                            }
                        }
                        else
                        {
                            // five bit red, six bit green, five bit blue pixels
                            byte redByte = (byte)((pixelValue & 0xF800) >> 8);
                            // Each field is shifted to the top of its byte. 0xFFFF gives red 0xF8,
                            // green 0xFC and blue 0xF8, and 0xF800 gives (248, 0, 0). The low bits
                            // stay zero, so full intensity reads 248 or 252, not 255.
                            byte greenByte = (byte)((pixelValue & 0x07E0) >> 3);
                            byte blueByte = (byte)((pixelValue & 0x001F) << 3);

                            pixelColor = System.Drawing.Color.FromArgb(redByte, greenByte, blueByte);
                        }

                        screenBitmap.SetPixel(x, y, pixelColor);

                    } // for (int x = ...)

                } // for (int y = ...)
            }
            finally
            {
                SetScreenCaptureState(false);
            }

            try
            {
                System.Console.SetCursorPosition(currCursorLeftPosition, currCursorTopPosition);
                System.Console.Write("100 %");
            }
            catch (System.Exception)
            {
                //ignore
            }
            
            // Ends the progress line so later console output starts on a fresh line.
            System.Console.WriteLine("");

            // If they didn't add the file extension, add it in
            if (string.IsNullOrEmpty(System.IO.Path.GetExtension(filename)))
            {
                // Only a missing extension gets '.bmp' added. A name like 'shot.png' keeps its
                // extension but is still written in BMP format.
                filename = filename + ".bmp";   // default
            }

            try
            {
                System.Console.WriteLine("Saving screen image to: {0}", filename);
                // A failed Save is reported on the console and not rethrown.
                screenBitmap.Save(filename, System.Drawing.Imaging.ImageFormat.Bmp);
            }
            catch (System.Exception)
            {
                System.Console.WriteLine("ERROR - unable to create file: {0}", filename);
            }

            // Disposed after the save attempt, whether or not it succeeded.
            screenBitmap.Dispose();


        } // SaveScreenCaptureToFile(...)

        /// <summary>
        /// Sends a one-digit on/off flag, '1' or '0', and waits for TransactionDone. Pixel reads
        /// therefore start only once the instrument has answered the switch.
        /// </summary>
        private void SetScreenCaptureState(bool newState)
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_SET_SCREEN_CAPTURE_STATE;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append('1');

            if (newState)
            {
                outboundString.Append('1');
            }
            else // if (!newState)
            {
                outboundString.Append('0');
            }

            outboundString.Append(':');

            this._instrumentSerialPort.DiscardInBuffer();
            this._instrumentSerialPort.Write(outboundString.ToString());

            _waitForInstrumentToReportTransactionDone();

        } // SetScreenCaptureState(...)

        /// <summary>
        /// Returns the raw format reply with its prefix, or NoResponseError.
        /// SaveScreenCaptureToFile does the parsing.
        /// </summary>
        private String QueryScreenImageFormatFromInstrument()
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_GET_SCREEN_IMAGE_FORMAT;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append('0');
            outboundString.Append(':');

            this._instrumentSerialPort.DiscardInBuffer();
            this._instrumentSerialPort.Write(outboundString.ToString());

            string responseString;

            try
            {
                responseString = this._instrumentSerialPort.ReadTo(":");
            }
            catch (System.Exception)
            {
                responseString = "NoResponseError";
            }

            return responseString;

        } // QueryScreenImageFormat(...)


        /// <summary>
        /// Gets a specific pixel value from the instrument
        /// </summary>
        /// <param name="x">Starting with 0 at left side of screen</param>
        /// <param name="y">Starting with 0 at top of screen</param>
        /// <returns></returns>
        private ushort GetPixelValueFromInstrument(int x, int y)
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_GET_SCREEN_PIXEL;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            // D3 pads to three digits, so x 5 and y 12 give '005,012,', which is 8 characters for
            // any coordinate from 0 to 999.
            string xField = x.ToString("D3");
            string yField = y.ToString("D3");

            // We can index in the form "nnn,mmm,"
            string indexCommandString = String.Format("{0},{1},", xField, yField);

            int pixelStrLength = indexCommandString.Length;

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            // Here the length is appended as an int, so it goes in as decimal text. '8' makes the
            // frame '#', the number character, then '8005,012,:'.
            outboundString.Append(pixelStrLength);
            outboundString.Append(indexCommandString);
            outboundString.Append(':');

            this._instrumentSerialPort.DiscardInBuffer();
            this._instrumentSerialPort.Write(outboundString.ToString());

            string responseString = null;
            
            // Now try to read a reply in
            try
            {
                responseString = this._instrumentSerialPort.ReadTo(":");
            }
            catch (System.Exception)
            {
                System.Console.WriteLine("ERROR - unable to get pixel {0}, {1}", x, y);
                // A failed read logs the coordinates and returns 0, which draws the pixel black in
                // either format.
                return 0;
            }

            int equalCharIndex = responseString.IndexOf('=');
            string valueAfterEq = responseString.Substring(equalCharIndex + 1);

            // ushort.Parse throws on a non-numeric or out-of-range value. That exception is not
            // caught here, so it ends the capture through the caller's finally block.
            ushort pixelValue = ushort.Parse(valueAfterEq);

            return (pixelValue);

        } // GetPixelValueFromInstrument(...)


        /// <summary>
        /// Switches the instrument's Bluetooth terminal mode. If the flag shows it was already in
        /// ASCII or UPDATE mode, ESC (character 27) is written first, on its own and outside any
        /// '#...:' frame.
        /// </summary>
        public void SetBluetoothTerminalMode(BluetoothTerminalModeEnum newTerminalMode)
        {
            if (_instrumentInBluetoothTerminalMode)
            {
                // Send the ESC character, just in case whatever device we're connected to expects it as a "close connection" signal
                string escString = ((char)(27)).ToString();
                try
                {
                    this._instrumentSerialPort.Write(escString);
                }
                catch (System.Exception)
                {
                    // The rethrow leaves the flag unchanged, since nothing beyond the ESC attempt
                    // was sent.
                    throw;
                }
            }            

            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_SET_BT_TERMINAL_MODE;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append('1');

            // OFF, ASCII and UPDATE map to '0', '1' and '2'. The flag is updated here, before the
            // write, and reset below if the write fails.
            if (BluetoothTerminalModeEnum.OFF == newTerminalMode)
            {
                outboundString.Append('0');
                _instrumentInBluetoothTerminalMode = false;
            }
            else if (BluetoothTerminalModeEnum.ASCII == newTerminalMode)
            {
                outboundString.Append('1');
                _instrumentInBluetoothTerminalMode = true;
            }
            else if (BluetoothTerminalModeEnum.UPDATE == newTerminalMode)
            {
                outboundString.Append('2');
                _instrumentInBluetoothTerminalMode = true;
            }

            outboundString.Append(':');
            try
            {
                this._instrumentSerialPort.DiscardInBuffer();
                this._instrumentSerialPort.Write(outboundString.ToString());
            }
            catch (System.Exception)
            {
                // The new mode was not sent, and the ESC above has ended any terminal mode
                _instrumentInBluetoothTerminalMode = false;
                throw;
            }
            
            try
            {
                // A failure while waiting for TransactionDone is swallowed and the method returns
                // normally. The flag already holds the new mode at that point.
                _waitForInstrumentToReportTransactionDone();
            }
            catch (System.Exception)
            {
                return;
            }

        } // SetBluetoothTerminalMode(...)


        /// <summary>
        /// Starts an inquiry lasting timeout_sec seconds and collects the '#BtDev=' lines the
        /// instrument reports, up to the TransactionDone line.
        /// </summary>
        public List<BtDeviceInfo> ScanForBluetoothDevices(int timeout_sec)
        {
            List<BtDeviceInfo> deviceList = new List<BtDeviceInfo>();
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_START_BT_INQUIRY;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);

            outboundString.Append('1');
            // The duration is sent as a raw character whose code is the number of seconds. For
            // example, 10 becomes character 10, not the text '10'.
            outboundString.Append((char)timeout_sec);

            outboundString.Append(':');
            this._instrumentSerialPort.DiscardInBuffer();
            this._instrumentSerialPort.Write(outboundString.ToString());

            // the instrument reports what it finds while it scans, so a reply may take timeout_sec longer
            int readTimeout = this._instrumentSerialPort.ReadTimeout;
            if (SerialPort.InfiniteTimeout != readTimeout)
            {
                // Example: a 500 ms ReadTimeout with a 10-second scan becomes 10,500 ms. An
                // infinite timeout is left as it is.
                this._instrumentSerialPort.ReadTimeout = readTimeout + timeout_sec * 1000;
            }

            try
            {
                deviceList = _getListOfDetectedDevicesFromInstrument(this._instrumentSerialPort);
            }
            finally
            {
                // Restored in finally, so a scan that throws doesn't leave the longer timeout on
                // the shared port.
                this._instrumentSerialPort.ReadTimeout = readTimeout;
            }

            return (deviceList);
        } // ScanForBluetoothDevices(...)

        /// <summary>
        /// Requests the open link list and hands parsing to
        /// _getListOfOpenConnectionsFromInstrument. A failed read propagates from that parser.
        /// </summary>
        public List<BtConnectionInfo> GetOpenBtConnections()
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_GET_OPEN_LINK_LIST;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append('0');
            outboundString.Append(':');
            this._instrumentSerialPort.DiscardInBuffer();
            this._instrumentSerialPort.Write(outboundString.ToString());

            return (_getListOfOpenConnectionsFromInstrument(this._instrumentSerialPort));
        }


        /// <summary>
        /// Fetches the instrument's detected-device list without changing ReadTimeout, unlike
        /// ScanForBluetoothDevices. It parses the reply with the same helper.
        /// </summary>
        public List<BtDeviceInfo> GetDetectedDevicesList()
        {
            List<BtDeviceInfo> deviceList = new List<BtDeviceInfo>();
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_GET_DETECTED_DEVICES_LIST;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append('0');
            outboundString.Append(':');
            this._instrumentSerialPort.DiscardInBuffer();
            this._instrumentSerialPort.Write(outboundString.ToString());

            deviceList = _getListOfDetectedDevicesFromInstrument(this._instrumentSerialPort);
            return (deviceList);
        }

        public List<string> GetProfileCodecList()
        {
            List<string> codecList = new List<string>();

            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_GET_PROFILE_CODEC_LIST;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append('0');
            outboundString.Append(':');
            this._instrumentSerialPort.DiscardInBuffer();
            this._instrumentSerialPort.Write(outboundString.ToString());

            // ReadTo is not wrapped in a try here, so a timeout or a closed port throws to the
            // caller.
            string responseString = this._instrumentSerialPort.ReadTo(":");
           
            // A reply without '<' yields an empty list.
            if (!String.IsNullOrEmpty(responseString) && responseString.Contains("<"))
            {
                // We can ignore everything before the first left bracket
                int charIdx = responseString.IndexOf('<');
                responseString = responseString.Substring(charIdx);

                // The string we have is now in the form "<WB>,<WB>,<WB>" for example            
                string[] tokens = responseString.Split(',');
                foreach (string token in tokens)
                {
                    // Remove the enclosing <>'s
                    string tempToken = token.Substring(0, token.Length);
                    // '<WB>' is copied, then Substring(1, length-1) drops the '<' to give 'WB>',
                    // and Remove drops the trailing '>' to give 'WB'.
                    tempToken = tempToken.Substring(1, tempToken.Length - 1);
                    tempToken = tempToken.Remove(tempToken.Length - 1);
                    codecList.Add(tempToken);
                }
            }

            return (codecList);
        }

        public List<BtDeviceInfo> GetPairedDevicesList()
        {
            List<BtDeviceInfo> pairedDevicesList = new List<BtDeviceInfo>();

            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_GET_PAIR_LIST;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append('0');
            outboundString.Append(':');
            this._instrumentSerialPort.DiscardInBuffer();
            this._instrumentSerialPort.Write(outboundString.ToString());

            // Reads one '#BtPair=' line per paired device until a line containing TransactionDone.
            // Lines of any other kind are ignored.
            bool transactionDone = false;
            while (!transactionDone)
            {
                // The 100 ms pause comes before every read, so a list of n lines takes at least
                // (n+1) × 100 ms.
                System.Threading.Thread.Sleep(100);

                string responseString = null;

                try
                {
                    responseString = this._instrumentSerialPort.ReadTo(":");

                    // Response containing "TransactionDone" ends the list, ":" already stripped off
                    if (responseString.Contains("TransactionDone"))
                    {
                        transactionDone = true;
                        break;
                    }

                    // FORMAT: "#BtPair=<BdAddress>;<device name>"
                    // Query returns each line with BD address and device name
                    else if (responseString.StartsWith("#BtPair="))
                    {
                        int equalsCharIndex = responseString.IndexOf('=');
                        responseString = responseString.Substring(equalsCharIndex + 1);

                        // split the substring up by the semicolon and place in array of strings
                        string[] tokens = responseString.Split(';');

                        // token[0] = BdAddress (first index into array)
                        // token[1] = device name string (second index into array)
                        string btAddress = tokens[0];
                        // Example: '#BtPair=AABBCCDDEEFF;Phone' gives address 'AABBCCDDEEFF' and
                        // name 'Phone'. Without a ';' the name is empty and the whole remainder
                        // becomes the address.
                        string devFriendlyName = tokens.Length > 1 ? tokens[1] : "";

                        BtDeviceInfo detectedDevice = new BtDeviceInfo(btAddress, devFriendlyName);
                        pairedDevicesList.Add(detectedDevice);
                    }


                }
                catch (System.Exception)
                {
                    // a line that can't be parsed is skipped; a read that fails (no reply within the port's
                    // read timeout, or the port is gone) ends the list
                    if (null == responseString) throw;
                }

            } // while (!transactionDone)

            return (pairedDevicesList);

        } // GetPairedDevicesList(...)

        public void ClearPairList()
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_CLEAR_PAIR_LIST;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append('0');
            outboundString.Append(':');
            this._instrumentSerialPort.DiscardInBuffer();
            this._instrumentSerialPort.Write(outboundString.ToString());

            // Returns only after TransactionDone has been read. A timeout while waiting throws.
            _waitForInstrumentToReportTransactionDone();

        } // ClearPairList()


        /// <summary>
        /// Used by ScanForBluetoothDevices and GetDetectedDevicesList after each has written its
        /// request. Every read goes through the _instrumentSerialPort field, and lines that are
        /// neither device lines nor TransactionDone are read and dropped.
        /// </summary>
        private List<BtDeviceInfo> _getListOfDetectedDevicesFromInstrument(SerialPort instrumentSerialPort)
        {
            List<BtDeviceInfo> deviceList = new List<BtDeviceInfo>();

            bool transactionDone = false;
            while (!transactionDone)
            {
                System.Threading.Thread.Sleep(100);

                string responseString = null;

                try
                {
                    responseString = this._instrumentSerialPort.ReadTo(":");

                    // Response containing "TransactionDone" ends the list
                    if (responseString.Contains("TransactionDone"))
                    {
                        transactionDone = true;
                        // The break ends the loop at once. Any bytes after the TransactionDone
                        // line stay buffered until the next command discards them.
                        break;
                    }

                    // Format: "#BtDev=AABBCCDDEEFF,The Friendly Name:"
                    else if (responseString.StartsWith("#BtDev="))
                    {
                        // Get to the value after the equals char
                        int equalsCharIndex = responseString.IndexOf('=') + 1;

                        // The address is exactly the 12 characters after '='. A shorter line makes
                        // Substring throw, and because a line was read, the catch skips it.
                        string btAddress = responseString.Substring(equalsCharIndex, 12);

                        // Get to the value after the comma char
                        int commaCharIndex = responseString.IndexOf(',') + 1;

                        // The name is everything after the first comma. '#BtDev=AABBCCDDEEFF,The
                        // Friendly Name' gives 'The Friendly Name', while a line without a comma
                        // gives index -1 + 1 = 0, so the whole line becomes the name.
                        string devFriendlyName = responseString.Substring(commaCharIndex);

                        BtDeviceInfo detectedDevice = new BtDeviceInfo(btAddress, devFriendlyName);
                        deviceList.Add(detectedDevice);
                    }


                }
                catch (System.Exception)
                {
                    // a line that can't be parsed is skipped; a read that fails (no reply within the port's
                    // read timeout, or the port is gone) ends the list
                    if (null == responseString) throw;
                }



            } // while (!transactionDone)

            return (deviceList);

        } // _getListOfDetectedDevicesFromInstrument(...)

        /// <summary>
        /// Builds BtConnectionInfo entries from '#BtLink=' lines until TransactionDone, pausing and
        /// reading the same way as the device-list parser.
        /// </summary>
        private List<BtConnectionInfo> _getListOfOpenConnectionsFromInstrument(SerialPort instrumentSerialPort)
        {
            List<BtConnectionInfo> connectionList = new List<BtConnectionInfo>();

            bool transactionDone = false;
            while (!transactionDone)
            {
                System.Threading.Thread.Sleep(100);

                string responseString = null;

                try
                {
                    responseString = this._instrumentSerialPort.ReadTo(":");

                    // Response containing "TransactionDone" ends the list
                    if (responseString.Contains("TransactionDone"))
                    {
                        transactionDone = true;
                        break;
                    }

                    else if (responseString.StartsWith("#BtLink="))
                    {
                        // Get to the value after the equals char
                        int equalsCharIndex = responseString.IndexOf('=') + 1;

                        // split the substring up by the spaces and place in array of strings
                        string[] tokens = responseString.Substring(equalsCharIndex).Split(' ');
                        
                        // The fields after '=' are split on single spaces. Token 3 is the profile,
                        // token 4 is the remote address, and tokens 0 to 2 are not used. A line
                        // with too few tokens throws IndexOutOfRangeException and is skipped by
                        // the catch.
                        BtConnectionInfo connectionInfo = new BtConnectionInfo();
                        connectionInfo.ProfileText = tokens[3];
                        connectionInfo.RemoteDeviceBtAddress = tokens[4];

                        // A profile other than the four handled here is still added to the list,
                        // with only the profile and the address filled in.
                        if (string.Equals("A2DP", connectionInfo.ProfileText))
                        {
                            // The profile was A2DP, now we know how to parse out the codec and the sample rate
                            connectionInfo.CodecText = tokens[5];
                            connectionInfo.SampleRate = tokens[6];
                        }
                        else if (string.Equals("AVRCP", connectionInfo.ProfileText))
                        {
                            // AVRCP profile does not have a codec, only sample rate.
                            connectionInfo.CodecText = "---";
                            connectionInfo.SampleRate = tokens[5];
                        }
                        else if (string.Equals("HFP", connectionInfo.ProfileText))
                        {
                            // In theory when we are HFP mode, the instrument should give us bandwidth,
                            // but sometimes they omit them and provide a value that tells us which CVSD (codec) is being used.
                            string profileSpecificValue = tokens[5];
                            // NB and WB map to the narrow-band and wide-band codec names, with 8
                            // kHz and 16 kHz. Any other token 5 leaves codec and sample rate
                            // unset.
                            if (string.Equals("NB", profileSpecificValue))
                            {
                                connectionInfo.CodecText = BluetoothCodec.NARROW_BAND.ToString();
                                connectionInfo.SampleRate = "8 kHz";
                            }
                            else if (string.Equals("WB", profileSpecificValue))
                            {
                                connectionInfo.CodecText = BluetoothCodec.WIDE_BAND.ToString();
                                connectionInfo.SampleRate = "16 kHz";
                            }                   
                        }
                        else if (string.Equals("AGHFP", connectionInfo.ProfileText))
                        {
                            // In theory when we are HFP mode, the instrument should give us bandwidth,
                            // but sometimes they omit them and provide a value that tells us which CVSD (codec) is being used.
                            string profileSpecificValue = tokens[5];
                            // AGHFP links are decoded exactly like HFP links.
                            if (string.Equals("NB", profileSpecificValue))
                            {
                                connectionInfo.CodecText = BluetoothCodec.NARROW_BAND.ToString();
                                connectionInfo.SampleRate = "8 kHz";
                            }
                            else if (string.Equals("WB", profileSpecificValue))
                            {
                                connectionInfo.CodecText = BluetoothCodec.WIDE_BAND.ToString();
                                connectionInfo.SampleRate = "16 kHz";
                            }
                        }

                        // Add the completed object to the list
                        connectionList.Add(connectionInfo);
                    }


                }
                catch (System.Exception)
                {
                    // a line that can't be parsed is skipped; a read that fails (no reply within the port's
                    // read timeout, or the port is gone) ends the list
                    if (null == responseString) throw;
                }

            } // while (!transactionDone)

            return (connectionList);

        } // _getListOfOpenConnectionsFromInstrument(...)


        /// <summary>
        /// Establishes a connection to the desired device
        /// </summary>
        /// <param name="btAddress">BD Address of the remote device</param>
        /// <param name="desiredProfile">Bluetooth profile to use</param>
        public BluetoothCallStatus ConnectToBluetoothDevice(string btAddress, BluetoothProfile desiredProfile)
        {
            BluetoothCallStatus callStatus = BluetoothCallStatus.Invalid;

            // add one to account for profile specifier byte
            int btAddressStrLength = btAddress.Length;
            // The length covers the address plus one profile digit. A 12-character address gives
            // 13, sent as '0'+13, code 61, which is the character '='.
            btAddressStrLength++;

            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_START_BT_CONNECTION;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append((char)('0' + btAddressStrLength));
            outboundString.Append(btAddress);
            // The profile goes in as the decimal text of its enum value, for example 2 as '2'.
            outboundString.Append((byte)desiredProfile);
            outboundString.Append(':');

            this._instrumentSerialPort.DiscardInBuffer();
            this._instrumentSerialPort.Write(outboundString.ToString());

            bool transactionDone = false;

            while (!transactionDone)
            {
                System.Threading.Thread.Sleep(100);

                string responseString = null;

                try
                {
                    responseString = this._instrumentSerialPort.ReadTo(":");

                    // Lines other than a connected or failed status are read and dropped while
                    // waiting, TransactionDone included.
                    if (responseString.StartsWith("#BtCallStatus=connected"))
                    {
                        callStatus = BluetoothCallStatus.CALL_STATUS_CONNECTED;
                        transactionDone = true;
                    }
                    else if (responseString.StartsWith("#BtCallStatus=failed"))
                    {
                        callStatus = BluetoothCallStatus.CALL_STATUS_FAILED;
                        transactionDone = true;
                    }
                }
                catch (System.Exception)
                {
                    // no status within the port's read timeout, or the port is gone: the status stays Invalid
                    transactionDone = true;
                }

            } // while (!transactionDone)

            return (callStatus);

        } // ConnectToBluetoothDevice(...)


        /// <summary>
        /// Closes all bluetooth connections, regardless of what profile they are using.
        /// </summary>
        public void CloseAllOpenBtConnections()
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_DISCONNECT_ALL;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append('0');
            outboundString.Append(':');
            this._instrumentSerialPort.DiscardInBuffer();
            this._instrumentSerialPort.Write(outboundString.ToString());

            // Call the helper function to wait for the instrument to report that it is free for more commands
            this._waitForInstrumentToReportTransactionDone();

        } // CloseAllOpenBtConnections(...)

        public void SetBluetoothRole(BluetoothRole desiredRole)
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_SET_BT_ROLE;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append('1');

            // SOURCE is sent as '1' and SINK as '2', after a payload length of '1'.
            switch (desiredRole)
            {
                case BluetoothRole.SOURCE:
                    outboundString.Append('1');
                    break;

                case BluetoothRole.SINK:
                    outboundString.Append('2');
                    break;
            }

            outboundString.Append(':');
            this._instrumentSerialPort.DiscardInBuffer();
            this._instrumentSerialPort.Write(outboundString.ToString());

            this._waitForInstrumentToReportTransactionDone();
            
        } // SetBluetoothRole(...)

        public void SetA2dpAudioState(OnOffEnum newA2dpAudioState)
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_SET_A2DP_AUDIO_STATE;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append('1');

            // On is sent as '1' and Off as '0', after a payload length of '1'.
            switch (newA2dpAudioState)
            {
                case OnOffEnum.On:
                    outboundString.Append('1');
                    break;

                case OnOffEnum.Off:
                    outboundString.Append('0');
                    break;
            }

            outboundString.Append(':');
            this._instrumentSerialPort.DiscardInBuffer();
            this._instrumentSerialPort.Write(outboundString.ToString());

            this._waitForInstrumentToReportTransactionDone();

        } // SetA2dpAudioState(...)

        public void SetHfpAudioState(OnOffEnum newHfpAudioState)
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_SET_HFP_AUDIO_STATE;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append('1');

            // Same one-digit On/Off frame as SetA2dpAudioState, sent under the HFP audio message.
            switch (newHfpAudioState)
            {
                case OnOffEnum.On:
                    outboundString.Append('1');
                    break;

                case OnOffEnum.Off:
                    outboundString.Append('0');
                    break;
            }

            outboundString.Append(':');
            this._instrumentSerialPort.DiscardInBuffer();
            this._instrumentSerialPort.Write(outboundString.ToString());

            this._waitForInstrumentToReportTransactionDone();

        } // SetHfpAudioState(...)

        public void SetBluetoothProfileCodec(BluetoothProfile desiredProfile, BluetoothCodec desiredCodec)
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_SET_PROFILE_CODEC;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            // The length '2' covers two digits: the profile and the codec, each appended as
            // decimal text. For example, profile 1 and codec 3 send '13'.
            outboundString.Append('2');

            outboundString.Append((byte)desiredProfile);
            outboundString.Append((byte)desiredCodec);

            outboundString.Append(':');
            this._instrumentSerialPort.DiscardInBuffer();
            this._instrumentSerialPort.Write(outboundString.ToString());

            this._waitForInstrumentToReportTransactionDone();

        } // SetBluetoothProfileCodec(...)

        public void ResetBluetoothRadio()
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_RESET_BT;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append('0');
            outboundString.Append(':');
            this._instrumentSerialPort.DiscardInBuffer();
            this._instrumentSerialPort.Write(outboundString.ToString());

            // Like the other setters, this waits for TransactionDone. A reset that doesn't report
            // within ReadTimeout throws from the wait.
            this._waitForInstrumentToReportTransactionDone();

        } // ResetBluetoothRadio(...)

        /// <summary>
        ///  Amount of time that a Bluetooth call can remain idle 
        /// </summary>
        /// <param name="newTimeout"></param>
        public void SetBluetoothCommandTimeout(int newTimeout)
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_SET_BT_COMMAND_TIMEOUT;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append('1');
            // The timeout travels as one raw character whose code equals the value, so 30 is
            // character 30. With the port's default ASCII encoding, values above 127 are written
            // as '?'.
            outboundString.Append((char)newTimeout);
            outboundString.Append(':');
            this._instrumentSerialPort.DiscardInBuffer();

            this._instrumentSerialPort.Write(outboundString.ToString());

            this._waitForInstrumentToReportTransactionDone();

        } // SetBluetoothCommandTimeout(...)

        public void SetAvrcpVolume(int newVolume)
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_SET_AVRCP_VOLUME;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append('1');
            // The volume uses the same raw-character encoding as the command timeout, so 15 goes
            // out as character 15.
            outboundString.Append((char)newVolume);
            outboundString.Append(':');
            this._instrumentSerialPort.DiscardInBuffer();

            this._instrumentSerialPort.Write(outboundString.ToString());

            this._waitForInstrumentToReportTransactionDone();
        }

        public void SetHfpVolume(int newVolume)
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_SET_HFP_VOLUME;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append('1');
            // Same raw-character value encoding as SetAvrcpVolume.
            outboundString.Append((char)newVolume);
            outboundString.Append(':');
            this._instrumentSerialPort.DiscardInBuffer();

            this._instrumentSerialPort.Write(outboundString.ToString());

            this._waitForInstrumentToReportTransactionDone();
        }

        public void SetHfpMicGain(int newGain)
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_SET_HFP_MIC_GAIN;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append('1');
            // The gain uses the same raw-character encoding as the volume setters.
            outboundString.Append((char)newGain);
            outboundString.Append(':');
            this._instrumentSerialPort.DiscardInBuffer();

            this._instrumentSerialPort.Write(outboundString.ToString());

            this._waitForInstrumentToReportTransactionDone();
        }

        public void SetManInTheMiddleState(OnOffEnum newMitmState)
        {
            MessageNumberEnum messageEnum = MessageNumberEnum.MSG_SET_MITM_STATE;
            char btc4149MessageNumber = (char)('0' + (byte)messageEnum);

            StringBuilder outboundString = new StringBuilder();
            outboundString.Append('#');
            outboundString.Append(btc4149MessageNumber);
            outboundString.Append('1');

            // Any value other than On, including an undefined one, is sent as '0'.
            if (OnOffEnum.On == newMitmState)
            {
                outboundString.Append('1');
            }
            else
            {
                outboundString.Append('0');
            }

            outboundString.Append(':');
            this._instrumentSerialPort.DiscardInBuffer();
            this._instrumentSerialPort.Write(outboundString.ToString());

            this._waitForInstrumentToReportTransactionDone();

        } // SetManInTheMiddleState(...)

        /// <summary>
        /// Reads colon-terminated replies until one contains TransactionDone, discarding every
        /// other line in between. There is no overall deadline: a steady stream of other lines
        /// keeps it looping, while a gap longer than ReadTimeout throws.
        /// </summary>
        private void _waitForInstrumentToReportTransactionDone()
        {
            bool transactionDone = false;
            while (!transactionDone)
            {
                // The 100 ms pause runs before each read, adding at least that much to every
                // setter even when the reply is already waiting.
                System.Threading.Thread.Sleep(100);

                try
                {
                    string responseString = this._instrumentSerialPort.ReadTo(":");
                    if (responseString.Contains("TransactionDone"))
                    {
                        transactionDone = true;
                        break;
                    }
                }
                catch (System.Exception)
                {
                    // no TransactionDone within the port's read timeout, or the port is gone: the caller must know
                    throw;
                }

            } // while (!transactionDone)

        } // _waitForInstrumentToReportTransactionDone()        

    } // BTC4149Control{}
}
