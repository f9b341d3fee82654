/*
 * Updates an instrument in two stages: system and DSP firmware go through a USB HID bootloader,
 * then Bluetooth module firmware goes through an external DFU program run on the instrument's
 * serial port. The constructor copies the DFU image and the DFU program from embedded resources
 * into the temp folder, shows the target versions and scans for the instrument. Pressing Update
 * starts a WinForms timer, and each tick runs one step of a state machine kept in _updateState:
 * connect to the bootloader, download PIC firmware, download DSP firmware, wait for reboot, start
 * Bluetooth DFU, then track the download. The Bluetooth download runs in backgroundWorker1, and
 * the DFU program's output lines are parsed off the UI thread into value/flag pairs that the timer
 * tick shows. Each outcome ends in a message box and Environment.Exit.
 */
using SwUpdateApp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;


namespace LorraVia
{
    public partial class MainForm : Form
    {
        private const EvdavioProductEnum _whichProduct = EvdavioProductEnum.BQC4149;
        // this needs to be updated to the next release version before any new release
        private const string SYSTEM_RELEASE_NUMBER = "1";


        // update firmware version and DSP bin file
        private const string PIC_FW_RELEASE_VERSION = "v4_2";
        /// <summary>
        /// The target Bluetooth version is cut from this name: the text between the first '_' and
        /// the next '.' ("11_2") becomes "11.2" once '_' is replaced. Renaming this file changes
        /// the displayed version.
        /// </summary>
        private const string BT_FW_DFU_FILENAME = "EvdavioCsrFw_11_2.dfu";
        /// <summary>
        /// Copied to the temp folder and run with two arguments: the serial device path and the
        /// quoted path of the extracted .dfu file.
        /// </summary>
        private const string EVDAVIO_BCSP_DFU_FILENAME = "EvdavioBcspDfu.exe";

        /// <summary>
        /// Compared exactly, and case-sensitively, with the model reply after the text up to '=' is
        /// removed and the rest is trimmed. The scan accepts a device only when the reply equals
        /// Bqc4149ModelString.
        /// </summary>
        private const string Btc4148ModelString = "BTC-4148";
        private const string Btc4148AModelString = "BTC-4148A";
        private const string Btc4149ModelString = "BTC-4149";
        private const string Bqc4148ModelString = "BQC-4148";
        private const string Bqc4149ModelString = "BQC-4149";

        // lots of dependencies on the naming convention used in the options2 class - it has to match the naming convention used in the .hex firmware filename
        private const string BTC_4148_FIRMWARE_IMAGE_PATH = "LorraVia.SystemFirmwareImages.BTC4148.";
        /// <summary>
        /// Embedded resource names are the default namespace plus the folder path with dots plus
        /// the file name, so these prefixes must match where the images sit in the project. The
        /// constructor builds both firmware names from the BQC4149 prefix.
        /// </summary>
        private const string BTC_4148A_FIRMWARE_IMAGE_PATH = "LorraVia.SystemFirmwareImages.BTC4148A.";
        private const string BTC_4149_FIRMWARE_IMAGE_PATH = "LorraVia.SystemFirmwareImages.BTC4149.";
        private const string BQC_4148_FIRMWARE_IMAGE_PATH = "LorraVia.SystemFirmwareImages.BQC4148.";
        private const string BQC_4149_FIRMWARE_IMAGE_PATH = "LorraVia.SystemFirmwareImages.BQC4149.";

        /// <summary>
        /// Shared prefix of the two Bluetooth resources, the .dfu image and the DFU executable;
        /// each is found by appending its file name.
        /// </summary>
        private const string BT_MODULE_FIRMWARE_IMAGE_PATH = "LorraVia.BtFwImages.";

        /// <summary>
        /// Set once in the constructor to full embedded resource names, not disk paths, and passed
        /// to UsbBootloader.DownloadHexFile.
        /// </summary>
        private string SYSTEM_FIRMWARE_FILE_NAME;
        private string DSP_FIRMWARE_FILE_NAME;

        /// <summary>
        /// With _instrumentUsbPid, this identifies the bootloader device. A new UsbBootloader is
        /// built from the pair on each connection check.
        /// </summary>
        private const int MICROCHIP_USB_VID = 0x04D8;// 1240;
        private const int EVDAVIO_MICROCHIP_HID_BOOTLOADER_USB_PID = 60;

        /// <summary>
        /// Set from the bootloader PID in the constructor; every UsbBootloader construction uses
        /// this field.
        /// </summary>
        private int _instrumentUsbPid;

        /// <summary>
        /// Read on every timer tick to choose the next step. The step methods write it on the UI
        /// thread, and parseDfuOutputTextAndUpdateState writes it from the process output thread.
        /// </summary>
        UpdateStateEnum _updateState;
        /// <summary>
        /// Null until a scan finds the port. Entering bootloader mode closes it and sets it back to
        /// null, and WaitingForReboot scans for it again after the instrument restarts.
        /// </summary>
        SerialPort _evdavioDeviceSerialPort;
        Boolean _evdavioBootloaderConnected;
        UsbBootloader _deviceBootloader;
        String _detectedModelString;
        EvdavioProductEnum _detectedModelType;
        String _detectedSerialNumberString;
        String _detectedSwVerString;
        String _detectedBtFwVerString;
        /// <summary>
        /// Temp folder where the DFU image and the DFU program are written; both files are deleted
        /// again when the Bluetooth stage ends.
        /// </summary>
        String _userTempPath;
        String _targetDfuFileVersionString;
        String _outputDfuFilePathName;
        String _outputEvdavioBcspFilePathName;

        // these value are updated by the dfu backgroundWorker1 thread
        int _dfuFileSizeBytes;
        /// <summary>
        /// Each value below has a Changed flag. The parser writes the value only while its flag is
        /// false, then sets the flag; the tick shows the value and clears the flag. If two updates
        /// arrive within one 250 ms tick, the second is dropped: for percents 40 then 45, the bar
        /// shows 40 until the next line arrives. This size flag is never cleared, so only the first
        /// total reported is kept.
        /// </summary>
        Boolean _dfuFileSizeBytesValueChanged;
        int _downloadedByteTotal;
        Boolean _downloadedByteTotalValueChanged;
        String _statusText;
        Boolean _statusTextValueChanged;
        int _percentComplete;
        Boolean _percentCompleteValueChanged;

