/*
 * Bluetooth enumerations used by the control class. It sends some of their numeric values as
 * decimal payload text and maps others to single payload characters.
 */
using System.IO.Ports;
using EvdavioCommonDotNet;

namespace BTC4148DotNetInterface
{
    public enum BluetoothTerminalModeEnum
    {
        Invalid = 0,
        OFF = 1,
        ASCII = 2,
        UPDATE = 3
    }

    public enum BluetoothCallStatus
    {
        Invalid = 0,
        CALL_STATUS_CONNECTED = 1,
        CALL_STATUS_FAILED = 2
    }

    public enum BluetoothRole
    {
        Invalid = 0,
        SOURCE,
        SINK
    }

    public enum BluetoothProfile
    {
        Invalid = 0,
        A2DP = 1,
        HFP = 2

    }

    public enum BluetoothCodec
    {
        Invalid = 0,
        SBC = 1,
        APTX = 2,
        AAC = 3,
        MP3 = 4,
        NARROW_BAND = 5,
        WIDE_BAND = 6
    }

}
