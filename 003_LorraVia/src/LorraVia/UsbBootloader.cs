/*
 * Finds the bootloader's HID device once, at construction, and opens its stream on the first
 * transfer; the stream is then reused by later transfers. DownloadHexFile parses a firmware
 * resource into address and data pieces, erases the chosen memory, then programs the pieces in
 * file order, updating a progress bar and a text box as it goes. Any failure stops it with an
 * error message. Every command goes through _transfer, which builds one output report, sends it up
 * to the given number of tries and accepts only an answer that echoes the command with status 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using HidSharp;

namespace SwUpdateApp
{
    /* The instrument's Microchip USB HID bootloader. It takes the PIC and DSP firmware as Intel HEX resources of
     * LorraVia, a record at a time. Each HID report is: report ID, command, memory, address (4 bytes, little
     * endian), data length, data; the bootloader answers each with the command, a status (0 = done) and its data.
     */
    public class UsbBootloader
    {
        public enum PeregrineMemory : byte
        {
            PIC_FLASH = 1,
            DSP_FLASH = 2
        }

        public enum UsbBootloaderCommand : byte
        {
            GET_VERSION = 1,
            ERASE = 2,
            PROGRAM = 3,
            JMP_TO_APP = 4
        }

        /// <summary>
        /// The report ID, command, memory, four address bytes and the length fill bytes 0 to 7, so
        /// data starts at byte 8.
        /// </summary>
        const int HEADER_LENGTH = 8;
        const int COMMAND_TRIES = 3;
        const int COMMAND_TIMEOUT_MS = 2000;
        /// <summary>
        /// Erase gets its own, longer wait per try than the other commands.
        /// </summary>
        const int ERASE_TIMEOUT_MS = 10000;

        private HidDevice _device;
        private HidStream _stream;

        public UsbBootloader(int vendorId, int productId)
        {
            // The two nulls leave the release number and serial number unfiltered. The result is
            // null when no matching device is attached, and the lookup is not repeated later.
            _device = DeviceList.Local.GetHidDeviceOrNull(vendorId, productId, null, null);
        }

        public bool IsDeviceConnected()
        {
            return _device != null;
        }

        public string GetBootloaderVersion()
        {
            byte[] response = SendCommand(UsbBootloaderCommand.GET_VERSION, COMMAND_TRIES, COMMAND_TIMEOUT_MS);
            if (response == null)
            {
                return "unknown";
            }
            // The version is data bytes 8 and 9, so an answer carrying 1 and 2 reads "1.2".
            return response[HEADER_LENGTH] + "." + response[HEADER_LENGTH + 1];
        }

        /* Sends a command without data; returns the bootloader's answer, or null when it does not answer */
        public byte[] SendCommand(UsbBootloaderCommand command, int tries, int timeoutMs)
        {
            // The literal 0 converts to PeregrineMemory without a cast; the address is 0 and there
            // is no data.
            return _transfer(command, 0, 0, new byte[0], tries, timeoutMs);
        }

        public bool DownloadHexFile(string resourceName, PeregrineMemory memory, ProgressBar progressBar, TextBox textBox)
        {
            // Null covers a missing resource, a malformed line, an unknown record type and a file
            // with no end record.
            List<KeyValuePair<uint, byte[]>> records = _readHexFile(resourceName);
            if (records == null)
            {
                textBox.Text = String.Format("ERROR - invalid firmware file {0}.", resourceName);
                return false;
            }

            textBox.Text = String.Format("Erasing {0}.", memory);
            textBox.Update();
            // Nothing is programmed when the erase gets no valid answer.
            if (_transfer(UsbBootloaderCommand.ERASE, memory, 0, new byte[0], COMMAND_TRIES, ERASE_TIMEOUT_MS) == null)
            {
                textBox.Text = "ERROR - bootloader does not answer.";
                return false;
            }

            progressBar.Minimum = 0;
            // Progress is counted in pieces, not in bytes.
            progressBar.Maximum = records.Count;
            progressBar.Value = 0;
            for (int recordIndex = 0; recordIndex < records.Count; recordIndex++)
            {
                if (_transfer(UsbBootloaderCommand.PROGRAM, memory, records[recordIndex].Key, records[recordIndex].Value, COMMAND_TRIES, COMMAND_TIMEOUT_MS) == null)
                {
                    textBox.Text = String.Format("ERROR - unable to program {0} at 0x{1:X8}.", memory, records[recordIndex].Key);
                    return false;
                }

                progressBar.Value = recordIndex + 1;
                progressBar.Update();
                // Integer division rounds down: after 1 of 3 pieces this shows 33 %.
                textBox.Text = String.Format("Downloading {0}: {1} %", memory, (recordIndex + 1) * 100 / records.Count);
                textBox.Update();
            }

            return true;
        }

        private byte[] _transfer(UsbBootloaderCommand command, PeregrineMemory memory, uint address, byte[] data, int tries, int timeoutMs)
        {
            // The stream is opened only on the first transfer. If the device is absent or cannot
            // be opened, null is returned and nothing is sent.
            if (_device == null || (_stream == null && !_device.TryOpen(out _stream)))
            {
                return null;
            }

            // Byte 0, the report ID, stays 0. _readHexFile limits pieces to this length minus
            // HEADER_LENGTH, so the data copy fits.
            byte[] report = new byte[_device.GetMaxOutputReportLength()];
            report[1] = (byte)command;
            report[2] = (byte)memory;
            // BitConverter uses the machine's byte order; on a little-endian machine, address
            // 0x00012345 fills bytes 3 to 6 with 45 23 01 00.
            BitConverter.GetBytes(address).CopyTo(report, 3);
            report[7] = (byte)data.Length;
            data.CopyTo(report, HEADER_LENGTH);

            // Each write and each read has its own timeout, so a single try can last about twice
            // timeoutMs.
            _stream.ReadTimeout = timeoutMs;
            _stream.WriteTimeout = timeoutMs;
            for (int tryCount = 0; tryCount < tries; tryCount++)
            {
                try
                {
                    _stream.Write(report);
                    byte[] response = _stream.Read();
                    // A short answer, an echo of another command or a nonzero status counts as a
                    // failed try, and the same report is sent again.
                    if (response.Length > HEADER_LENGTH && response[1] == (byte)command && response[2] == 0)
                    {
                        return response;
                    }
                }
                catch (Exception)
                {
                    // no answer this time: try again
                }
            }
            // Callers treat this null as "bootloader does not answer".
            return null;
        }

        /* Reads an Intel HEX resource of LorraVia: data, extended linear address and end of file records, each checksummed.
         * Returns (address, data) pieces small enough for one report, or null for a bad file. */
        private List<KeyValuePair<uint, byte[]>> _readHexFile(string resourceName)
        {
            // Pieces are the device's maximum output report length less the header. With no
            // device, that is 64 - 8 = 56 bytes.
            int maxDataLength = (_device == null ? 64 : _device.GetMaxOutputReportLength()) - HEADER_LENGTH;
            List<KeyValuePair<uint, byte[]>> records = new List<KeyValuePair<uint, byte[]>>();
            // upperAddress holds the extended linear address already shifted into the top 16 bits,
            // and starts at 0 for each file.
            uint upperAddress = 0;

            // The result is null when no resource of that exact name is embedded in the assembly.
            Stream hexStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (hexStream == null)
            {
                return null;
            }

            using (StreamReader reader = new StreamReader(hexStream))
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line.Length == 0)
                        {
                            continue;
                        }

                        // ":" count(1) address(2) type(1) data(count) checksum(1), as hexadecimal pairs
                        byte[] record = Enumerable.Range(0, (line.Length - 1) / 2).Select(i => Convert.ToByte(line.Substring(1 + 2 * i, 2), 16)).ToArray();
                        // Bytes are decoded before these checks, and a non-hex pair throws a
                        // FormatException that is caught below. A line passes only if it starts
                        // with ':', has odd length, has exactly count+5 bytes, and its bytes sum
                        // to 0 mod 256. For example, ":00000001FF" gives 00 00 00 01 FF, which
                        // sums to 0x100.
                        if (line[0] != ':' || line.Length % 2 == 0 || record.Length < 5 || record[0] + 5 != record.Length || record.Sum(b => b) % 256 != 0)
                        {
                            return null;
                        }

                        // Type 0x00 is data, 0x01 ends the file and returns the pieces gathered so
                        // far, 0x04 sets the upper address, and any other type rejects the file.
                        switch (record[3])
                        {
                            case 0x00:
                                // With upperAddress 0x00010000 and address bytes 12 34, the data
                                // starts at 0x00011234.
                                uint address = upperAddress + (uint)(record[1] << 8 | record[2]);
                                // Data longer than one report is split. With a 56-byte limit, 60
                                // bytes become 56 bytes at address and 4 bytes at address+56.
                                for (int offset = 0; offset < record[0]; offset += maxDataLength)
                                {
                                    records.Add(new KeyValuePair<uint, byte[]>(address + (uint)offset, record.Skip(4 + offset).Take(Math.Min(maxDataLength, record[0] - offset)).ToArray()));
                                }
                                break;
                            case 0x01:
                                return records;
                            case 0x04:
                                // Data bytes 00 01 give an upper address of 0x00010000.
                                upperAddress = (uint)(record[4] << 8 | record[5]) << 16;
                                break;
                            default:
                                return null;
                        }
                    }
                }
                catch (FormatException)
                {
                    return null;
                }
            }

            // no end of file record
            return null;
        }
    }
}
