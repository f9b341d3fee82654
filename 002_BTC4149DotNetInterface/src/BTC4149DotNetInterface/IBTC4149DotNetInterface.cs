/*
 * Declares the enumerations shared with the instrument code and the contract a controller
 * implements to drive it. Every enum here puts an invalid member first, so value 0, and thus
 * default(T) or an unset field, reads as invalid rather than as a real choice. MessageNumberEnum
 * is the one tied to the wire: the serial parser casts the message-type byte straight to it, so
 * its declaration order is the protocol numbering. The interface methods take and return these
 * enums, along with strings, ints and BtDeviceInfo lists.
 */
using System.Collections.Generic;
using System.IO.Ports;

namespace BTC4149DotNetInterface
{
    /// <summary>
    /// Names the value QueryInstrument reports, which comes back as a string whatever the setting;
    /// INVALID_SETTING is 0.
    /// </summary>
    public enum BTC4149Setting
    {
        INVALID_SETTING,

        SETTING_FRAMEBIT_FS_FREQ,
        SETTING_FRAMEBIT_WORD_LENGTH,
        SETTING_DATA_DIRECTION,
        SETTING_DATA_REAR_PANEL_SOURCE,
        SETTING_BT_TERMINAL_MODE,
        SETTING_BT_FRIENDLY_NAME,
        SETTING_BT_ADDRESS,
        SETTING_BT_ROLE,
        SETTING_BT_PROFILE_CODEC,
        SETTING_BT_COMMAND_TIMEOUT,
        SETTING_REAR_PANEL_SAMPLE_RATE,
        SETTING_AVRCP_VOLUME,
        SETTING_HFP_VOLUME,
        SETTING_HFP_MIC_GAIN,
        SETTING_MITM_STATE,
        SETTING_BT_PAIR_PIN,
        SETTING_HFP_SCO_ROLE
    };

    public enum BluetoothRole
    {
        Invalid,
        SOURCE,
        SINK
    }

    public enum BluetoothTerminalModeEnum
    {
        Invalid,
        OFF,
        ASCII,
        UPDATE
    }

    public enum InOutDirectionEnum
    {
        Invalid,
        In,
        Out
    }

    /// <summary>
    /// Used by the A2DP and HFP audio-state setters and the MITM setter; Off is 2, not 0, so a zero
    /// cast to this type is Invalid, not Off.
    /// </summary>
    public enum OnOffEnum
    {
        Invalid,
        On,
        Off
    }

    public enum SampleRateEnum
    {
        Invalid,
        SR_44100,
        SR_48000
    }

    public enum RearPanelDataSourceEnum
    {
        Invalid,
        USB,
        SPDIF
    }

    public enum BluetoothProfile
    {
        Invalid,
        A2DP,
        HFP
    }

    public enum BluetoothCodec
    {
        Invalid,
        SBC,
        APTX,
        AAC,
        MP3,
        NARROW_BAND,
        WIDE_BAND,
        APTXHD
    }

	/// <summary>
	/// Values are implicit, counting from 0 in declaration order, and the parser turns a received
	/// byte into one of these by a plain cast, so adding, removing or reordering a member renumbers
	/// everything after it: MSG_INVALID is 0, MSG_CONFIGURE_FOR_FW_UPDATE 1,
	/// MSG_GET_SYSTEM_FW_VERSION 2. A byte past the last member still casts without error and
	/// yields an unnamed value.
	/// </summary>
	public enum MessageNumberEnum
	{
	    MSG_INVALID,
	    MSG_CONFIGURE_FOR_FW_UPDATE,
	    MSG_GET_SYSTEM_FW_VERSION,

	    MSG_SET_CHASSIS_MODEL_NUMBER,
	    MSG_GET_CHASSIS_MODEL_NUMBER,
	
	    MSG_SET_CHASSIS_ESN,
	    MSG_GET_CHASSIS_ESN,
	
	    MSG_SET_MFG_DATE,
	    MSG_GET_MFG_DATE,

	    MSG_RESTORE_FACTORY_DEFAULTS,
	    MSG_SAVE_DEFAULTS,

	    MSG_SET_INSTRUMENT_MODE,
	    MSG_EVENT_CAPTURE_DONE,
	    MSG_GET_CAPTURE_DATA,
	    MSG_CAPTURE_DATA,

        MSG_SET_SCREEN_CAPTURE_STATE,
        MSG_GET_SCREEN_IMAGE_FORMAT,
        MSG_GET_SCREEN_PIXEL,

        MSG_SET_FRAMEBIT_FS_FREQ,
        MSG_GET_FRAMEBIT_FS_FREQ,

        MSG_SET_DATA_REAR_PANEL_DATA_SOURCE,
        MSG_GET_DATA_REAR_PANEL_DATA_SOURCE,

        MSG_SET_BT_TERMINAL_MODE,

        MSG_SET_BT_NAME,
        MSG_GET_BT_NAME,
        MSG_GET_BT_ADDR,
        MSG_TRANSACTION_DONE,

