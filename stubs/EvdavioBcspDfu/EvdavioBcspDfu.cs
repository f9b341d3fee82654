/* Stand-in for EvdavioBcspDfu.exe, the maker's tool that downloads a .dfu image to the instrument's Bluetooth
 * module over its serial port (BCSP), which can't be had here. Written from LorraVia's use of it:
 *   EvdavioBcspDfu \\.\<port> <dfu file>
 * It writes the image to the port and prints the lines LorraVia parses; exit code 0 on success.
 */
using System;
using System.IO;
using System.IO.Ports;

namespace EvdavioBcspDfu
{
    static class Program
    {
        const int BLOCK_SIZE = 256;

        static int Main(string[] args)
        {
            try
            {
                // LorraVia's \\.\<port>; Mono's Process.Start parses its arguments as a shell does, which leaves \.<port>
                string portName = args[0].TrimStart('\\', '.');
                byte[] image = File.ReadAllBytes(args[1]);
                Console.WriteLine("dfu total bytes = {0}", image.Length);

                using (SerialPort port = new SerialPort(portName))
                {
                    port.WriteTimeout = 5000;
                    port.Open();
                    Console.WriteLine("download start");
                    for (int sent = 0; sent < image.Length; )
                    {
                        int blockLength = Math.Min(BLOCK_SIZE, image.Length - sent);
                        port.Write(image, sent, blockLength);
                        sent += blockLength;
                        Console.WriteLine("download bytes = {0}", sent);
                        Console.WriteLine("download percent = {0}", sent * 100 / image.Length);
                    }
                }

                Console.WriteLine("install complete = success");
                return 0;
            }
            catch (Exception exception)
            {
                Console.WriteLine("error: {0}", exception.Message);
                Console.WriteLine("install complete = fail");
                return 1;
            }
        }
    }
}
