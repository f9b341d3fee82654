/*
 * Checks that each model's serial port parser returns a frame cut short by ':' with the payload
 * bytes it received, then reads the following frame whole. WithFramesOnAPort links two
 * pseudo-terminals with socat, writes Frames into one end and passes the other end, with a 3 s
 * read timeout, to the test. It kills socat afterwards, even if the test fails. Each parser is
 * built by reflection from its type and that SerialPort, and each ReceiveMessage call is expected
 * to return one frame.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    public class ParserTests
    {
        /* Two frames back to back: one cut short by ':' after two of its five payload bytes, then one whole frame */
        static readonly byte[] Frames = { (byte)'#', 41, 5, (byte)'a', (byte)'b', (byte)':', (byte)'#', 26, 3, (byte)'4', (byte)'.', (byte)'2', (byte)':' };

        /* Writes the frames into one end of a socat pty pair and hands the other end to the parser */
        static void WithFramesOnAPort(Action<SerialPort> parse)
        {
            string sender = "/tmp/parser-sender", receiver = "/tmp/parser-receiver";
            // Links left by an earlier run are deleted, so the wait below sees only the ones this
            // socat creates.
            File.Delete(sender);
            File.Delete(receiver);
            Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + sender + " pty,raw,echo=0,link=" + receiver);
            try
            {
                // Waits up to 5 s, in 50 ms steps, for socat to create both links.
                for (int i = 0; i < 100 && !(File.Exists(sender) && File.Exists(receiver)); i++) Thread.Sleep(50);
                using (var senderPort = new SerialPort(sender))
                using (var receiverPort = new SerialPort(receiver) { ReadTimeout = 3000 })
                {
                    senderPort.Open();
                    receiverPort.Open();
                    // All bytes are written before parsing starts, so the parser finds both frames
                    // already queued on the receiving end.
                    senderPort.Write(Frames, 0, Frames.Length);
                    parse(receiverPort);
                }
            }
            finally
            {
                socat.Kill();
                socat.WaitForExit();
            }
        }

        [Theory, InlineData(typeof(BTC4148DotNetInterface.BTC4148SerialPortParser)), InlineData(typeof(BTC4149DotNetInterface.BTC4149SerialPortParser))]
        public void ParserReadsAFrameCutShortAndTheNextOne(Type parserType)
        {
            WithFramesOnAPort(port =>
            {
                dynamic parser = Activator.CreateInstance(parserType, port);
                dynamic cutShort = parser.ReceiveMessage();
                dynamic whole = parser.ReceiveMessage();
                Assert.Equal("MSG_GET_BT_FW_VERSION", cutShort.MessageNumber.ToString());
                Assert.Equal("ab", Encoding.ASCII.GetString(cutShort.PayloadBytes));
                Assert.Equal("MSG_TRANSACTION_DONE", whole.MessageNumber.ToString());
                Assert.Equal("4.2", Encoding.ASCII.GetString(whole.PayloadBytes));
            });
        }
    }
}
