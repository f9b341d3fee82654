/* Stand-in for an EVDAVIO instrument (BTC-4148, BTC-4149, BQC-4148 or BQC-4149), a device that can't be had here.
 * It plays one instrument on a pseudo-terminal made with socat, plugged in the way Linux shows a USB CDC instrument:
 * linked at --port (e.g. /dev/ttyACM0) and at /dev/serial/by-id/usb-EVDAVIO_<model>_<serial>-if00.
 * It keeps the instrument's settings and lists as state and answers the protocol that the drivers and LorraVia speak.
 * The Bluetooth devices nearby and the screen's pixels are the input of whoever starts it:
 *   mono Instrument.exe --model BTC-4149 --port /dev/ttyACM0 [--serial 0001] [--address 0002EB000001]
 *        [--fw 4.1] [--bt-fw 11.1] [--nearby <address>=<name>@<rssi>,...] [--screen <image> [--screen-format 1|2]]
 *        [--bootloader-version 1.0]
 * It prints "ready" once plugged in and each message it receives; it unplugs on SIGTERM and SIGINT.
 * On "#10:" it leaves the serial line and plugs in as its Microchip USB HID bootloader (VID 0x04D8, PID 60): a
 * pseudo-terminal linked at /dev/hidraw<n>, its USB identity and report descriptor in /dev/hidraw<n>.usb beside it,
 * where stubs/udevhidraw.c shows it to HidSharp. It answers the reports that LorraVia's UsbBootloader sends, keeps
 * what is programmed into its PIC and DSP memories, and on JMP_TO_APP plugs back in as the same serial instrument.
 * In Bluetooth terminal mode UPDATE, "DFU\r\n" starts the Bluetooth module's DFU: it counts the bytes it is sent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace EvdavioInstrumentStandIn
{
    class Settings
    {
        public string BtName;
        public string Role = "SOURCE";
        public string A2dpCodec = "SBC";
        public string HfpCodec = "WB";
        public int CommandTimeout = 30;
        public int AvrcpVolume = 64;
        public int HfpVolume = 8;
        public int HfpMicGain = 8;
        public bool Mitm = false;
        public string Pin = "0000";
        public string ScoRole = "MASTER";
        public string RearPanelSource = "USB";
        public int SampleRate = 48000;
        public bool A2dpAudio = true;
        public bool HfpAudio = true;

        public Settings Copy()
        {
            return (Settings)MemberwiseClone();
        }
    }

    class NearbyDevice
    {
        public string Address;
        public string Name;
        public int Rssi;
    }

    class Instrument
    {
        const byte ESC = 0x1B;
        const int HID_REPORT_LENGTH = 64;
        // vendor-defined page: one 64-byte input and one 64-byte output report, no report ID
        const string BOOTLOADER_REPORT_DESCRIPTOR = "06 00 FF 09 01 A1 01 19 01 29 40 15 00 26 FF 00 75 08 95 40 81 02 19 01 29 40 91 02 C0";
        static readonly string[] CodecNames = { "", "SBC", "APTX", "AAC", "MP3", "NB", "WB", "APTXHD" };
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        readonly Dictionary<string, string> _options;
        readonly string _model, _port, _byIdLink;
        readonly List<NearbyDevice> _nearby = new List<NearbyDevice>();
        readonly Bitmap _screen;
        readonly int _screenFormat;

        Settings _factory, _powerOn, _current;
        List<NearbyDevice> _detected = new List<NearbyDevice>();
        readonly Dictionary<string, string> _pairedLinkKeys = new Dictionary<string, string>();
        readonly List<string> _openLinks = new List<string>();
        bool _screenCaptureOn = false;

        readonly SortedDictionary<uint, byte>[] _memories = { null, new SortedDictionary<uint, byte>(), new SortedDictionary<uint, byte>() };

        Process _socat;
        Stream _fromHost, _toHost;
        readonly List<string> _pluggedInAt = new List<string>();
        bool _stopped = false;

        Instrument(Dictionary<string, string> options)
        {
            _options = options;
            _model = Option("model", "BTC-4149");
            _port = Option("port", "/dev/ttyACM0");
            _byIdLink = "/dev/serial/by-id/usb-EVDAVIO_" + _model + "_" + Option("serial", "0001") + "-if00";

            foreach (string entry in Option("nearby", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // <address>=<name>@<rssi>
                int equalIndex = entry.IndexOf('='), atIndex = entry.LastIndexOf('@');
                _nearby.Add(new NearbyDevice
                {
                    Address = entry.Substring(0, equalIndex),
                    Name = entry.Substring(equalIndex + 1, atIndex - equalIndex - 1),
                    Rssi = int.Parse(entry.Substring(atIndex + 1))
                });
            }

            if (options.ContainsKey("screen")) _screen = new Bitmap(options["screen"]);
            _screenFormat = int.Parse(Option("screen-format", "1"));

            _factory = new Settings { BtName = "EVDAVIO " + _model };
            _powerOn = _factory.Copy();
            _current = _factory.Copy();
        }

        string Option(string name, string defaultValue)
        {
            return _options.ContainsKey(name) ? _options[name] : defaultValue;
        }

        static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];

            var instrument = new Instrument(options);
            new Thread(() =>
            {
                UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) });
                instrument.Unplug(true); // Run ends when socat is gone
            }) { IsBackground = true }.Start();

            // the serial instrument until "#10:", then its bootloader until JMP_TO_APP, and so on
            while (instrument.PlugIn() && instrument.Run() && instrument.PlugInAsBootloader() && instrument.RunBootloader()) { }
            instrument.Unplug(true);
            return 0;
        }

        /* Plugs in at the port and its by-id link; false once stopped */
        bool PlugIn()
        {
            if (File.Exists(_port) || Directory.Exists(_port)) throw new IOException(_port + " is in use");
            lock (this)
            {
                if (_stopped) return false;
                StartSocat(_port);
                Directory.CreateDirectory(Path.GetDirectoryName(_byIdLink));
                File.Delete(_byIdLink);
                Syscall.symlink(_port, _byIdLink);
                _pluggedInAt.Add(_byIdLink);
            }
            Console.WriteLine("ready {0} {1} {2}", _model, _port, _byIdLink);
            return true;
        }

        /* Plugs in as the USB HID bootloader at the first free /dev/hidraw<n>; false once stopped */
        bool PlugInAsBootloader()
        {
            string node;
            lock (this)
            {
                if (_stopped) return false;
                int number = 0;
                while (File.Exists("/dev/hidraw" + number) || File.Exists("/dev/hidraw" + number + ".usb")) number++;
                node = "/dev/hidraw" + number;
                StartSocat(node);
                File.WriteAllText(node + ".usb", string.Format("idVendor=04d8\nidProduct=003c\nbcdDevice=0100\nmanufacturer=EVDAVIO\n" +
                    "product={0} bootloader\nserial={1}\ndescriptor={2}\n", _model, Option("serial", "0001"), BOOTLOADER_REPORT_DESCRIPTOR));
                _pluggedInAt.Add(node + ".usb");
            }
            Console.WriteLine("ready bootloader {0}", node);
            return true;
        }

        void StartSocat(string link)
        {
            _socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + link + " STDIO")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            _fromHost = _socat.StandardOutput.BaseStream;
            _toHost = _socat.StandardInput.BaseStream;
            _pluggedInAt.Add(link);

            for (int i = 0; i < 100 && !File.Exists(link); i++) Thread.Sleep(50);
        }

        /* Unplugs; stopped, it plugs in no more */
        void Unplug(bool stop)
        {
            lock (this)
            {
                _stopped |= stop;
                if (_socat == null) return;
                for (int i = _pluggedInAt.Count - 1; i >= 0; i--) File.Delete(_pluggedInAt[i]);
                _pluggedInAt.Clear();
                try { _socat.Kill(); } catch (Exception) { }
                _socat = null;
                Console.WriteLine("unplugged");
            }
        }

        int ReadByte()
        {
            int value = _fromHost.ReadByte();
            if (value < 0) throw new EndOfStreamException();
            return value;
        }

        void Send(string reply)
        {
            byte[] bytes = Latin1.GetBytes(reply + ":");
            _toHost.Write(bytes, 0, bytes.Length);
            _toHost.Flush();
        }

        void Done()
        {
            Send("#TransactionDone");
        }

        /* Answers messages; true when the instrument has left the serial line for its bootloader */
        bool Run()
        {
            try
            {
                while (true)
                {
                    // '#', message char = '0' + message number, length char = '0' + payload length, payload, ':'
                    if (ReadByte() != '#') continue;
                    int message = ReadByte() - '0';
                    int length = ReadByte() - '0';
                    var payload = new StringBuilder();
                    for (int i = 0; i < length; i++) payload.Append((char)ReadByte());
                    ReadByte();
                    Console.WriteLine("received message {0} \"{1}\"", message, payload);
                    if (!Answer(message, payload.ToString())) break;
                }
            }
            catch (EndOfStreamException)
            {
                return false; // socat is gone
            }
            Unplug(false);
            return true;
        }

        /* Answers the bootloader's reports. HidSharp writes 65 bytes: report ID 0, command, memory, address (4 bytes,
         * little endian), data length, data. Each answer is 64 bytes: command, status (0 = done), address, length, data.
         * True on JMP_TO_APP, when the instrument has left the bootloader */
        bool RunBootloader()
        {
            var report = new byte[HID_REPORT_LENGTH + 1];
            try
            {
                while (true)
                {
                    for (int i = 0; i < report.Length; i++) report[i] = (byte)ReadByte();
                    byte command = report[1], memoryNumber = report[2];
                    uint address = BitConverter.ToUInt32(report, 3);
                    SortedDictionary<uint, byte> memory = memoryNumber > 0 && memoryNumber < _memories.Length ? _memories[memoryNumber] : null;
                    var answer = new byte[HID_REPORT_LENGTH];
                    answer[0] = command;
                    switch (command)
                    {
                        case 1: // GET_VERSION
                            Version version = Version.Parse(Option("bootloader-version", "1.0"));
                            answer[7] = (byte)version.Major;
                            answer[8] = (byte)version.Minor;
                            break;
                        case 2 when memory != null: // ERASE
                            memory.Clear();
                            PrintMemories();
                            break;
                        case 3 when memory != null: // PROGRAM
                            for (int i = 0; i < report[7]; i++) memory[address + (uint)i] = report[8 + i];
                            PrintMemories();
                            break;
                        case 4: // JMP_TO_APP
                            break;
                        default:
                            answer[1] = 1;
                            break;
                    }
                    Array.Copy(report, 3, answer, 2, 5);
                    _toHost.Write(answer, 0, answer.Length);
                    _toHost.Flush();
                    if (command == 4) break;
                }
            }
            catch (EndOfStreamException)
            {
                return false; // socat is gone
            }
            Console.WriteLine("jump to application");
            Thread.Sleep(500);
            Unplug(false);
            return true;
        }

        void PrintMemories()
        {
            Console.WriteLine("PIC_FLASH holds {0} bytes, DSP_FLASH holds {1} bytes", _memories[1].Count, _memories[2].Count);
        }

        /* Answers one message; false when the instrument leaves the serial line */
        bool Answer(int message, string payload)
        {
            Settings s = _current;
            switch (message)
            {
                case 1: // MSG_CONFIGURE_FOR_FW_UPDATE: restarts as the USB HID bootloader
                    return false;
                case 2: Send("SwVersion=" + Option("fw", "4.1")); break;
                case 4: Send("ModelString=" + _model); break;
                case 6: Send("SerialNumber=" + Option("serial", "0001")); break;
                case 9: _current = _factory.Copy(); Done(); break;
                case 10: _powerOn = _current.Copy(); Done(); break;
                case 15: _screenCaptureOn = payload == "1"; Done(); break;
                case 16:
                    Send(string.Format("#*={0},{1},{2}", _screen == null ? 0 : _screen.Width, _screen == null ? 0 : _screen.Height, _screenFormat));
                    break;
                case 17: Send("#*=" + Pixel(payload)); break;
                case 19: Send("FramebitFsFreq=" + s.SampleRate); break;
                case 20: s.RearPanelSource = payload == "1" ? "SPDIF" : "USB"; Done(); break;
                case 21: Send("RearPanelSource=" + s.RearPanelSource); break;
                case 22: Done(); if (payload != "0") PassThroughToBluetoothLink(payload == "2"); break;
                case 23: s.BtName = payload; Done(); break;
                case 24: Send("BtName=" + s.BtName); break;
                case 25: Send("BtAddr=" + Option("address", "0002EB" + Option("serial", "0001").PadLeft(6, '0'))); break;
                case 27: _detected = _nearby.ToList(); SendDetected(); break;
                case 29: SendDetected(); break;
                case 30: Connect(payload.Substring(0, payload.Length - 1), payload.Substring(payload.Length - 1)); break;
                case 31: _openLinks.Clear(); Done(); break;
                case 32: s.Role = payload == "2" ? "SINK" : "SOURCE"; Done(); break;
                case 33: Send("BtRole=" + s.Role); break;
                case 34:
                    if (payload[0] == '1') s.A2dpCodec = CodecNames[payload[1] - '0'];
                    else s.HfpCodec = CodecNames[payload[1] - '0'];
                    Done();
                    break;
                case 35:
                    Send("ProfileCodecList=<A2DP SBC>,<A2DP APTX>,<A2DP AAC>,<A2DP MP3>," + (_model.EndsWith("4149") ? "<A2DP APTXHD>," : "") + "<HFP NB>,<HFP WB>");
                    break;
                case 36:
                    foreach (string link in _openLinks) Send("#BtLink=" + link);
                    Done();
                    break;
                case 37:
                    foreach (string address in _pairedLinkKeys.Keys) Send("#BtPair=" + address + ";" + NameOf(address));
                    Done();
                    break;
                case 38: _pairedLinkKeys.Clear(); Done(); break;
                case 39: s.A2dpAudio = payload == "1"; Done(); break;
                case 40: s.HfpAudio = payload == "1"; Done(); break;
                case 41: Send("BtFwVersion=" + Option("bt-fw", "11.1")); break;
                case 42: _current = _powerOn.Copy(); _openLinks.Clear(); Done(); break;
                case 43:
                    s.SampleRate = payload == "1" ? 44100 : 48000;
                    if (_model != "BTC-4148") Done(); // the BTC-4148 firmware does not report this one
                    break;
                case 44: Send("SampleRate=" + s.SampleRate); break;
                case 45: s.CommandTimeout = payload[0]; Done(); break;
                case 46: Send("BtCommandTimeout=" + s.CommandTimeout); break;
                case 47: s.AvrcpVolume = payload[0]; Done(); break;
                case 48: Send("AvrcpVolume=" + s.AvrcpVolume); break;
                case 49: s.HfpVolume = payload[0]; Done(); break;
                case 50: Send("HfpVolume=" + s.HfpVolume); break;
                case 51: s.Mitm = payload == "1"; Done(); break;
                case 52: Send("MitmState=" + (s.Mitm ? "ON" : "OFF")); break;
                case 53: s.Pin = payload; Done(); break;
                case 54: Send("BtPin=" + s.Pin); break;
                case 55: Send("LinkKey=" + (_pairedLinkKeys.ContainsKey(payload) ? _pairedLinkKeys[payload] : "")); break;
                case 56:
                    NearbyDevice device = _nearby.FirstOrDefault(d => d.Address == payload);
                    Send("Rssi=" + (device == null ? -127 : device.Rssi));
                    break;
                case 57: s.ScoRole = payload == "2" ? "SLAVE" : "MASTER"; Done(); break;
                case 58: Send("HFP_SCO_ROLE=" + s.ScoRole); break;
                case 59: s.HfpMicGain = payload[0]; Done(); break;
                case 60: Send("HfpMicGain=" + s.HfpMicGain); break;
                default: Done(); break;
            }
            return true;
        }

        string NameOf(string address)
        {
            NearbyDevice device = _nearby.FirstOrDefault(d => d.Address == address);
            return device == null ? "" : device.Name;
        }

        void SendDetected()
        {
            foreach (NearbyDevice device in _detected) Send("#BtDev=" + device.Address + "," + device.Name);
            Done();
        }

        void Connect(string address, string profile)
        {
            if (!_nearby.Any(d => d.Address == address))
            {
                Send("#BtCallStatus=failed");
                return;
            }

            if (!_pairedLinkKeys.ContainsKey(address)) _pairedLinkKeys[address] = Guid.NewGuid().ToString("N").ToUpper();

            string details = profile == "1"
                ? "A2DP " + address + " " + _current.A2dpCodec + " " + _current.SampleRate
                : "HFP " + address + " " + _current.HfpCodec;
            _openLinks.Add((_openLinks.Count + 1) + " " + _current.Role + " CONNECTED " + details);
            Send("#BtCallStatus=connected");
        }

        /* "xxx,yyy," gives the pixel's value: 0 or 1 in format 1, else RGB565 */
        int Pixel(string payload)
        {
            string[] coordinates = payload.Split(',');
            Color color = _screen.GetPixel(int.Parse(coordinates[0]), int.Parse(coordinates[1]));
            if (_screenFormat == 1) return color.GetBrightness() >= 0.5f ? 1 : 0;
            return ((color.R >> 3) << 11) | ((color.G >> 2) << 5) | (color.B >> 3);
        }

        /* Terminal mode: the module passes what the host sends to the Bluetooth link until ESC */
        void PassThroughToBluetoothLink(bool updateMode)
        {
            var passedOn = new StringBuilder();
            int value;
            while ((value = ReadByte()) != ESC)
            {
                passedOn.Append((char)value);
                if (updateMode && passedOn.ToString().EndsWith("DFU\r\n")) ReceiveDfu();
            }
            Console.WriteLine("passed on to the Bluetooth link: \"{0}\"", passedOn);
        }

        /* The Bluetooth module's DFU takes the image that EvdavioBcspDfu writes, until the instrument is unplugged */
        void ReceiveDfu()
        {
            Console.WriteLine("Bluetooth module DFU started");
            var buffer = new byte[4096];
            for (int received = 0, count; (count = _fromHost.Read(buffer, 0, buffer.Length)) > 0; )
            {
                received += count;
                Console.WriteLine("Bluetooth module DFU received {0} bytes", received);
            }
            throw new EndOfStreamException();
        }
    }
}
