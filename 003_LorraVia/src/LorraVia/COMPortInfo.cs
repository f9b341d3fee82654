/*
 * Lists this machine's serial ports by asking WMI in root\CIMV2 for every Plug and Play entity of
 * the Ports class. For each one it keeps the whole caption as Description and the text inside its
 * last parentheses as Name. The connection scope comes from ProcessConnection.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace LorraVia
{
    public class COMPortInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }

        /* The machine's serial ports, from the WMI Win32_PnPEntity entries of the Ports class */
        public static List<COMPortInfo> GetCOMPortsInfo()
        {
            List<COMPortInfo> comPortInfoList = new List<COMPortInfo>();

            ManagementScope connectionScope = ProcessConnection.ConnectionScope(Environment.MachineName, ProcessConnection.ProcessConnectionOptions(), @"\root\CIMV2");
            ObjectQuery objectQuery = new ObjectQuery("SELECT * FROM Win32_PnPEntity WHERE PNPClass = 'Ports'");

            // The using block disposes the searcher once every result has been read.
            using (ManagementObjectSearcher portSearcher = new ManagementObjectSearcher(connectionScope, objectQuery))
            {
                foreach (ManagementBaseObject portObject in portSearcher.Get())
                {
                    string caption = portObject["Caption"] as string;
                    // Entities with no caption, or whose caption has no '(', are skipped without a
                    // trace.
                    if (caption == null || caption.LastIndexOf('(') < 0)
                    {
                        continue;
                    }

                    // "EVDAVIO BQC-4149 (COM3)": the port name is in the last parentheses
                    int nameStart = caption.LastIndexOf('(') + 1;
                    // If no ')' follows the last '(', the name runs to the end of the caption, so
                    // "Port (COM7" gives "COM7".
                    int nameEnd = caption.IndexOf(')', nameStart);
                    comPortInfoList.Add(new COMPortInfo
                    {
                        Name = caption.Substring(nameStart, (nameEnd < 0 ? caption.Length : nameEnd) - nameStart),
                        Description = caption
                    });
                }
            }

            // When no entity matches, this is an empty list, not null.
            return comPortInfoList;
        }
    }
}
