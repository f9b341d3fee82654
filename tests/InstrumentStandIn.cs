/*
 * Starts Instrument.exe under mono for one model and port, waits until it reports ready, and lets
 * tests open SerialPorts on that port and search its output. Output lines are added to Log from
 * the process's reader callback, so every access to Log locks it. Test parallelization is turned
 * off for the whole assembly because tests reuse the same port paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /* Runs the instrument stand-in (stubs/Instrument) plugged in at a port while a test runs */
    sealed class InstrumentStandIn : IDisposable
    {
        public readonly string Port;
        public readonly List<string> Log = new List<string>();
        readonly Process _process;

        public InstrumentStandIn(string model, string port, string moreArguments = "")
        {
            Port = port;
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Instrument.exe");
            _process = new Process
            {
                StartInfo = new ProcessStartInfo("mono", string.Format("\"{0}\" --model {1} --port {2} {3}", exe, model, port, moreArguments))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                }
            };
            // The first line starting with "ready", or the end of output, releases the
            // constructor. The wait is capped at 30 s, after which the port check fails the test
            // if no port file appeared.
            var ready = new ManualResetEvent(false);
            _process.OutputDataReceived += (sender, e) =>
            {
                lock (Log) { if (e.Data != null) Log.Add(e.Data); }
                if (e.Data == null || e.Data.StartsWith("ready")) ready.Set();
            };
            _process.Start();
            _process.BeginOutputReadLine();
            ready.WaitOne(30000);
            Assert.True(File.Exists(port), "the stand-in did not plug in at " + port);
        }

        public SerialPort Open()
        {
            // Each call opens a new SerialPort with 3 s read and write timeouts. The caller owns
            // and disposes it.
            var serialPort = new SerialPort(Port) { ReadTimeout = 3000, WriteTimeout = 3000 };
            serialPort.Open();
            return serialPort;
        }

        /* Waits up to ten seconds for the stand-in to print a line that holds the text */
        public bool Logged(string text)
        {
            // 100 tries, 100 ms apart, make up the ten seconds.
            for (int i = 0; i < 100; i++)
            {
                lock (Log) { if (Log.Exists(line => line.Contains(text))) return true; }
                Thread.Sleep(100);
            }
            return false;
        }

        public void Dispose()
        {
            // Sends SIGTERM through the kill command, then waits up to 10 s for the process to
            // end.
            if (!_process.HasExited) Process.Start("kill", "-TERM " + _process.Id).WaitForExit();
            _process.WaitForExit(10000);
        }
    }
}
