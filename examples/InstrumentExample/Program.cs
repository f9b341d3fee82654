/*
 * Chooses a control class by model, then drives the instrument only through dynamic calls, so the
 * BTC-4148 and BTC-4149 controls are used alike. With a port argument, it opens that port itself,
 * reads the model and hands the open port to the matching control. Without one, it builds the
 * BTC-4149 control with no arguments and falls back to the BTC-4148 control when the first reports
 * no port. It returns 1 when neither finds an instrument and 0 after the jobs run.
 */
using System;
using System.IO.Ports;
using EvdavioCommonDotNet;

namespace InstrumentExample
{
    /* Opens the BTC-4148 or BTC-4149 on the given serial port, or finds it among the machine's ports,
     * with the driver for its model, and runs a few of its jobs.
     * Usage: mono InstrumentExample.exe [port]
     */
    class Program
    {
        static int Main(string[] args)
        {
            // Calls on a dynamic value are bound at run time, so a method missing from the chosen
            // control throws RuntimeBinderException at the call instead of failing to compile.
            dynamic instrument;

            if (args.Length > 0)
            {
                SerialPort serialPort = new SerialPort(args[0]);
                serialPort.ReadTimeout = 2000;
                serialPort.WriteTimeout = 2000;
                // If the port cannot be opened, Open throws, and nothing here catches it.
                serialPort.Open();

                // Any other model string, including null when the instrument gives no reply,
                // selects the BTC-4149 control.
                if (EvdavioInstrumentInfo.readInstrumentInfo(serialPort).ModelString == "BTC-4148")
                {
                    instrument = new BTC4148DotNetInterface.BTC4148Control(serialPort, 1);
                }
                else
                {
                    instrument = new BTC4149DotNetInterface.BTC4149Control(serialPort, 1);
                }
            }
            else
            {
                instrument = new BTC4149DotNetInterface.BTC4149Control();
                if (instrument.GetInstrumentSerialPort() == null)
                {
                    instrument = new BTC4148DotNetInterface.BTC4148Control();
                }
                if (instrument.GetInstrumentSerialPort() == null)
                {
                    Console.WriteLine("No BTC-4148 or BTC-4149 found.");
                    return 1;
                }
            }

            Console.WriteLine("Model: {0} on {1}", instrument.getInstrumentInfo().ModelString, instrument.GetInstrumentSerialPort().PortName);
            Console.WriteLine("Bluetooth firmware: {0}", instrument.GetBtModuleFwVerString());

            instrument.SetBluetoothName("EVDAVIO example");

            Console.WriteLine("Scanning for Bluetooth devices.");
            // Each device is dynamic too, so MacAddress and FriendlyName are looked up at run
            // time.
            foreach (dynamic device in instrument.ScanForBluetoothDevices(5))
            {
                Console.WriteLine("Found {0} {1}", device.MacAddress, device.FriendlyName);
            }

            instrument.SaveScreenCaptureToFile("screen-capture");
            return 0;
        }
    }
}
