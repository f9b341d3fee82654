/*
 * Tests the LorraVia update tool and the BQC4149 driver against InstrumentStandIn processes. The
 * tests cover serial port listing, BQC4149Control's model check, what MainForm shows for a found
 * instrument, and UsbBootloader writing the embedded firmware images. The bootloader test first
 * writes a frame on the serial port that makes the instrument log "ready bootloader", and only
 * then uses UsbBootloader. DataBytesOf sums the data record lengths of the same embedded HEX
 * resources the bootloader writes, which gives the byte counts the instrument is expected to log.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BQC4149DotNetInterface;
using LorraVia;
using SwUpdateApp;
using Xunit;

namespace Tests
{
    public class LorraViaTests
    {
        [Fact]
        public void ComPortInfoListsTheInstrumentsPortWithItsCaption()
        {
            using (new InstrumentStandIn("BQC-4149", "/dev/ttyACM0", "--serial 0042"))
            {
                // Single fails the test if no port, or more than one, has a description with this
                // prefix.
                COMPortInfo port = COMPortInfo.GetCOMPortsInfo().Single(p => p.Description.StartsWith("EVDAVIO"));
                Assert.Equal("/dev/ttyACM0", port.Name);
                // The description joins the prefix, the model and the port name in parentheses.
                Assert.Equal("EVDAVIO BQC-4149 (/dev/ttyACM0)", port.Description);
            }
        }

        [Fact]
        public void Bqc4149ControlReadsTheBtFirmwareVersionAndRefusesABtc4149()
        {
            using (var bqc4149 = new InstrumentStandIn("BQC-4149", "/dev/ttyACM0", "--bt-fw 11.1"))
            using (var btc4149 = new InstrumentStandIn("BTC-4149", "/dev/ttyACM1"))
            {
                Assert.Equal("11.1", new BQC4149Control(bqc4149.Open(), 1).GetBtModuleFwVerString());
                var refused = Assert.Throws<SystemException>(() => new BQC4149Control(btc4149.Open(), 1));
                Assert.Equal("Detected instrument is not a BQC-4149.", refused.Message);
            }
        }

        [Fact]
        public void MainFormShowsTheBqc4149ItFindsAndEnablesUpdate()
        {
            // Both files are deleted first, so the File.Exists checks below show that constructing
            // MainForm wrote them into the temp directory.
            File.Delete(Path.Combine(Path.GetTempPath(), "EvdavioCsrFw_11_2.dfu"));
            File.Delete(Path.Combine(Path.GetTempPath(), "EvdavioBcspDfu.exe"));
            using (new InstrumentStandIn("BQC-4149", "/dev/ttyACM0", "--serial 0042 --fw 4.1 --bt-fw 11.1"))
            using (var form = new MainForm())
            {
                // Searches the whole control tree by name. Single fails if the name is missing or
                // repeated.
                Func<string, Control> find = name => form.Controls.Find(name, true).Single();
                Assert.Equal("BQC-4149 Instrument Update R1", form.Text);
                Assert.Equal("BQC-4149", find("textBoxModel").Text);
                Assert.Equal("0042", find("textBoxSerialNumber").Text);
                Assert.Equal("4.1", find("textBoxFwVer").Text);
                Assert.Equal("11.1", find("textBoxBtFwVer").Text);
                // The target versions match the v4_2 and 11_2 in the firmware file names, not any
                // value passed to the instrument.
                Assert.Equal("4.2", find("textBoxTargetSystemVer").Text);
                Assert.Equal("11.2", find("textBoxTargetBtFwVer").Text);
                // With an instrument found, update is enabled and scanning is disabled.
                Assert.True(find("buttonUpdateInstrument").Enabled);
                Assert.False(find("buttonScanForInstrument").Enabled);
                Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "EvdavioCsrFw_11_2.dfu")));
                Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "EvdavioBcspDfu.exe")));

                // the form's resolver of embedded assemblies leaves any other one unresolved
                Assert.Throws<FileNotFoundException>(() => Assembly.Load("LorraViaDoesNotEmbedThis"));
            }
        }

        [Fact]
        public void BootloaderProgramsThePicAndDspImagesIntoTheirMemories()
        {
            const string picImage = "LorraVia.SystemFirmwareImages.BQC4149.BQC4149SystemFirmware_v4_2.hex";
            const string dspImage = "LorraVia.SystemFirmwareImages.BQC4149.BQC4149DspFirmware_v4_2.ldr";
            using (var instrument = new InstrumentStandIn("BQC-4149", "/dev/ttyACM0", "--bootloader-version 2.7"))
            using (var progressBar = new ProgressBar())
            using (var textBox = new TextBox())
            {
                // The port is closed at once. Logged waits until the instrument reports it is in
                // its bootloader before UsbBootloader is used.
                using (SerialPort serialPort = instrument.Open()) serialPort.Write("#10:");
                Assert.True(instrument.Logged("ready bootloader"));

                var bootloader = new UsbBootloader(0x04D8, 60);
                Assert.Equal("2.7", bootloader.GetBootloaderVersion());
                Assert.True(bootloader.DownloadHexFile(picImage, UsbBootloader.PeregrineMemory.PIC_FLASH, progressBar, textBox));
                // After the PIC image, DSP_FLASH still holds 0 bytes, so each image lands only in
                // the memory it names.
                Assert.True(instrument.Logged(string.Format("PIC_FLASH holds {0} bytes, DSP_FLASH holds 0 bytes", DataBytesOf(picImage))));
                Assert.True(bootloader.DownloadHexFile(dspImage, UsbBootloader.PeregrineMemory.DSP_FLASH, progressBar, textBox));
                Assert.True(instrument.Logged(string.Format("PIC_FLASH holds {0} bytes, DSP_FLASH holds {1} bytes", DataBytesOf(picImage), DataBytesOf(dspImage))));
            }
        }

        /* The count of data bytes in an Intel HEX resource of LorraVia: its data records' byte counts */
        static int DataBytesOf(string resourceName)
        {
            using (var reader = new StreamReader(typeof(MainForm).Assembly.GetManifestResourceStream(resourceName)))
            {
                // Intel HEX lines are ':' followed by count (chars 1-2), address (3-6) and record
                // type (7-8). Lines of type "00" are kept and their counts added; for example,
                // ":10010000..." adds 0x10 = 16. Splitting on '\n' leaves any '\r', which is
                // harmless because only fixed positions are read.
                return reader.ReadToEnd().Split('\n').Where(line => line.Length > 8 && line.Substring(7, 2) == "00").Sum(line => Convert.ToInt32(line.Substring(1, 2), 16));
            }
        }

        [Fact]
        public void BootloaderDownloadChecksTheFileThenNeedsAnAnsweringDevice()
        {
            // No instrument is started, so no device can answer.
            var bootloader = new UsbBootloader(0x04D8, 60);
            using (var progressBar = new ProgressBar())
            using (var textBox = new TextBox())
            {
                // A resource name that is not embedded fails before any device is contacted.
                Assert.False(bootloader.DownloadHexFile("LorraVia.SystemFirmwareImages.BQC4149.Missing.hex", UsbBootloader.PeregrineMemory.PIC_FLASH, progressBar, textBox));
                Assert.StartsWith("ERROR - invalid firmware file", textBox.Text);

                // A valid image with no answering device also fails. The text box then holds
                // exactly the bootloader error, so the earlier message was replaced.
                Assert.False(bootloader.DownloadHexFile("LorraVia.SystemFirmwareImages.BQC4149.BQC4149SystemFirmware_v4_2.hex", UsbBootloader.PeregrineMemory.PIC_FLASH, progressBar, textBox));
                Assert.Equal("ERROR - bootloader does not answer.", textBox.Text);
            }
        }
    }
}