        /// <summary>
        /// Written by backgroundWorker1_DoWork after the DFU process exits and polled by the
        /// DownloadingBtFw step, which decides the final outcome from the exit code.
        /// </summary>
        Boolean _dfuBackgroundWorkerCompleted;
        int _dfuBackgroundWorkerExitCode;
        /// <summary>
        /// Set by the parser on the "install complete" lines, but replaced from the process exit
        /// code when the worker completes.
        /// </summary>
        Boolean _updateSucessfull;

        /// <summary>
        /// These two must agree. The reboot progress bar maximum is seconds × ticks per second and
        /// grows by one each tick: with a 3-minute limit that is 180 × 4 = 720 steps at 250 ms
        /// each.
        /// </summary>
        const int TIMER_TICK_INTERVAL_MS = 250;
        const double TIMER_TICKS_PER_SECOND = 4;

        ProcessStartInfo _dfuProcessStartInfo;
        Process _dfuProcess;
        Boolean _dfuProcessStarting;
        /// <summary>
        /// Number of ticks StartingBtDfuMode waits before moving on by itself: 180 ticks × 250 ms =
        /// 45 s, unless output from the DFU process switches the state sooner.
        /// </summary>
        int _dfuProcessStartingCountdownResetValue;
        int _dfuProcessStartingCountdown;
        System.Windows.Forms.Timer _dfuOutputMonitorTimer;

        /// <summary>
        /// Time allowed for the serial port to reappear after the jump to the application. The
        /// clock starts when the DSP download succeeds.
        /// </summary>
        TimeSpan _rebootTimeLimit = TimeSpan.FromMinutes(3);
        DateTime _rebootStartTime;

        /// <summary>
        /// Windows device-installation API. With a timeout of 0 it does not wait; it returns zero
        /// when no device installs are pending and nonzero otherwise, which lets the bootloader
        /// entry code poll it.
        /// </summary>
        [DllImport("cfgmgr32.dll", EntryPoint = "CMP_WaitNoPendingInstallEvents")]
        public static extern int CMP_WaitNoPendingInstallEvents(uint timeout);

        public MainForm()
        {
            // The timer's Tick handler is attached only when Update is pressed, so no state step
            // runs before that.
            _dfuOutputMonitorTimer = new System.Windows.Forms.Timer();
            _dfuProcessStarting = false;
            _dfuProcessStartingCountdownResetValue = 180;
            _dfuProcessStartingCountdown = _dfuProcessStartingCountdownResetValue;

            _dfuFileSizeBytes = 0;
            _dfuFileSizeBytesValueChanged = false;
            _downloadedByteTotal = 0;
            _downloadedByteTotalValueChanged = false;
            _statusText = "";
            _statusTextValueChanged = false;
            _percentComplete = 0;
            _percentCompleteValueChanged = false;

            _dfuBackgroundWorkerCompleted = false;
            _dfuBackgroundWorkerExitCode = 0;
            _updateSucessfull = false;
            
            _evdavioDeviceSerialPort = null;

            InitializeComponent();
            // Stops the timer when the Windows session ends, so no further update step starts
            // during logoff.
            Microsoft.Win32.SystemEvents.SessionEnding += SystemEvents_SessionEnding;

            // load embedded assembly(DLL) so exectuable can be run as single file
            AppDomain.CurrentDomain.AssemblyResolve += (sender, eventArgs) =>
            {
                // Runs when the runtime cannot find an assembly. The requested display name is
                // reduced to its simple name and mapped to an embedded resource, so "Foo,
                // Version=…" loads "LorraVia.Resources.Foo.dll". If no such resource exists it
                // returns null and normal resolution fails. It is registered before the scan at
                // the end of the constructor, which first uses the instrument interface types.
                string dllName = "LorraVia.Resources." + new AssemblyName(eventArgs.Name).Name + ".dll";
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(dllName))
                {
                    if (stream == null) return null;
                    var data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);
                    return Assembly.Load(data);
                }
            };

            // Disabled so the detected and target values show as greyed, non-editable text.
            textBoxModel.Enabled = false;
            textBoxSerialNumber.Enabled = false;
            textBoxFwVer.Enabled = false;
            textBoxBtFwVer.Enabled = false;
            textBoxTargetBtFwVer.Enabled = false;
            textBoxTargetSystemVer.Enabled = false;
            progressBarDownload.Enabled = false;
            textBoxStatus.ReadOnly = true;

            // The designer sets the window to Minimized; it is restored here before the form is
            // first shown.
            WindowState = FormWindowState.Normal;

            _instrumentUsbPid = EVDAVIO_MICROCHIP_HID_BOOTLOADER_USB_PID;

            // Produces resource names such as
            // "LorraVia.SystemFirmwareImages.BQC4149.BQC4149SystemFirmware_v4_2.hex" and the
            // matching ".ldr" name for the DSP image.
            SYSTEM_FIRMWARE_FILE_NAME = new StringBuilder().Append(BQC_4149_FIRMWARE_IMAGE_PATH).Append("BQC4149SystemFirmware_").Append(PIC_FW_RELEASE_VERSION).Append(".hex").ToString();
            DSP_FIRMWARE_FILE_NAME = new StringBuilder().Append(BQC_4149_FIRMWARE_IMAGE_PATH).Append("BQC4149DspFirmware_").Append(PIC_FW_RELEASE_VERSION).Append(".ldr").ToString();
            
            _updateWindowTitleText();
            
            // "v4_2" → "4.2": the underscore becomes a dot, then the leading 'v' is removed.
            string targetVersionText = PIC_FW_RELEASE_VERSION;
            targetVersionText = targetVersionText.Replace('_', '.');
            if (targetVersionText.StartsWith("v")) targetVersionText = targetVersionText.Remove(0, 1);
            textBoxTargetSystemVer.Text = targetVersionText;

            _userTempPath = System.IO.Path.GetTempPath();

            // FileMode.Create overwrites any copy left from an earlier run. The copy must finish
            // before the DFU process starts, because that process reads the image from this path.
            _outputDfuFilePathName = System.IO.Path.Combine(_userTempPath, BT_FW_DFU_FILENAME);
            using (FileStream file = new FileStream(_outputDfuFilePathName, FileMode.Create))
            {
                string startupImageFile = BT_MODULE_FIRMWARE_IMAGE_PATH + BT_FW_DFU_FILENAME;
                Assembly.GetExecutingAssembly().GetManifestResourceStream(startupImageFile).CopyTo(file);
                if (System.IO.File.Exists(_outputDfuFilePathName) == false)
                {
                    throw new System.Exception("ERROR - unable to write DFU file to disk.");
                }
            }


