using System;
using BTC4148DotNetInterface;
using BTC4149DotNetInterface;
using Xunit;

namespace Tests
{
    public class DriverTests
    {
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

        [Fact]
        public void Btc4148QueriesASettingAndTheBtFirmwareVersion()
        {
            using (var standIn = new InstrumentStandIn("BTC-4148", "/dev/ttyACM0", "--address 00A0C8112233 --bt-fw 9.7"))
            {
                var control = new BTC4148Control(standIn.Open(), 1);
                Assert.Equal("BtAddr=00A0C8112233", control.QueryInstrument(BTC4148Setting.SETTING_BT_ADDRESS));
                Assert.Equal("9.7", control.GetBtModuleFwVerString());
            }
        }

        [Fact]
        public void Btc4149QueriesASettingAndTheBtFirmwareVersion()
        {
            using (var standIn = new InstrumentStandIn("BTC-4149", "/dev/ttyACM0", "--address 00A0C8445566 --bt-fw 11.3"))
            {
                var control = new BTC4149Control(standIn.Open(), 1);
                Assert.Equal("BtAddr=00A0C8445566", control.QueryInstrument(BTC4149Setting.SETTING_BT_ADDRESS));
                Assert.Equal("11.3", control.GetBtModuleFwVerString());
            }
        }
    }
}
