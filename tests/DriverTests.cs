/*
 * Exercises the BTC4148 and BTC4149 drivers end to end against InstrumentStandIn processes that
 * plug in at serial port paths. Each test starts one or two InstrumentStandIn instances, opens a
 * driver on the port they expose, drives it through its public methods and checks what reads back.
 * Most tests are theories run once per model. The static helpers Open, Value and Query work
 * through dynamic, so one test body serves both driver classes, which share method names but keep
 * their enum types in separate namespaces. Each using block ends its InstrumentStandIn process
 * before the next test reuses the same port path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BTC4148DotNetInterface;
using BTC4149DotNetInterface;
using Xunit;

namespace Tests
{
    public class DriverTests
    {
        /// <summary>
        /// Opening a driver on a given SerialPort checks the model the instrument reports. The
        /// constructor's second argument comes back as InstrumentConnectionNumber. A driver handed
        /// the other model's port throws SystemException with a message naming its own model.
        /// </summary>
        [Fact]
        public void DriversOpenTheirModelOnAGivenPortAndRefuseAnother()
        {
            using (var btc4148 = new InstrumentStandIn("BTC-4148", "/dev/ttyACM0"))
            using (var btc4149 = new InstrumentStandIn("BTC-4149", "/dev/ttyACM1"))
            {
                var control4148 = new BTC4148Control(btc4148.Open(), 3);
                Assert.Equal("BTC-4148", control4148.getInstrumentInfo().ModelString);
                Assert.Equal(3, control4148.getInstrumentInfo().InstrumentConnectionNumber);
                Assert.Equal("/dev/ttyACM0", control4148.GetInstrumentSerialPort().PortName);

                var control4149 = new BTC4149Control(btc4149.Open(), 4);
                Assert.Equal("BTC-4149", control4149.getInstrumentInfo().ModelString);
                Assert.Equal("/dev/ttyACM1", control4149.GetInstrumentSerialPort().PortName);

                var refused4148 = Assert.Throws<SystemException>(() => new BTC4148Control(btc4149.Open(), 1));
                Assert.Equal("Detected instrument is not a BTC-4148.", refused4148.Message);
                var refused4149 = Assert.Throws<SystemException>(() => new BTC4149Control(btc4148.Open(), 1));
                Assert.Equal("Detected instrument is not a BTC-4149.", refused4149.Message);
            }
        }

        /// <summary>
        /// The parameterless constructors get no port. The test expects each to end on its own
        /// model's port while both ports are plugged in, so a driver that kept the first port it
        /// opened would fail one of the two checks.
        /// </summary>
        [Fact]
        public void ParameterlessConstructorsFindTheirModelAmongTheMachinesPorts()
        {
            using (new InstrumentStandIn("BTC-4148", "/dev/ttyACM0"))
            using (new InstrumentStandIn("BTC-4149", "/dev/ttyACM1"))
            {
                var control4149 = new BTC4149Control();
                Assert.Equal("/dev/ttyACM1", control4149.GetInstrumentSerialPort().PortName);
                Assert.Equal("BTC-4149", control4149.getInstrumentInfo().ModelString);

                var control4148 = new BTC4148Control();
                Assert.Equal("/dev/ttyACM0", control4148.GetInstrumentSerialPort().PortName);
                Assert.Equal("BTC-4148", control4148.getInstrumentInfo().ModelString);
            }
        }

        /// <summary>
        /// Any model other than "BTC-4148" gets a BTC4149Control. Every theory uses connection
        /// number 1.
        /// </summary>
        static dynamic Open(string model, InstrumentStandIn standIn)
        {
            return model == "BTC-4148" ? (dynamic)new BTC4148Control(standIn.Open(), 1) : new BTC4149Control(standIn.Open(), 1);
        }

        /* A value of the driver's own enum type: Value(control, "BluetoothRole", "SINK") */
        static dynamic Value(dynamic control, string enumName, string member)
        {
            // The enum type is looked up by name in the driver's own assembly and namespace. For
            // example, a BTC4149Control with "BluetoothRole" and "SINK" gives
            // BTC4149DotNetInterface.BluetoothRole.SINK. If either name is absent, the type lookup
            // returns null or Enum.Parse fails, and the test throws.
            Type controlType = ((object)control).GetType();
            return Enum.Parse(controlType.Assembly.GetType(controlType.Namespace + "." + enumName), member);
        }

        static string Query(dynamic control, string setting)
        {
            // The setting enum's name comes from the driver's class name, so BTC4148Control
            // becomes BTC4148Setting. Query(control, "SETTING_BT_ROLE") then returns the
            // instrument's text answer, such as "BtRole=SOURCE".
            return control.QueryInstrument(Value(control, ((object)control).GetType().Name.Replace("Control", "Setting"), setting));
        }

        static IEnumerable<string> Devices(dynamic deviceList)
        {
            // Turns a device list from either model into "address name" strings, so it can be
            // compared with a plain string array.
            return ((IEnumerable<dynamic>)deviceList).Select(d => (string)(d.MacAddress + " " + d.FriendlyName));
        }

        /// <summary>
        /// Extra arguments that give the instrument two devices to report. The scan and connect
        /// tests expect exactly these two, in this order.
        /// </summary>
        const string Nearby = "--nearby 00025B0A1B2C=Headset@-48,0009A7334455=Speaker@-63";

        [Theory, InlineData("BTC-4148"), InlineData("BTC-4149")]
        public void QueriesASettingAndTheBtFirmwareVersion(string model)
        {
            // The address and BT firmware version are fixed at start-up, so both answers are known
            // in advance.
            using (var standIn = new InstrumentStandIn(model, "/dev/ttyACM0", "--address 00A0C8112233 --bt-fw 9.7"))
            {
                var control = Open(model, standIn);
                // The answer keeps the key and '=' in front of the value, so the expected text
                // carries them too.
                Assert.Equal("BtAddr=00A0C8112233", Query(control, "SETTING_BT_ADDRESS"));
                Assert.Equal("9.7", control.GetBtModuleFwVerString());
            }
        }

        [Theory, InlineData("BTC-4148"), InlineData("BTC-4149")]
        public void BluetoothSettingsReadBackAndTheNameIsCutTo32(string model)
        {
            using (var standIn = new InstrumentStandIn(model, "/dev/ttyACM0"))
            {
                var control = Open(model, standIn);
                // The name has 51 characters, and the read-back expects only its first 32.
                string name = "Bench instrument with a name longer than thirty-two";
                control.SetBluetoothName(name);
                control.SetBluetoothRole(Value(control, "BluetoothRole", "SINK"));
                control.SetBluetoothCommandTimeout(45);
                control.SetAvrcpVolume(100);
                // The A2DP and HFP audio-state calls are only required to complete; neither is
                // read back below.
                control.SetA2dpAudioState(Value(control, "OnOffEnum", "Off"));
                control.SetHfpAudioState(Value(control, "OnOffEnum", "On"));

                Assert.Equal("BtName=" + name.Substring(0, 32), Query(control, "SETTING_BT_FRIENDLY_NAME"));
                Assert.Equal("BtRole=SINK", Query(control, "SETTING_BT_ROLE"));
                Assert.Equal("BtCommandTimeout=45", Query(control, "SETTING_BT_COMMAND_TIMEOUT"));
                Assert.Equal("AvrcpVolume=100", Query(control, "SETTING_AVRCP_VOLUME"));
            }
        }

        [Theory, InlineData("BTC-4148"), InlineData("BTC-4149")]
        public void TerminalModePassesFramesOnUntilEsc(string model)
        {
            using (var standIn = new InstrumentStandIn(model, "/dev/ttyACM0"))
            {
                var control = Open(model, standIn);
                // While terminal mode is ASCII, the instrument does not answer queries.
                // QueryInstrument reports this as the text "NoResponseError" rather than throwing.
                control.SetBluetoothTerminalMode(Value(control, "BluetoothTerminalModeEnum", "ASCII"));
                Assert.Equal("NoResponseError", Query(control, "SETTING_BT_ROLE"));

                control.SetBluetoothTerminalMode(Value(control, "BluetoothTerminalModeEnum", "OFF"));
                // Waits for the instrument to log a "#Q0:" frame passed on to the Bluetooth link.
                // After OFF, the role query is answered again with SOURCE, since no role was set
                // in this test.
                Assert.True(standIn.Logged("passed on to the Bluetooth link: \"#Q0:\""));
                Assert.Equal("BtRole=SOURCE", Query(control, "SETTING_BT_ROLE"));
            }
        }

        [Theory, InlineData("BTC-4148"), InlineData("BTC-4149")]
        public void RearPanelSourceAndSampleRateReadBack(string model)
        {
            using (var standIn = new InstrumentStandIn(model, "/dev/ttyACM0"))
            {
                var control = Open(model, standIn);
                control.SetRearPanelDataSource(Value(control, "RearPanelDataSourceEnum", "SPDIF"));
                control.SetRearPanelSampleRate(Value(control, "SampleRateEnum", "SR_44100"));

                // Each enum member reads back in the instrument's own wording: SPDIF as is, and
                // SR_44100 as the bare number 44100.
                Assert.Equal("RearPanelSource=SPDIF", Query(control, "SETTING_DATA_REAR_PANEL_SOURCE"));
                Assert.Equal("SampleRate=44100", Query(control, "SETTING_REAR_PANEL_SAMPLE_RATE"));
            }
        }

        [Theory, InlineData("BTC-4148"), InlineData("BTC-4149")]
        public void ScanFindsTheNearbyDevicesAndTheDetectedListRepeatsIt(string model)
        {
            using (var standIn = new InstrumentStandIn(model, "/dev/ttyACM0", Nearby))
            {
                var control = Open(model, standIn);
                // The detected list is empty before any scan.
                Assert.Empty(Devices(control.GetDetectedDevicesList()));

                Assert.Equal(new[] { "00025B0A1B2C Headset", "0009A7334455 Speaker" }, Devices(control.ScanForBluetoothDevices(5)));
                // After the scan, the detected list equals the scan's result, in the same order.
                Assert.Equal(new[] { "00025B0A1B2C Headset", "0009A7334455 Speaker" }, Devices(control.GetDetectedDevicesList()));
            }
        }

        [Theory, InlineData("BTC-4148"), InlineData("BTC-4149")]
        public void ConnectedDevicesArePairedUntilThePairListIsCleared(string model)
        {
            using (var standIn = new InstrumentStandIn(model, "/dev/ttyACM0", Nearby))
            {
                var control = Open(model, standIn);
                // Connecting adds a device to the paired list without any scan first. The paired
                // list keeps connect order, and ClearPairList empties it.
                control.ConnectToBluetoothDevice("00025B0A1B2C", Value(control, "BluetoothProfile", "A2DP"));
                control.ConnectToBluetoothDevice("0009A7334455", Value(control, "BluetoothProfile", "HFP"));

                Assert.Equal(new[] { "00025B0A1B2C Headset", "0009A7334455 Speaker" }, Devices(control.GetPairedDevicesList()));
                control.ClearPairList();
                Assert.Empty(Devices(control.GetPairedDevicesList()));
            }
        }

        [Theory, InlineData("BTC-4148"), InlineData("BTC-4149")]
        public void ConnectionsAreListedWithProfileCodecAndRateUntilClosed(string model)
        {
            using (var standIn = new InstrumentStandIn(model, "/dev/ttyACM0", Nearby))
            {
                var control = Open(model, standIn);
                // A codec is set per profile before connecting, and each open link reports the
                // codec set for its profile.
                control.SetBluetoothProfileCodec(Value(control, "BluetoothProfile", "A2DP"), Value(control, "BluetoothCodec", "AAC"));
                control.SetBluetoothProfileCodec(Value(control, "BluetoothProfile", "HFP"), Value(control, "BluetoothCodec", "NARROW_BAND"));

                Assert.Equal("CALL_STATUS_CONNECTED", control.ConnectToBluetoothDevice("00025B0A1B2C", Value(control, "BluetoothProfile", "A2DP")).ToString());
                Assert.Equal("CALL_STATUS_CONNECTED", control.ConnectToBluetoothDevice("0009A7334455", Value(control, "BluetoothProfile", "HFP")).ToString());
                // This address is not among the Nearby devices, so the connect fails and the
                // address does not appear among the open links.
                Assert.Equal("CALL_STATUS_FAILED", control.ConnectToBluetoothDevice("001122334455", Value(control, "BluetoothProfile", "A2DP")).ToString());

                IEnumerable<dynamic> links = control.GetOpenBtConnections();
                // The A2DP link reports its rate as a number, while the HFP link reports it as
                // text with a unit. Building one string per link compares both forms the same way.
                Assert.Equal(new[] { "A2DP 00025B0A1B2C AAC 48000", "HFP 0009A7334455 NARROW_BAND 8 kHz" },
                    links.Select(l => (string)(l.ProfileText + " " + l.RemoteDeviceBtAddress + " " + l.CodecText + " " + l.SampleRate)));

                control.CloseAllOpenBtConnections();
                Assert.Empty(control.GetOpenBtConnections());
            }
        }

        /* Runs a call that the instrument does not answer: it must end within ten seconds; the task tells how it ended */
        static Task<object> Unanswered(Func<object> call)
        {
            // Task.Run keeps the test thread free. If the call blocks for good, the assertion
            // fails after ten seconds instead of hanging the run, and the task is left running.
            Task<object> task = Task.Run(call);
            // WaitOne returns false if the task has not completed within 10000 ms. A faulted task
            // counts as completed, so callers read either Result or Exception.
            Assert.True(((IAsyncResult)task).AsyncWaitHandle.WaitOne(10000), "the call still waits for the instrument");
            return task;
        }

        [Theory, InlineData("BTC-4148"), InlineData("BTC-4149")]
        public void CallsThatGetNoAnswerEndAtThePortsReadTimeout(string model)
        {
            using (var standIn = new InstrumentStandIn(model, "/dev/ttyACM0", Nearby))
            {
                var control = Open(model, standIn);
                // in terminal mode the instrument passes the frames on to the Bluetooth link and answers none
                control.SetBluetoothTerminalMode(Value(control, "BluetoothTerminalModeEnum", "ASCII"));
                // Terminal mode keeps the instrument from answering. Lowering ReadTimeout to 300
                // ms makes each driver call end by timeout well inside Unanswered's ten seconds.
                control.GetInstrumentSerialPort().ReadTimeout = 300;

                // Setters, list reads and scans raise TimeoutException, which the task wraps in an
                // AggregateException, hence InnerException.
                Assert.IsType<TimeoutException>(Unanswered(() => { control.SetBluetoothName("Unanswered"); return null; }).Exception.InnerException);
                // ConnectToBluetoothDevice does not throw on a timeout. It returns a result whose
                // text is "Invalid".
                Assert.Equal("Invalid", Unanswered(() => control.ConnectToBluetoothDevice("00025B0A1B2C", Value(control, "BluetoothProfile", "A2DP"))).Result.ToString());
                Assert.IsType<TimeoutException>(Unanswered(() => control.GetPairedDevicesList()).Exception.InnerException);
                Assert.IsType<TimeoutException>(Unanswered(() => control.GetOpenBtConnections()).Exception.InnerException);
                Assert.IsType<TimeoutException>(Unanswered(() => control.ScanForBluetoothDevices(1)).Exception.InnerException);
                // Checks that none of the calls above left a different ReadTimeout on the port.
                Assert.Equal(300, control.GetInstrumentSerialPort().ReadTimeout);
            }
        }

        [Theory, InlineData("BTC-4148"), InlineData("BTC-4149")]
        public void ProfileCodecListIsTheModelsList(string model)
        {
            using (var standIn = new InstrumentStandIn(model, "/dev/ttyACM0"))
            {
                // Only the BTC-4149 list holds A2DP APTXHD, placed after the other A2DP codecs.
                // The whole list is compared in order.
                var aptxHd = model == "BTC-4149" ? new[] { "A2DP APTXHD" } : new string[0];
                Assert.Equal(new[] { "A2DP SBC", "A2DP APTX", "A2DP AAC", "A2DP MP3" }.Concat(aptxHd).Concat(new[] { "HFP NB", "HFP WB" }),
                    (IEnumerable<string>)Open(model, standIn).GetProfileCodecList());
            }
        }

        [Theory, InlineData("BTC-4148"), InlineData("BTC-4149")]
        public void FactoryDefaultsAndSavedPowerOnDefaultsComeBack(string model)
        {
            using (var standIn = new InstrumentStandIn(model, "/dev/ttyACM0"))
            {
                var control = Open(model, standIn);
                control.SetBluetoothName("Bench A");
                // RestoreFactoryDefaults replaces "Bench A" with a default name built from the
                // model string.
                control.RestoreFactoryDefaults();
                Assert.Equal("BtName=EVDAVIO " + model, Query(control, "SETTING_BT_FRIENDLY_NAME"));

                control.SetBluetoothName("Bench B");
                control.SaveCurrentSettingsAsPowerOnDefaults();
                control.SetBluetoothName("Bench C");
                // A name saved as a power-on default comes back after ResetBluetoothRadio, while
                // the later unsaved "Bench C" is lost.
                control.ResetBluetoothRadio();
                Assert.Equal("BtName=Bench B", Query(control, "SETTING_BT_FRIENDLY_NAME"));
            }
        }
    }
}