            _outputEvdavioBcspFilePathName = System.IO.Path.Combine(_userTempPath, EVDAVIO_BCSP_DFU_FILENAME);
            using (FileStream file = new FileStream(_outputEvdavioBcspFilePathName, FileMode.Create))
            {
                string embeddedFileName = BT_MODULE_FIRMWARE_IMAGE_PATH + EVDAVIO_BCSP_DFU_FILENAME;
                Assembly.GetExecutingAssembly().GetManifestResourceStream(embeddedFileName).CopyTo(file);
                if (System.IO.File.Exists(_outputEvdavioBcspFilePathName) == false)
                {
                    throw new System.Exception("ERROR - unable to write bcsp.exe file to disk");
                }
            }

            // Trace: "EvdavioCsrFw_11_2.dfu" → after the first '_' "11_2.dfu" → before the first
            // '.' "11_2" → "11.2". If the name had no '_', IndexOf returns -1 and the whole name
            // would be kept.
            _targetDfuFileVersionString = BT_FW_DFU_FILENAME;
            int startPosition = _targetDfuFileVersionString.IndexOf('_');
            _targetDfuFileVersionString = _targetDfuFileVersionString.Substring(startPosition + 1);
            int endPosition = _targetDfuFileVersionString.IndexOf('.');
            _targetDfuFileVersionString = _targetDfuFileVersionString.Substring(0, endPosition);
            _targetDfuFileVersionString = _targetDfuFileVersionString.Replace('_', '.');
            textBoxTargetBtFwVer.Text = _targetDfuFileVersionString;

