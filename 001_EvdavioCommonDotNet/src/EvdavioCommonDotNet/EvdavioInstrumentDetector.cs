using System;
using System.IO.Ports;

namespace EvdavioCommonDotNet
{
    public class EvdavioInstrumentDetector
    {
        const int SERIAL_PORT_TIMEOUT_MS = 500;

        /* Opens each serial port of this machine; an entry is null where the port can't be opened */
        public SerialPort[] scanForEvdavioDeviceSerialPorts()
        {
            string[] portNames = SerialPort.GetPortNames();
            SerialPort[] serialPorts = new SerialPort[portNames.Length];

            for (int portIndex = 0; portIndex < portNames.Length; portIndex++)
            {
                SerialPort serialPort = new SerialPort(portNames[portIndex]);
                serialPort.ReadTimeout = SERIAL_PORT_TIMEOUT_MS;
                serialPort.WriteTimeout = SERIAL_PORT_TIMEOUT_MS;

                try
                {
                    serialPort.Open();
                    serialPorts[portIndex] = serialPort;
                }
                catch (Exception)
                {
                    // in use, or not a port that can be opened
                }
            }

            return serialPorts;
        }
    }
}
