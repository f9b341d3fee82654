using System.IO.Ports;
using BTC4148DotNetInterface;
namespace BTC4148DotNetInterface
{
    /// <summary>
    /// The interface to the BTC4148 software interface class. It provides all methods for detecting and controlling
    /// a BTC4148 instrument communicating with the instrument over a user-chosen communications interface.
    /// This interface also talks to the Control Chassis, which is another interface that provides information about
    /// the chassis.
    /// </summary>
    /// 
    public interface IBTC4148DotNetInterface
    {
        /// <summary>
        /// Gets the instrument information for the instrument communicating with this interface instance.
        /// </summary>
        /// <returns>Instrument information</returns>
        /// 
        EvdavioCommonDotNet.EvdavioInstrumentInfo getInstrumentInfo();

        /// <summary>
        /// Returns the serial port the .Net interface uses to communicate with the instrument.
        /// </summary>
        /// <returns>Serial port info</returns>
        /// 
        SerialPort GetInstrumentSerialPort();

        /// <summary>
        /// Saves the screen capture from the analyzer to the given file name on the local computer.  Basic system information is included in the filename.
        /// </summary>
        /// <param name="filename">The file portion name without any extension</param>
        /// 
        void SaveScreenCaptureToFile(string filename);

        /// <summary>
        /// Restore the instrument to the factory default settings.
        /// For maintenance and debug purposes only (not generally needed by end users).
        /// </summary>
        /// 
        void RestoreFactoryDefaults();

        /// <summary>
        /// Saves the current instrument settings as the instruments power on defaults.
        /// For maintenance and debug purposes only (not generally needed by end users).
        /// </summary>
        /// 
        void SaveCurrentSettingsAsPowerOnDefaults();

        /// <summary>
        /// Queries instrument for specific setting
        /// </summary>
        /// <param name="whichSetting">Setting to query</param>
        /// <returns>Setting response</returns>
        /// 
        string QueryInstrument(BTC4148Setting whichSetting);

        /// <summary>
        /// Gets the BT module FW version as an formatted string.
        /// </summary>
        /// <returns>Fw version as an string.</returns>
        /// 
        string GetBtModuleFwVerString();

        /// <summary>
        /// Sets the source of data send on the rear panel data output connector.
        /// </summary>
        /// <param name="dataSource">The new data source.</param>
        /// 
        void SetRearPanelDataSource(RearPanelDataSourceEnum dataSource);

        /// <summary>
        /// Sets the Bluetooth terminal mode.
        /// </summary>
        /// <param name="newTerminalMode">The new Bluetooth terminal mode.</param>
        /// 
        void SetBluetoothTerminalMode(BluetoothTerminalModeEnum newTerminalMode);

        /// <summary>
        /// Sets the name of the Bluetooth module. This is the name other's devices will see when scanning for
        /// Bluetooth connections.
        /// </summary>
        /// <param name="friendlyName">The new Bluetooth friendly name.</param>
        /// 
        void SetBluetoothName(string friendlyName);

        /// <summary>
        /// Scans for Bluetooth devices for a given time.
        /// </summary>
        /// <param name="timeout_sec">Timeout in seconds.</param>
        /// <returns>List of BtDeviceInfo objects, representing the BT devices detected.</returns>
        /// 
        System.Collections.Generic.List<BtDeviceInfo> ScanForBluetoothDevices(int timeout_sec);

        /// <summary>
        /// Gets a list of the detected devices (from a previous scan).
        /// You can call this after a scan, or if you want to retrieve the device list from a previous scan.
        /// </summary>
        /// <returns>List of detected Bluetooth devices.</returns>
        /// 
        System.Collections.Generic.List<BtDeviceInfo> GetDetectedDevicesList();

        /// <summary>
        /// Connects to another Bluetooth device via profile type.
        /// </summary>
        /// <param name="btAddress">The BT address.</param>
        /// <param name="desiredProfile">The desired profile.</param>
        /// <returns>Connection status enumeration value.</returns>
        /// 
        BluetoothCallStatus ConnectToBluetoothDevice(string btAddress, BluetoothProfile desiredProfile);