            // Scans at startup so the detected instrument is already shown when the form opens;
            // any failure to find one is reported by a message box from here.
            scanForInstrumentsAndUpdateDeviceInfo();
        }

        /// <summary>
        /// Closes the serial port if one is still held when the form is finalized.
        /// </summary>
        ~MainForm()
        {
            if (_evdavioDeviceSerialPort != null)
            {
                _evdavioDeviceSerialPort.Close();
            }
        }

        /// <summary>
        /// Builds the window title from the fixed model string and the release number, for example
        /// "BQC-4149 Instrument Update R1".
        /// </summary>
        private void _updateWindowTitleText()
        {
            StringBuilder titleBuilder = new StringBuilder();

            titleBuilder.Append(Bqc4149ModelString);
            titleBuilder.Append(" Instrument Update R");
            titleBuilder.Append(SYSTEM_RELEASE_NUMBER);

            Text = titleBuilder.ToString();
        }

        private void buttonScanForInstruments_Click(Object sender, EventArgs e)
        {
            scanForInstrumentsAndUpdateDeviceInfo();
        }

        /// <summary>
        /// Checks both the serial port and the USB bootloader, because an instrument can be in
        /// either mode. If only the port is found, the port is opened and queried for model, serial
        /// number and firmware version, in that order, and only an accepted model enables Update.
        /// If only the bootloader answers, Update is enabled directly and _detectedModelType keeps
        /// whatever value it already had.
        /// </summary>
        private void scanForInstrumentsAndUpdateDeviceInfo()
        {
            // Returns the existing port object unchanged if a previous scan already found one.
            _evdavioDeviceSerialPort = scanForEvdavioDeviceSerialPort();
            _deviceBootloader = new UsbBootloader(MICROCHIP_USB_VID, _instrumentUsbPid);
            _evdavioBootloaderConnected = _deviceBootloader.IsDeviceConnected();

            if (_evdavioDeviceSerialPort == null && _evdavioBootloaderConnected == false)
            {
                MessageBox.Show("No EVDAVIO devices detected.", "Scan For Instruments.", MessageBoxButtons.OK);
                return;
            }

            if (_evdavioDeviceSerialPort != null)
            {
                if (!_evdavioDeviceSerialPort.IsOpen) _evdavioDeviceSerialPort.Open();
                _detectedModelString = getModelString(_evdavioDeviceSerialPort);
                if (!String.IsNullOrEmpty(_detectedModelString))
                {
                    // IndexOf returns -1 when a reply has no '=', so Substring(0) keeps the whole
                    // reply. A reply such as "X=BQC-4149 " would become "BQC-4149".
                    _detectedModelString = _detectedModelString.Substring(_detectedModelString.IndexOf('=') + 1).Trim();
                    textBoxModel.Text = _detectedModelString;
                }

                _detectedSerialNumberString = getSerialNumberString(_evdavioDeviceSerialPort);
                if (!String.IsNullOrEmpty(_detectedSerialNumberString))
                {
                    _detectedSerialNumberString = _detectedSerialNumberString.Substring(_detectedSerialNumberString.IndexOf('=') + 1);
                    textBoxSerialNumber.Text = _detectedSerialNumberString;
                }

                _detectedSwVerString = getSwVersionString(_evdavioDeviceSerialPort);
                if (!String.IsNullOrEmpty(_detectedSwVerString))
                {
                    _detectedSwVerString = _detectedSwVerString.Substring(_detectedSwVerString.IndexOf('=') + 1);
                    _detectedSwVerString = _detectedSwVerString.Trim();
                    textBoxFwVer.Text = _detectedSwVerString;
                }

                Boolean deviceModelValid = false;
                if (String.Equals(_detectedModelString, Bqc4149ModelString))
                {
                    deviceModelValid = true;
                }

                if (deviceModelValid)
                {
                    // Scan is disabled once a valid device is found, so a rescan cannot replace
                    // the port or model during the update.
                    buttonScanForInstrument.Enabled = false;
                    buttonUpdateInstrument.Enabled = true;

                    // Sets _detectedModelType, which _putInstrumentIntoBtDfuUpdateMode switches on
                    // later, and reads the Bluetooth module version through the model-specific
                    // control class over the same open port.
                    if (String.Equals(Btc4148ModelString, _detectedModelString))
                    {
                        _detectedModelType = EvdavioProductEnum.BTC4148;
                        BTC4148DotNetInterface.BTC4148Control instrument = new BTC4148DotNetInterface.BTC4148Control(_evdavioDeviceSerialPort, 1);
                        _detectedBtFwVerString = instrument.GetBtModuleFwVerString();
                        textBoxBtFwVer.Text = _detectedBtFwVerString;
                    }
                    else if (String.Equals(Bqc4148ModelString, _detectedModelString))
                    {
                        _detectedModelType = EvdavioProductEnum.BQC4148;
                        BQC4148DotNetInterface.BQC4148Control instrument = new BQC4148DotNetInterface.BQC4148Control(_evdavioDeviceSerialPort, 1);
                        _detectedBtFwVerString = instrument.GetBtModuleFwVerString();
                        textBoxBtFwVer.Text = _detectedBtFwVerString;
                    }
                    else if (String.Equals(Btc4149ModelString, _detectedModelString))
                    {
                        _detectedModelType = EvdavioProductEnum.BTC4149;
                        BTC4149DotNetInterface.BTC4149Control instrument = new BTC4149DotNetInterface.BTC4149Control(_evdavioDeviceSerialPort, 1);
                        _detectedBtFwVerString = instrument.GetBtModuleFwVerString();
                        textBoxBtFwVer.Text = _detectedBtFwVerString;

                    }
                    else if (String.Equals(Bqc4149ModelString, _detectedModelString))
                    {
                        _detectedModelType = EvdavioProductEnum.BQC4149;
                        BQC4149DotNetInterface.BQC4149Control instrument = new BQC4149DotNetInterface.BQC4149Control(_evdavioDeviceSerialPort, 1);
                        _detectedBtFwVerString = instrument.GetBtModuleFwVerString();
                        textBoxBtFwVer.Text = _detectedBtFwVerString;
                    }
                }
                else
                {
                    string invalidModel = "Invalid instrument model.  Unable to update.";
                    buttonUpdateInstrument.Enabled = false;
                    textBoxStatus.Text = invalidModel;
                    MessageBox.Show(invalidModel, "Scan For Instruments.", MessageBoxButtons.OK);
                    return;
                }
            }
            else if (_evdavioBootloaderConnected == true)
            {
                // _evdavioDeviceSerialPort == null and _evdavioBootloaderConnected == true
                // this combination can occur if the update application crashes after
                // putting the instrument into bootloader mode or if the instrument
                // comes out of reset while the update.exe app is running
                buttonScanForInstrument.Enabled = false;
                // Model and serial number cannot be read in bootloader mode. Because
                // _evdavioBootloaderConnected is true, the first update step skips straight to the
                // PIC download.
                textBoxModel.Text = "unknown";
                textBoxModel.Enabled = false;
                textBoxSerialNumber.Text = "unknown";
                textBoxSerialNumber.Enabled = false;
                buttonUpdateInstrument.Enabled = true;
                textBoxStatus.Text = "Connected to instrument, ready to update.";
            }
        }

        /// <summary>
        /// Disabling the button after attaching the Tick handler means the handler can be added
        /// only once. The first tick fires 250 ms later and starts with ConnectingToPicBootloader.
        /// </summary>
        private void buttonUpdateInstrument_Click(Object sender, EventArgs e)
        {
            _updateState = UpdateStateEnum.ConnectingToPicBootloader;
             _dfuOutputMonitorTimer.Interval = TIMER_TICK_INTERVAL_MS;
            _dfuOutputMonitorTimer.Tick += new EventHandler(_timer_Tick);
            _dfuOutputMonitorTimer.Start();
            buttonUpdateInstrument.Enabled = false;
        }

        /// <summary>
        /// Always returns false in this build, so the success message never includes the
        /// touchscreen recalibration lines.
        /// </summary>
        private Boolean _productHasResistiveTouchScreen()
        {
            Boolean hasResistiveTouchScreen = false;

            return hasResistiveTouchScreen;
        }

        /// <summary>
        /// Enumerates COM ports through COMPortInfo and takes the first whose description starts
        /// with the device prefix. The port is created but not opened, with 500 ms read and write
        /// timeouts. It returns null when no port matches, and returns the existing port when one
        /// is already known.
        /// </summary>
        private SerialPort scanForEvdavioDeviceSerialPort()
        {
            SerialPort comPort = null;

            if (_evdavioDeviceSerialPort == null)
            {
                List<COMPortInfo> portInfo = COMPortInfo.GetCOMPortsInfo();

                foreach (COMPortInfo comPortInfo in portInfo)
                {
                    if (comPortInfo.Description.StartsWith("EVDAVIO"))
                    {
                        comPort = new SerialPort(comPortInfo.Name);
                        comPort.ReadTimeout = 500;
                        comPort.WriteTimeout = 500;
                        break;
                    }
                }
            }
            else
            {
                comPort = _evdavioDeviceSerialPort;
            }
            return comPort;
        }

        /// <summary>
        /// Each query sends a short command ending in ':' and returns the reply text before the ':'
        /// that ends it, or exits the application if the port fails.
        /// </summary>
        private String getModelString(SerialPort deviceSerialPort)
        {
            String returnString;
            // get the model name
            String getModelCommand = "#40:";
            returnString = sendCommandAndReadResponse(getModelCommand, deviceSerialPort);

            return returnString;
        }
 
        private String getSerialNumberString(SerialPort deviceSerialPort)
        {
            String returnString;
            String getSerialNumberCommand = "#60:";
            returnString = sendCommandAndReadResponse(getSerialNumberCommand, deviceSerialPort);

            return returnString;
        }

        private String getSwVersionString(SerialPort deviceSerialPort)
        {
            String returnString;
            String getSoftwareVersionCommand = "#20:";
            returnString = sendCommandAndReadResponse(getSoftwareVersionCommand, deviceSerialPort);

            return returnString;
        }

        /// <summary>
        /// Runs on the background worker thread. The instrument port is closed first, because the
        /// external DFU program must open the same COM port itself, and the 500 ms pause gives the
        /// driver time to release it.
        /// </summary>
        void startDfuProcess(ProgressBar progressBar, String serialPortName)
        {
            // EvdavioBcspDfu PortName UpgradeFileName

            if (_evdavioDeviceSerialPort != null && _evdavioDeviceSerialPort.IsOpen)
            {
                _evdavioDeviceSerialPort.Close();
                Thread.Sleep(500);
            }
            // Prefixes the Windows device namespace, so "COM12" becomes "\\.\COM12"; this is the
            // form Windows needs for port numbers above 9.
            serialPortName = serialPortName.Insert(0, "\\\\.\\");

            _dfuProcessStartInfo = new ProcessStartInfo();
            _dfuProcessStartInfo.CreateNoWindow = true;
            _dfuProcessStartInfo.RedirectStandardOutput = true;
            _dfuProcessStartInfo.RedirectStandardInput = true;
            _dfuProcessStartInfo.RedirectStandardError = true;
            _dfuProcessStartInfo.UseShellExecute = false;
            // Arguments are the device path followed by the quoted .dfu path, so a temp path
            // containing spaces still arrives as a single argument.
            _dfuProcessStartInfo.Arguments = serialPortName + " \"" + _outputDfuFilePathName + "\"";
            _dfuProcessStartInfo.FileName = _outputEvdavioBcspFilePathName;

            _dfuProcess = new Process();
            _dfuProcess.StartInfo = _dfuProcessStartInfo;
            _dfuProcess.EnableRaisingEvents = true;
            // Output is read asynchronously line by line; each line reaches the parser on a
            // thread-pool thread, not on the UI thread.
            _dfuProcess.OutputDataReceived += (sender, e) => parseDfuOutputTextAndUpdateState(e.Data);
            _dfuProcessStarting = true;
            _dfuProcess.Start();
            _dfuProcess.BeginOutputReadLine();
        }

        /// <summary>
        /// Because this runs off the UI thread, it only writes fields and flags; the timer tick
        /// moves them into controls. A null line marks the end of the output stream. Any line seen
        /// while in StartingBtDfuMode ends the wait and moves the state to DownloadingBtFw. Lines
        /// are matched by prefix, and numbers are taken from after '='. TryParse accepts
        /// surrounding spaces, so "download percent = 37" gives 37, and text that does not parse
        /// gives 0.
        /// </summary>
        void parseDfuOutputTextAndUpdateState(String programOutputText)
        {
            if (programOutputText == null) return;

            if (UpdateStateEnum.StartingBtDfuMode == _updateState)
            {
                _updateState = UpdateStateEnum.DownloadingBtFw;
            }

            if (programOutputText.StartsWith("dfu total bytes ="))
            {
                if (_dfuFileSizeBytesValueChanged == false)
                {
                    int position = programOutputText.IndexOf('=');
                    string tempString = programOutputText.Substring(position + 1);
                    int tempInt = 0;
                    Int32.TryParse(tempString, out tempInt);
                    _dfuFileSizeBytes = tempInt;
                    _dfuFileSizeBytesValueChanged = true;
                }
            }
            else if (programOutputText.StartsWith("download start"))
            {
                // "download start" and both "install complete" lines share
                // _statusTextValueChanged. If the tick has not yet shown one status message, a
                // following one is skipped.
                if (_statusTextValueChanged == false)
                {
                    _statusText = "Download started.\n";
                    _statusTextValueChanged = true;
                }
            }
            else if (programOutputText.StartsWith("download percent ="))
            {
                if (_percentCompleteValueChanged == false)
                {
                    int position = programOutputText.IndexOf('=');
                    string tempString = programOutputText.Substring(position + 1);
                    int tempInt = 0;
                    Int32.TryParse(tempString, out tempInt);
                    _percentComplete = tempInt;
                    _percentCompleteValueChanged = true;
                }
            }
            else if (programOutputText.StartsWith("download bytes ="))
            {
                if (_downloadedByteTotalValueChanged == false)
                {
                    int position = programOutputText.IndexOf('=');
                    string tempString = programOutputText.Substring(position + 1);
                    int tempInt = 0;
                    Int32.TryParse(tempString, out tempInt);
                    _downloadedByteTotal = tempInt;
                    _downloadedByteTotalValueChanged = true;
                }
            }
            else if (programOutputText.StartsWith("install complete = success"))
            {
                if (_statusTextValueChanged == false)
                {
                    _statusText = "Download successfull.\n";
                    // Provisional only: the DownloadingBtFw step overwrites _updateSucessfull from
                    // the process exit code once the worker finishes.
                    _updateSucessfull = true;
                    _statusTextValueChanged = true;
                }
            }
            else if (programOutputText.StartsWith("install complete = fail"))
            {
                if (_statusTextValueChanged == false)
                {
                    _statusText = "ERROR: Download failed.\n";
                    _updateSucessfull = false;
                    _statusTextValueChanged = true;
                }
            }
        }

        /// <summary>
        /// Writes without reading a reply. An IOException shows a message box and ends the process
        /// with exit code -1.
        /// </summary>
        private void sendCommand(String command, SerialPort instrumentComPort)
        {
            try
            {
                instrumentComPort.Write(command);
            }
            catch (System.IO.IOException e)
            {
                StringBuilder errorMessage = new StringBuilder();
                errorMessage.AppendLine("Unable to communicate with instrument.");
                errorMessage.AppendLine(e.Message);
                errorMessage.AppendLine("Press OK to exit application.");
                MessageBox.Show(errorMessage.ToString(), "Communication Error", MessageBoxButtons.OK);
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Writes the command, then reads up to and removes the ':' terminator, which is excluded
        /// from the result. With the 500 ms timeout set at scan time, a silent instrument causes a
        /// TimeoutException; this, like any other exception, shows a message box and exits with -1,
        /// so callers get a result only on success.
        /// </summary>
        private String sendCommandAndReadResponse(String command, SerialPort instrumentComPort)
        {
            String returnString = null;

            try
            {
                instrumentComPort.Write(command);
                returnString = instrumentComPort.ReadTo(":");
            }
            catch (Exception e)
            {
                StringBuilder errorMessage = new StringBuilder();
                errorMessage.AppendLine("Unable to communicate with instrument.");
                errorMessage.AppendLine(e.Message);
                errorMessage.AppendLine("Press OK to exit application.");
                MessageBox.Show(errorMessage.ToString(), "Communication Error", MessageBoxButtons.OK);
                Environment.Exit(-1);
            }

            return returnString;
        }

        private void MainForm_Load(Object sender, EventArgs e)
        {
        }

        private void SystemEvents_SessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            // Stopping the timer here means no state step starts while the session is closing.
            _dfuOutputMonitorTimer.Stop();
        }

        /// <summary>
        /// Runs inside a timer tick on the UI thread and blocks it with sleeps, so
        /// textBoxStatus.Update() forces repaints that the blocked message loop cannot do. It has
        /// three phases: up to 60 polls of 500 ms (about 30 s) for a device install to start, then
        /// a wait until installs finish plus a fixed 20 s, then up to 120 polls of 500 ms (about 60
        /// s) that rebuild UsbBootloader until it reports a connection. Its result is left in
        /// _evdavioBootloaderConnected.
        /// </summary>
        private void _putInstrumentIntoBootloaderMode()
        {
            sendEnterBooloaderCommandToInstrument(_evdavioDeviceSerialPort);
            // The port is closed and set to null because the instrument leaves serial mode;
            // WaitingForReboot later finds the port again by scanning.
            _evdavioDeviceSerialPort.Close();
            _evdavioDeviceSerialPort = null;
            buttonScanForInstrument.Enabled = false;
            textBoxStatus.Text = "Checking for new device detection.";
            textBoxStatus.Update();

            // wait for device installation to complete
            int waitMaxSeconds = 60;

            progressBarDownload.Enabled = true;
            progressBarDownload.Minimum = 0;
            progressBarDownload.Maximum = waitMaxSeconds;
            progressBarDownload.Value = 0;
            Boolean deviceInstallEventDetected = false;
            // The countdown is decremented before the detection check, so the loop runs at most 60
            // times, and the progress bar (maximum 60) fills only when no install event is seen.
            for (int waitSecondsCount = waitMaxSeconds; waitSecondsCount-- > 0 && !deviceInstallEventDetected; )
            {
                progressBarDownload.Increment(1);
                System.Threading.Thread.Sleep(500);
                if (CMP_WaitNoPendingInstallEvents(0) != 0)
                {
                    deviceInstallEventDetected = true;
                }
            }

            if (deviceInstallEventDetected)
            {
                progressBarDownload.Value = 0;
                while (CMP_WaitNoPendingInstallEvents(0) != 0)
                {
                    textBoxStatus.Text = "Waiting for install to complete.";
                    textBoxStatus.Update();
                    System.Threading.Thread.Sleep(500);
                }
                // delay before trying to connect with bootloader
                // put this 20 count delay.  it seems to fix a initial USB HID communication that occurs when the bootloader is in this window.
                // the symptom is that a USB HID read will fail with a allocation error.
                // in adding the delay this problem hasn't been observed again - though there is no smoking gun that this is the actual fix.
                int extraDelayCountdown = 20;
                while (extraDelayCountdown > 0)
                {
                    extraDelayCountdown--;
                    System.Threading.Thread.Sleep(1000);
                }
            }

            _deviceBootloader = new UsbBootloader(MICROCHIP_USB_VID, _instrumentUsbPid);
            _evdavioBootloaderConnected = _deviceBootloader.IsDeviceConnected();

            textBoxStatus.Text = "Connecting to instrument.\n";
            textBoxStatus.AppendText("\n");
            textBoxStatus.Update();
            
            int timeRetryConnectWithBootloaderLimitSeconds = 120;
            int connectAttemptCountdown = timeRetryConnectWithBootloaderLimitSeconds;
            progressBarDownload.Enabled = true;
            progressBarDownload.Minimum = 0;
            progressBarDownload.Maximum = timeRetryConnectWithBootloaderLimitSeconds;
            progressBarDownload.Value = 0;
            // The post-decrement allows exactly 120 retries. A connection found before the loop,
            // or on any retry, ends it early.
            while (_evdavioBootloaderConnected == false && connectAttemptCountdown-- > 0)
            {
                progressBarDownload.Increment(1);
                System.Threading.Thread.Sleep(500);
                System.Threading.Thread.Yield();
                _deviceBootloader = new UsbBootloader(MICROCHIP_USB_VID, _instrumentUsbPid);
                _evdavioBootloaderConnected = _deviceBootloader.IsDeviceConnected();
            }
        }

        /// <summary>
        /// Every model follows the same sequence: switch the Bluetooth terminal into UPDATE mode
        /// through the model's control class, wait 500 ms, write "DFU\r\n" to the port, close the
        /// port so the external DFU program can open it, and wait another 500 ms. Any other model
        /// value does nothing and leaves the port open; startDfuProcess closes it before the DFU
        /// program starts.
        /// </summary>
        private void _putInstrumentIntoBtDfuUpdateMode()
        {
            switch (_detectedModelType)
            {
                case EvdavioProductEnum.BTC4148:
                    BTC4148DotNetInterface.BTC4148Control btc4148 = new BTC4148DotNetInterface.BTC4148Control(_evdavioDeviceSerialPort, 1);
                    btc4148.SetBluetoothTerminalMode(BTC4148DotNetInterface.BluetoothTerminalModeEnum.UPDATE);
                    Thread.Sleep(500);
                    _evdavioDeviceSerialPort.Write("DFU\r\n");
                    _evdavioDeviceSerialPort.Close();
                    Thread.Sleep(500);
                    break;
                case EvdavioProductEnum.BTC4149:
                    BTC4149DotNetInterface.BTC4149Control btc4149 = new BTC4149DotNetInterface.BTC4149Control(_evdavioDeviceSerialPort, 1);
                    btc4149.SetBluetoothTerminalMode(BTC4149DotNetInterface.BluetoothTerminalModeEnum.UPDATE);
                    Thread.Sleep(500);
                    _evdavioDeviceSerialPort.Write("DFU\r\n");
                    _evdavioDeviceSerialPort.Close();
                    Thread.Sleep(500);
                    break;
                case EvdavioProductEnum.BQC4148:
                    BQC4148DotNetInterface.BQC4148Control bqc4148 = new BQC4148DotNetInterface.BQC4148Control(_evdavioDeviceSerialPort, 1);
                    bqc4148.SetBluetoothTerminalMode(BQC4148DotNetInterface.BluetoothTerminalModeEnum.UPDATE);
                    Thread.Sleep(500);
                    _evdavioDeviceSerialPort.Write("DFU\r\n");
                    _evdavioDeviceSerialPort.Close();
                    Thread.Sleep(500);
                    break;
                case EvdavioProductEnum.BQC4149:
                    BQC4149DotNetInterface.BQC4149Control bqc4149 = new BQC4149DotNetInterface.BQC4149Control(_evdavioDeviceSerialPort, 1);
                    bqc4149.SetBluetoothTerminalMode(BQC4149DotNetInterface.BluetoothTerminalModeEnum.UPDATE);
                    Thread.Sleep(500);
                    _evdavioDeviceSerialPort.Write("DFU\r\n");
                    _evdavioDeviceSerialPort.Close();
                    Thread.Sleep(500);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Sent with sendCommand, which reads no reply, because the instrument stops answering on
        /// this port once it leaves serial mode.
        /// </summary>
        private void sendEnterBooloaderCommandToInstrument(SerialPort deviceSerialPort)
        {
            // enter bootloader
            String enterBootloaderCommand = "#10:";
            sendCommand(enterBootloaderCommand, deviceSerialPort);
        }

        /// <summary>
        /// The timer is stopped first because MessageBox runs its own message loop, which would
        /// otherwise keep delivering ticks and run more steps. Environment.Exit does not return, so
        /// state changes that callers make after this call never take effect.
        /// </summary>
        private void _displayUpdateFailedMessage()
        {
            _dfuOutputMonitorTimer.Stop();
            int exitCode = -1;

            StringBuilder messageString = new StringBuilder();
            textBoxStatus.AppendText("ERROR - Update failed.");
            messageString.AppendLine("ERROR - Firmware update failed.");
            messageString.AppendLine("Please power cycle the instrument and retry update.");
            messageString.AppendLine("Press OK to exit.");
            MessageBox.Show(messageString.ToString(), "EVDAVIO Firmware Update", MessageBoxButtons.OK);
            Environment.Exit(exitCode);
        }

        /// <summary>
        /// Every step runs on the UI thread. Steps that block, such as bootloader entry and the hex
        /// downloads, stall the window and delay the next tick until they return; WinForms timers
        /// do not re-enter while a handler is running.
        /// </summary>
        private void _timer_Tick(object sender, EventArgs e)
        {
            switch (_updateState)
            {
                case UpdateStateEnum.ConnectingToPicBootloader:
                    _doConnectingToPicBootloaderStateActivity();
                    break;
                case UpdateStateEnum.DownloadingPicFw:
                    _doDownloadingPicFwStateActivity(progressBarDownload);
                    break;
                case UpdateStateEnum.DownloadingDspFw:
                    _doDownloadingDspFwStateActivity(progressBarDownload);
                    break;
                case UpdateStateEnum.WaitingForReboot:
                    _doWaitingForRebootStateActivity();
                    break;
                case UpdateStateEnum.StartingBtDfuMode:
                    _doStartingBtDfuModeStateActivity();
                    break;
                case UpdateStateEnum.DownloadingBtFw:
                    _doDownloadingBtFwStateActivity();
                    break;
                case UpdateStateEnum.DisplayingFinalUpdateStatusMessage:
                    _dfuOutputMonitorTimer.Stop();
                    break;
                case UpdateStateEnum.WaitingForUserToPressUpdateButton:
                default:
                    break;
            }
        }

        private void _doConnectingToPicBootloaderStateActivity()
        {
            // Already true when the scan found only the bootloader, and in that case the
            // instrument does not need to be sent into bootloader mode.
            if (_evdavioBootloaderConnected)
            {
                _updateState = UpdateStateEnum.DownloadingPicFw;
                return;
            }

            _putInstrumentIntoBootloaderMode();
            if (_evdavioBootloaderConnected)
            {
                _updateState = UpdateStateEnum.DownloadingPicFw;
            }
            else
            {
                _updateSucessfull = false;
                _displayUpdateFailedMessage();
                _updateState = UpdateStateEnum.DisplayingFinalUpdateStatusMessage;
            }
        }

        private void _doDownloadingPicFwStateActivity(ProgressBar progressBar)
        {
            // need to do a system fw update check first because of a potenial issue with a
            // loss of bootloader communication after loading the bin image
            String bootloaderVersion = _deviceBootloader.GetBootloaderVersion();
            // Shown before the download; DownloadHexFile then writes its own progress to the same
            // status box and progress bar.
            textBoxStatus.Text = String.Format("Bootloader version = {0}.\n", bootloaderVersion);

            Boolean success = _deviceBootloader.DownloadHexFile(SYSTEM_FIRMWARE_FILE_NAME,
                UsbBootloader.PeregrineMemory.PIC_FLASH, 
                progressBar, 
                textBoxStatus);

            // On success the next tick starts the DSP download; on failure the process exits
            // through _displayUpdateFailedMessage.
            if (success)
            {
                _updateState = UpdateStateEnum.DownloadingDspFw;
            }
            else
            {
                _displayUpdateFailedMessage();
            }
        }

        private void _doDownloadingDspFwStateActivity(ProgressBar progressBar)
        {
            Boolean success = _deviceBootloader.DownloadHexFile(DSP_FIRMWARE_FILE_NAME,
                UsbBootloader.PeregrineMemory.DSP_FLASH,
                progressBar, 
                textBoxStatus);

            if (success)
            {
                textBoxStatus.Clear();
                textBoxStatus.Text = "Waiting for instrument restart.\n";

                progressBarDownload.Enabled = true;
                progressBarDownload.Minimum = 0;
                // Progress is counted in ticks, not seconds: 180 s × 4 = 720.
                // _doWaitingForRebootStateActivity adds one per tick, so the bar fills at about
                // the time limit.
                int timeoutMultiplier = (int)TIMER_TICKS_PER_SECOND;
                progressBarDownload.Maximum = ((int)_rebootTimeLimit.TotalSeconds) * timeoutMultiplier;
                progressBarDownload.Value = 0;
                // The time limit is measured from here, just before JMP_TO_APP makes the
                // instrument leave the bootloader.
                _rebootStartTime = System.DateTime.Now;
                _deviceBootloader.SendCommand(UsbBootloader.UsbBootloaderCommand.JMP_TO_APP, 1, 1000);
                _updateState = UpdateStateEnum.WaitingForReboot;
            }
            else
            {
                _displayUpdateFailedMessage();
                _updateState = UpdateStateEnum.DisplayingFinalUpdateStatusMessage;
            }
        }

        /// <summary>
        /// Polled once per tick until the serial port reappears or 3 minutes pass. The port is null
        /// on entry, since bootloader entry cleared it or the scan never found it, so
        /// scanForEvdavioDeviceSerialPort enumerates COM ports again on each tick.
        /// </summary>
        private void _doWaitingForRebootStateActivity()
        {
            _evdavioDeviceSerialPort = scanForEvdavioDeviceSerialPort();
            if (_evdavioDeviceSerialPort != null)
            {
                Thread.Sleep(1000);
                // Opened before _putInstrumentIntoBtDfuUpdateMode, which writes to the port
                // through the model control class.
                if (_evdavioDeviceSerialPort != null && !_evdavioDeviceSerialPort.IsOpen) _evdavioDeviceSerialPort.Open();

                progressBarDownload.Enabled = true;
                progressBarDownload.Minimum = 0;
                // Prepares the bar for percent values: the Bluetooth download later writes
                // "download percent" values straight into Value.
                progressBarDownload.Maximum = 100;
                progressBarDownload.Value = 0;

                // wait for serial port to sutp up and be ready to receive commands
                Thread.Sleep(1000);

                // put it into BT DFU mode
                _putInstrumentIntoBtDfuUpdateMode();

                Thread.Sleep(1000);

                // Started only after the DFU mode command, because the worker closes the port and
                // hands it to the external DFU program.
                backgroundWorker1.RunWorkerAsync();

                // The countdown is reset before the state change, so every attempt gets the full
                // 180-tick wait.
                _dfuProcessStartingCountdown = _dfuProcessStartingCountdownResetValue;
                _updateState = UpdateStateEnum.StartingBtDfuMode;
            }
            else
            {
                TimeSpan deltaTime = System.DateTime.Now - _rebootStartTime;
                if (deltaTime > _rebootTimeLimit)
                {
                    _displayUpdateFailedMessage();
                    _updateState = UpdateStateEnum.DisplayingFinalUpdateStatusMessage;
                }
                progressBarDownload.Increment(1);
            }
        }

        private void _doStartingBtDfuModeStateActivity()
        {
            // With the post-decrement the step adds 180 dots over 45 s, then moves on by itself on
            // the next tick; the first output line of the DFU program can end the wait sooner.
            if (_dfuProcessStartingCountdown-- > 0)
            {
                textBoxStatus.AppendText(".");
            }
            else
            {
                _dfuProcessStarting = false;
                _updateState = UpdateStateEnum.DownloadingBtFw;
            }
        }

        private void _doDownloadingBtFwStateActivity()
        {
            // Each flag is cleared before its value is used, which lets the parser thread post the
            // next value at once.
            if (_statusTextValueChanged)
            {
                _statusTextValueChanged = false;
                textBoxStatus.AppendText(_statusText);
            }

            if (_percentCompleteValueChanged)
            {
                _percentCompleteValueChanged = false;
                progressBarDownload.Value = _percentComplete;
            }

            if (_downloadedByteTotalValueChanged)
            {
                _downloadedByteTotalValueChanged = false;
                // Replaces the status text, for example "Downloaded 5120 of 81920", so the
                // messages added earlier are overwritten.
                string tempString = "Downloaded " + _downloadedByteTotal + " of " + _dfuFileSizeBytes;
                textBoxStatus.Text = tempString;
            }

            if (_dfuBackgroundWorkerCompleted)
            {
                _updateState = UpdateStateEnum.DisplayingFinalUpdateStatusMessage;

                // The result depends only on the DFU process exit code: zero is success, any other
                // value is failure, whatever the parsed install line said.
                if (_dfuBackgroundWorkerExitCode != 0)
                {
                    _updateSucessfull = false;
                }
                else
                {
                    _updateSucessfull = true;
                }

                int exitCode = -1;

                StringBuilder messageString = new StringBuilder();

                if (_updateSucessfull)
                {
                    exitCode = 0;
                    textBoxStatus.Text = "SUCCESS - Update complete.";
                    messageString.AppendLine("SUCCESS - Bluetooth update complete.");
                    if (_productHasResistiveTouchScreen() == true)
                    {
                        messageString.AppendLine("The touchscreen will need to be re-calibrated.");
                        messageString.AppendLine("Re-calibrate the touchscreen by touching the screen while the instrument is booting and then follow the on-screen directions.");
                    }
                    messageString.AppendLine("It is now safe to power cycle the instrument.");
                }
                else
                {
                    exitCode = -1;
                    textBoxStatus.Text = "ERROR - Update failed.";
                    messageString.AppendLine("ERROR - Bluetooth update failed.");
                    messageString.AppendLine("Please power cycle the instrument and retry update.");
                }

                _evdavioDeviceSerialPort.Close();
                // Stopped before the message box, because MessageBox would otherwise keep
                // delivering ticks that repeat this step.
                _dfuOutputMonitorTimer.Stop();

                // The temp copies are deleted whether the update succeeded or failed. A failed
                // delete is ignored, so cleanup never blocks the exit.
                if (File.Exists(_outputDfuFilePathName))
                {
                    try
                    {
                        File.Delete(_outputDfuFilePathName);
                    }
                    catch (Exception)
                    {
                        // ignore error - there is are side effect if this file is not deleted
                    }
                }

                if (File.Exists(_outputEvdavioBcspFilePathName))
                {
                    try
                    {
                        File.Delete(_outputEvdavioBcspFilePathName);
                    }
                    catch (Exception)
                    {
                        // ignore error - there is are side effect if this file is not deleted
                    }
                }

                messageString.AppendLine("Press OK to exit.");
                MessageBox.Show(messageString.ToString(), "EVDAVIO Instrument Update", MessageBoxButtons.OK);
                // Ends the process with 0 on success and -1 on failure, so a calling script can
                // tell the two results apart.
                Environment.Exit(exitCode);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread: it starts the DFU program, blocks until that program
        /// exits, then stops the output reading. The exit code is stored before the completion flag
        /// is set, because the tick reads the code as soon as it sees the flag.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            startDfuProcess(progressBarDownload, _evdavioDeviceSerialPort.PortName);
            _dfuProcess.WaitForExit();
            _dfuProcess.CancelOutputRead();
            _dfuBackgroundWorkerExitCode = _dfuProcess.ExitCode;
            _dfuBackgroundWorkerCompleted = true;            
        }
    }
}
