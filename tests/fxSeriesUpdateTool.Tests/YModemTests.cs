/*
 * Tests YModem.SendFile end to end against a Python device stub. Each test starts socat to link
 * two ptys in its own temporary folder, runs the stub on one end and SendFile on the other. It
 * then checks what the stub printed, the file the stub wrote into that folder and the progress
 * percentages the worker reported. Dispose kills any child process still running and deletes the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Xunit;
using YMODEM;

namespace fxSeriesUpdateTool.Tests
{
    // Each test sends an image through YModem.SendFile over a socat pty pair to stubs/ups_device.py.
    public class YModemTests : IDisposable
    {
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly List<Process> processes = new List<Process>();
        private readonly List<int> percents = new List<int>();
        private readonly byte[] image = new byte[2500];

        public YModemTests()
        {
            // The fixed seed 7 gives the same 2500 random bytes on every run.
            new Random(7).NextBytes(image);
        }

        private Process Start(string program, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            processes.Add(process);
            return process;
        }

        private bool Send(bool restart, string stubOptions, out Process device)
        {
            Start("socat", $"pty,raw,echo=0,link={dir}/ups pty,raw,echo=0,link={dir}/tool");
            // socat creates the two links asynchronously, so this polls until both exist before
            // either is opened.
            while (!File.Exists(dir + "/ups") || !File.Exists(dir + "/tool"))
                Thread.Sleep(20);
            var stub = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binary folder until it finds the stubs folder.
            while (!File.Exists(Path.Combine(stub, "stubs/ups_device.py")))
                stub = Path.GetDirectoryName(stub.TrimEnd('/'));
            device = Start("python3", $"{stub}/stubs/ups_device.py {dir}/ups {dir} {stubOptions}");
            using (var port = new SerialPort(dir + "/tool", 115200, Parity.None, 8, StopBits.One))
            {
                port.Open();
                var worker = new BackgroundWorker { WorkerReportsProgress = true };
                worker.ProgressChanged += (sender, e) => percents.Add(e.ProgressPercentage);
                // The full path is passed, but the theory expects the stub to report only fw.bin.
                return new YModem(port).SendFile(restart, "/some/folder/fw.bin", image, worker);
            }
        }

        [Theory]
        [InlineData(true, "", "received fw.bin (2500 bytes), restart asked")]
        [InlineData(false, "", "received fw.bin (2500 bytes), restart not asked")]
        [InlineData(true, "--nak-block 2", "NAK block 2")]
        public void DeviceWritesTheImageBackIdentical(bool restart, string stubOptions, string deviceSays)
        {
            Assert.True(Send(restart, stubOptions, out var device));
            Assert.Equal(deviceSays, device.StandardOutput.ReadLine());
            Assert.Equal(image, File.ReadAllBytes(dir + "/fw.bin"));
            Assert.Equal(100, percents[percents.Count - 1]);
            Assert.All(percents, percent => Assert.InRange(percent, 0, 100));
        }

        [Fact]
        public void CancelFromTheDeviceEndsTheTransferAtOnce()
        {
            var clock = Stopwatch.StartNew();
            // A cancel sent by the stub at block 1 must make SendFile return false within ten
            // seconds.
            Assert.False(Send(true, "--can-block 1", out var device));
            Assert.InRange(clock.Elapsed.TotalSeconds, 0, 10);
            Assert.Equal("cancelled at block 1", device.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            foreach (var process in processes)
            {
                if (!process.HasExited)
                    process.Kill();
                // Waiting after Kill lets each process finish exiting before its folder is
                // deleted.
                process.WaitForExit();
            }
            Directory.Delete(dir, true);
        }
    }
}