        /// <summary>
        /// Closes all open links/connections.
        /// </summary>
        /// 
        void CloseAllOpenBtConnections();

        /// <summary>
        /// Sets the Bluetooth role.
        /// </summary>
        /// <param name="desiredRole">The desired Bluetooth role.</param>
        /// 
        void SetBluetoothRole(BluetoothRole desiredRole);

        /// <summary>
        /// Sets the Bluetooth profile codec.
        /// </summary>
        /// <param name="desiredProfile">The desired Bluetooth profile.</param>
        /// <param name="desiredCodec">The desired Bluetooth codec.</param>
        /// 
        void SetBluetoothProfileCodec(BluetoothProfile desiredProfile, BluetoothCodec desiredCodec);

        /// <summary>
        /// Gets the profile codec list of supported profiles and codecs.
        /// </summary>
        /// <returns>Profile codec list supported.</returns>
        /// 
        System.Collections.Generic.List<string> GetProfileCodecList();

        /// <summary>
        /// Gets the paired devices list.
        /// </summary>
        /// <returns>List of paired devices.</returns>
        /// 
        System.Collections.Generic.List<BtDeviceInfo> GetPairedDevicesList();

        /// <summary>
        /// Clears the pair list.
        /// </summary>
        /// 
        void ClearPairList();

        /// <summary>
        /// Resets the Bluetooth radio.
        /// </summary>
        /// 
        void ResetBluetoothRadio();

        /// <summary>
        /// Sets the state of the A2DP audio.
        /// </summary>
        /// <param name="newA2dpAudioState">The new A2DP audio state.</param>
        /// 
        void SetA2dpAudioState(OnOffEnum newA2dpAudioState);

        /// <summary>
        /// Sets the state of the HFP (hands-free profile) audio.
        /// </summary>
        /// <param name="newHfpAudioState">The new HFP audio state.</param>
        /// 
        void SetHfpAudioState(OnOffEnum newHfpAudioState);

        /// <summary>
        /// Sets the rear panel sample rate.
        /// </summary>
        /// <param name="newFs">The new sample rate.</param>
        /// 
        void SetRearPanelSampleRate(SampleRateEnum newFs);

        /// <summary>
        /// Sets the Bluetooth command timeout.
        /// </summary>
        /// <param name="newTimeoutSec">The new timeout in seconds.</param>
        /// 
        void SetBluetoothCommandTimeout(int newTimeoutSec);

        /// <summary>
        /// Sets the remote device AVRCP volume.
        /// </summary>
        /// <param name="newVolume">The new volume.</param>
        /// 
        void SetAvrcpVolume(int newVolume);
    }

    #region Enumerations and constants

    /// <summary>
    /// Content direction, whether coming from the instrument, or being sent to the instrument
    /// </summary>
    /// 
    public enum InOutDirectionEnum : int
    {
        /// <summary>
        /// Zero is the default of an enum, so an unset field reads as Invalid rather than as a
        /// direction.
        /// </summary>
        Invalid = 0,
        In = 1,
        Out = 2
    }

