/*
 * xUnit tests that drive BTC4149Control against an InstrumentStandIn started with a model, a port
 * and extra options. Each test opens a control on the serial port that InstrumentStandIn returns
 * and issues commands. It then checks what reads back: screen pixels, link keys and RSSI, HFP
 * settings, and the pairing options. The InstrumentStandIn is disposed when each using block ends.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using BTC4149DotNetInterface;
using Xunit;

namespace Tests
{
    public class Btc4149DriverTests
    {
        /// <summary>
        /// Each entry is address=name@rssi. Two devices are given, with RSSI -48 and -63.
        /// </summary>
        const string Nearby = "--nearby 00025B0A1B2C=Headset@-48,0009A7334455=Speaker@-63";

        static BTC4149Control Open(InstrumentStandIn standIn)
        {
            return new BTC4149Control(standIn.Open(), 1);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void ScreenCaptureHoldsTheInstrumentsPixels(int screenFormat)
        {
            // Each channel value has zero low bits for the 5-6-5 packing, for example 248 for 5
            // bits and 252 for 6 bits, so format 2 can compare colours exactly.
            Color[] colors = { Color.FromArgb(248, 0, 0), Color.FromArgb(0, 252, 0), Color.FromArgb(0, 0, 248), Color.FromArgb(128, 64, 32), Color.Black, Color.FromArgb(248, 252, 248) };
            string screenFile = Path.Combine(Path.GetTempPath(), "screen.png"), captureFile = Path.Combine(Path.GetTempPath(), "capture.bmp");
            using (var screen = new Bitmap(3, 2))
            {
                // i%3 is the column and i/3 the row, so i=4 lands at (1,1).
                for (int i = 0; i < colors.Length; i++) screen.SetPixel(i % 3, i / 3, colors[i]);
                screen.Save(screenFile);
            }

            using (var standIn = new InstrumentStandIn("BTC-4149", "/dev/ttyACM0", "--screen " + screenFile + " --screen-format " + screenFormat))
            {
                Open(standIn).SaveScreenCaptureToFile(captureFile);
            }

            using (var capture = new Bitmap(captureFile))
            {
                Assert.Equal(new Size(3, 2), capture.Size);
                for (int i = 0; i < colors.Length; i++)
                {
                    // Format 1 keeps one bit per pixel. (248,0,0) has brightness 124/255, about
                    // 0.49, so it is expected black, while (248,252,248) is about 0.98 and
                    // expected white.
                    Color expected = screenFormat == 2 ? colors[i] : colors[i].GetBrightness() >= 0.5f ? Color.White : Color.Black;
                    Assert.Equal(expected.ToArgb(), capture.GetPixel(i % 3, i / 3).ToArgb());
                }
            }
        }

        [Fact]
        public void LinkKeyAndRssiOfPairedNearbyAndInvalidAddresses()
        {
            using (var standIn = new InstrumentStandIn("BTC-4149", "/dev/ttyACM0", Nearby))
            {
                var control = Open(standIn);
                control.ConnectToBluetoothDevice("00025B0A1B2C", BluetoothProfile.A2DP);

                // Connecting pairs the device. The key is expected as 32 uppercase hex digits.
                Assert.Matches("^[0-9A-F]{32}$", control.GetBluetoothLinkKey("00025B0A1B2C"));
                Assert.Equal("NoLinkKey", control.GetBluetoothLinkKey("0009A7334455"));
                // Ten hex digits instead of twelve.
                Assert.Equal("InvalidBtAddress", control.GetBluetoothLinkKey("00025B0A1B"));
                Assert.Equal(-63, control.GetBluetoothRssiLevel("0009A7334455"));
                // Fourteen digits match no nearby device, so the expected RSSI is -127.
                Assert.Equal(-127, control.GetBluetoothRssiLevel("00025B0A1B2C3D"));
            }
        }

        [Fact]
        public void HfpVolumeMicGainAndScoRoleReadBack()
        {
            using (var standIn = new InstrumentStandIn("BTC-4149", "/dev/ttyACM0"))
            {
                var control = Open(standIn);
                control.SetHfpVolume(12);
                control.SetHfpMicGain(5);
                // QueryInstrument returns the raw reply text, key included.
                Assert.Equal("HfpVolume=12", control.QueryInstrument(BTC4149Setting.SETTING_HFP_VOLUME));
                Assert.Equal("HfpMicGain=5", control.QueryInstrument(BTC4149Setting.SETTING_HFP_MIC_GAIN));

                control.SetDesiredHfpScoRole(HfpScoRoleEnum.HFP_SCO_ROLE_SLAVE);
                Assert.Equal(HfpScoRoleEnum.HFP_SCO_ROLE_SLAVE, control.GetDesiredHfpScoRole());
                control.SetDesiredHfpScoRole(HfpScoRoleEnum.HFP_SCO_ROLE_MASTER);
                Assert.Equal(HfpScoRoleEnum.HFP_SCO_ROLE_MASTER, control.GetDesiredHfpScoRole());
            }
        }

        [Fact]
        public void ManInTheMiddleReadsBackAndThePinIsCutTo4()
        {
            using (var standIn = new InstrumentStandIn("BTC-4149", "/dev/ttyACM0"))
            {
                var control = Open(standIn);
                control.SetManInTheMiddleState(OnOffEnum.On);
                control.SetBluetoothPairPin("123456");
                Assert.Equal("MitmState=ON", control.QueryInstrument(BTC4149Setting.SETTING_MITM_STATE));
                // The six-digit PIN is expected back as only its first four digits.
                Assert.Equal("BtPin=1234", control.QueryInstrument(BTC4149Setting.SETTING_BT_PAIR_PIN));
            }
        }
    }
}