        MSG_START_BT_INQUIRY,
        MSG_BT_INQUIRY_RESULT,
        MSG_GET_DETECTED_DEVICES_LIST,
        MSG_START_BT_CONNECTION,
        MSG_DISCONNECT_ALL,
        MSG_SET_BT_ROLE,
        MSG_GET_BT_ROLE,

        MSG_SET_PROFILE_CODEC,
        MSG_GET_PROFILE_CODEC_LIST,

        MSG_GET_OPEN_LINK_LIST,

        MSG_GET_PAIR_LIST,
        MSG_CLEAR_PAIR_LIST,

        MSG_SET_A2DP_AUDIO_STATE,
        MSG_SET_HFP_AUDIO_STATE,

        MSG_GET_BT_FW_VERSION,
        MSG_RESET_BT,

        MSG_SET_REAR_PANEL_AUDIO_SAMPLING_RATE,
        MSG_GET_REAR_PANEL_AUDIO_SAMPLING_RATE,
        MSG_SET_BT_COMMAND_TIMEOUT,
        MSG_GET_BT_COMMAND_TIMEOUT,

        MSG_SET_AVRCP_VOLUME,
        MSG_GET_AVRCP_VOLUME,

        MSG_SET_HFP_VOLUME, 
        MSG_GET_HFP_VOLUME, 

        MSG_SET_MITM_STATE, 
        MSG_GET_MITM_STATE, 

        MSG_SET_BT_PIN, 
        MSG_GET_BT_PIN, 

        MSG_GET_BT_LINK_KEY, 

        MSG_GET_RSSI,

        MSG_SET_HFP_SCO_ROLE,
        MSG_GET_HFP_SCO_ROLE,

        MSG_SET_HFP_MIC_GAIN,
        MSG_GET_HFP_MIC_GAIN
    };

    /// <summary>
    /// Result of ConnectToBluetoothDevice; Invalid (0) is neither connected nor failed.
    /// </summary>
    public enum BluetoothCallStatus
    {
        Invalid,
        CALL_STATUS_CONNECTED,
        CALL_STATUS_FAILED
    }

    public enum HfpScoRoleEnum
    {
        HFP_SCO_ROLE_INVALID,
        HFP_SCO_ROLE_MASTER,
        HFP_SCO_ROLE_SLAVE
    }

    /// <summary>
    /// GetInstrumentSerialPort returns a SerialPort of the kind BTC4149SerialPortParser takes in
    /// its constructor, for reading Btc4148Message replies.
    /// </summary>
    public interface IBTC4149DotNetInterface
    {
        EvdavioCommonDotNet.EvdavioInstrumentInfo getInstrumentInfo();
        SerialPort GetInstrumentSerialPort();
        void SaveScreenCaptureToFile(string filename);
        void RestoreFactoryDefaults();
        void SaveCurrentSettingsAsPowerOnDefaults();

        string QueryInstrument(BTC4149Setting whichSetting);

        string GetBtModuleFwVerString();

        void SetRearPanelDataSource(RearPanelDataSourceEnum dataSource);

        void SetBluetoothTerminalMode(BluetoothTerminalModeEnum newTerminalMode);

        void SetBluetoothName(string friendlyName);

        List<BtDeviceInfo> ScanForBluetoothDevices(int timeout_sec);

        List<BtDeviceInfo> GetDetectedDevicesList();

        BluetoothCallStatus ConnectToBluetoothDevice(string btAddress, BluetoothProfile desiredProfile);

        void CloseAllOpenBtConnections();

        void SetBluetoothRole(BluetoothRole desiredRole);

        /// <summary>
        /// Profile and codec are separate enums, so the types alone allow any pairing of the two;
        /// GetProfileCodecList returns strings, not these enums.
        /// </summary>
        void SetBluetoothProfileCodec(BluetoothProfile desiredProfile, BluetoothCodec desiredCodec);

        List<string> GetProfileCodecList();

        List<BtDeviceInfo> GetPairedDevicesList();

        void ClearPairList();

        void ResetBluetoothRadio();

        void SetA2dpAudioState(OnOffEnum newA2dpAudioState);

        void SetHfpAudioState(OnOffEnum newHfpAudioState);

        void SetRearPanelSampleRate(SampleRateEnum newFs);

        void SetBluetoothCommandTimeout(int newTimeoutSec);

        void SetAvrcpVolume(int newVolume);

        void SetHfpVolume(int newVolume);

        void SetHfpMicGain(int newGain);

        void SetManInTheMiddleState(OnOffEnum mitmEnabled);

        void SetBluetoothPairPin(string pinString);

        string GetBluetoothLinkKey(string btAddress);

        /// <summary>
        /// The address is a string here, as in ConnectToBluetoothDevice and GetBluetoothLinkKey, so
        /// the interface itself does not check its format.
        /// </summary>
        int GetBluetoothRssiLevel(string btAddress);

        void SetDesiredHfpScoRole(HfpScoRoleEnum desiredRole);

        HfpScoRoleEnum GetDesiredHfpScoRole();
    }
}