    /// <summary>
    /// Message numbers, which identifies the reason a packet was sent from the instrument or being sent to the instrument.
    /// </summary>
    /// 
    public enum MessageNumberEnum : int
    {
        /// <summary>
        /// The parser casts the received type byte straight to this enum, so these values are the
        /// numbers carried in that byte; keep them fixed and within 0 to 255. A byte with no member
        /// here still casts without error.
        /// </summary>
        MSG_INVALID = 0,
        /// <summary>
        /// Every member has an explicit value, so removing or reordering members does not shift the
        /// others.
        /// </summary>
        MSG_CONFIGURE_FOR_FW_UPDATE = 1,
        MSG_GET_SYSTEM_FW_VERSION = 2,
        MSG_SET_CHASSIS_MODEL_NUMBER = 3,
        MSG_GET_CHASSIS_MODEL_NUMBER = 4,
        MSG_SET_CHASSIS_ESN = 5,
        MSG_GET_CHASSIS_ESN = 6,
        MSG_SET_MFG_DATE = 7,
        MSG_GET_MFG_DATE = 8,
        MSG_RESTORE_FACTORY_DEFAULTS = 9,
        MSG_SAVE_DEFAULTS = 10,
        MSG_SET_INSTRUMENT_MODE = 11,
        MSG_EVENT_CAPTURE_DONE = 12,
        MSG_GET_CAPTURE_DATA = 13,
        MSG_CAPTURE_DATA = 14,
        MSG_SET_SCREEN_CAPTURE_STATE = 15,
        MSG_GET_SCREEN_IMAGE_FORMAT = 16,
        MSG_GET_SCREEN_PIXEL = 17,
        MSG_SET_FRAMEBIT_FS_FREQ = 18,
        MSG_GET_FRAMEBIT_FS_FREQ = 19,
        MSG_SET_DATA_REAR_PANEL_DATA_SOURCE = 20,
        MSG_GET_DATA_REAR_PANEL_DATA_SOURCE = 21,
        MSG_SET_BT_TERMINAL_MODE = 22,
        MSG_SET_BT_NAME = 23,
        MSG_GET_BT_NAME = 24,
        MSG_GET_BT_ADDR = 25,
        MSG_TRANSACTION_DONE = 26,
        MSG_START_BT_INQUIRY = 27,
        MSG_BT_INQUIRY_RESULT = 28,
        MSG_GET_DETECTED_DEVICES_LIST = 29,
        MSG_START_BT_CONNECTION = 30,
        MSG_DISCONNECT_ALL = 31,
        MSG_SET_BT_ROLE = 32,
        MSG_GET_BT_ROLE = 33,
        MSG_SET_PROFILE_CODEC = 34,
        MSG_GET_PROFILE_CODEC_LIST = 35,
        MSG_GET_OPEN_LINK_LIST = 36,
        MSG_GET_PAIR_LIST = 37,
        MSG_CLEAR_PAIR_LIST = 38,
        MSG_SET_A2DP_AUDIO_STATE = 39,
        MSG_SET_HFP_AUDIO_STATE = 40,
        MSG_GET_BT_FW_VERSION = 41,
        MSG_RESET_BT = 42,
        MSG_SET_REAR_PANEL_AUDIO_SAMPLING_RATE = 43,
        MSG_GET_REAR_PANEL_AUDIO_SAMPLING_RATE = 44,
        MSG_SET_BT_COMMAND_TIMEOUT = 45,
        MSG_GET_BT_COMMAND_TIMEOUT = 46,
        MSG_SET_AVRCP_VOLUME = 47,
        /// <summary>
        /// Highest number in use; a new message needs a number not already taken and no higher than
        /// 255, to fit the one type byte.
        /// </summary>
        MSG_GET_AVRCP_VOLUME = 48
    }

    /// <summary>
    /// Used to specify or differentiate whether a setting is on (enabled), or off (disabled).
    /// </summary>
    /// 
    public enum OnOffEnum : int
    {
        /// <summary>
        /// Off is 2, not 0, so a zero cast to this enum means Invalid, not Off.
        /// </summary>
        Invalid = 0,
        On = 1,
        Off = 2
    }

    /// <summary>
    /// Used to identify the source of data sent on the instruments rear panel data connector.
    /// </summary>
    /// 
    public enum RearPanelDataSourceEnum : int
    {
        /// <summary>
        /// Invalid is 0 so that the default value is not taken as a real source.
        /// </summary>
        Invalid = 0,
        USB = 1,
        SPDIF = 2
    }

    /// <summary>
    /// Audio sample rates.
    /// </summary>
    /// 
    public enum SampleRateEnum : int
    {
        /// <summary>
        /// The members are codes, not rates: (int)SR_44100 is 1 and (int)SR_48000 is 2, so the rate
        /// in Hz cannot be read from the value.
        /// </summary>
        Invalid = 0,
        SR_44100 = 1,
        SR_48000 = 2
    }

    #endregion Enumerations and constants
}
