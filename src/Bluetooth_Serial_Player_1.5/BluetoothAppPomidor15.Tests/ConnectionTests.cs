/*
 * Tests drive Connection over a pseudo-terminal pair made by socat. The constructor waits for both
 * links and opens the device end. Connect records every Connection event as a short string in one
 * queue, so each test can assert the order of events with Take. The last test runs the built
 * program through dotnet and checks that lines are relayed between its standard streams and the
 * device.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BluetoothAppPomidor15.Tests
{
    //socat joins DIR/bt, the program's port, to DIR/device, where the test plays the device
    public class ConnectionTests : IDisposable
    {
        /// <summary>
        /// xunit builds a new instance for each test, so each test gets its own directory and socat
        /// pair.
        /// </summary>
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Process socat;
        SerialPort device;
        BlockingCollection<string> events = new BlockingCollection<string>();
        /// <summary>
        /// The source is created once per instance, so the ten seconds cover the whole test (link
        /// wait, every Take and the async reads), not each call separately.
        /// </summary>
        CancellationToken limit = new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

        public ConnectionTests()
        {
            Directory.CreateDirectory(dir);
            socat = Process.Start("socat", $"pty,raw,echo=0,link={dir}/bt pty,raw,echo=0,link={dir}/device");
            // socat creates the links after it starts, so this polls every 20 ms and throws
            // OperationCanceledException once the limit passes.
            while (!File.Exists(dir + "/bt") || !File.Exists(dir + "/device"))
            {
                limit.ThrowIfCancellationRequested();
                Thread.Sleep(20);
            }
            // A read that gets no line throws TimeoutException after 10 s instead of hanging.
            device = new SerialPort(dir + "/device") { ReadTimeout = 10000 };
            device.Open();
        }

        public void Dispose()
        {
            device.Close();
            socat.Kill();
            // Waiting for exit before deleting the directory that holds socat's links.
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// timeout goes straight to Connection.Connect; the tests pass 0 or 300.
        /// </summary>
        Connection Connect(int timeout)
        {
            //Connection's BackgroundWorker never ends, and xunit's context would wait for it
            SynchronizationContext.SetSynchronizationContext(null);
            var connection = new Connection();
            connection.connectionEstablished += (s, e) => events.Add("established");
            connection.connectionClosed += (s, e) => events.Add("closed");
            connection.dataReceived += (s, line) => events.Add("received " + line);
            connection.dataSent += (s, line) => events.Add("sent " + line);
            connection.Connect(9600, dir + "/bt", timeout);
            return connection;
        }

        [Fact]
        public void ConnectReceivesEachLineAndReconnects()
        {
            var connection = Connect(0);
            Assert.Equal("established", events.Take(limit));
            Assert.True(connection.IsConnected);
            device.Write("first\nsecond\n"); //both lines may come in one DataReceived event
            Assert.Equal("received first", events.Take(limit));
            Assert.Equal("received second", events.Take(limit));

            // Connecting again on a live link is expected to give closed, then established.
            connection.Connect(9600, dir + "/bt", 0);
            Assert.Equal("closed", events.Take(limit));
            Assert.Equal("established", events.Take(limit));
        }

        [Fact]
        public void SendWritesTheLineOnlyWhileConnected()
        {
            var connection = Connect(0);
            Assert.Equal("established", events.Take(limit));
            connection.sendMessage("hello");
            Assert.Equal("hello", device.ReadLine());
            Assert.Equal("sent hello", events.Take(limit));

            connection.Disconnect();
            Assert.Equal("closed", events.Take(limit));
            connection.sendMessage("lost");
            Assert.Empty(events);
            // Nothing written for the lost message may reach the device end.
            Assert.Equal(0, device.BytesToRead);
        }

        [Fact]
        public void DisconnectClosesOnce()
        {
            var connection = Connect(0);
            Assert.Equal("established", events.Take(limit));
            connection.Disconnect();
            Assert.Equal("closed", events.Take(limit));
            connection.Disconnect();
            Assert.Empty(events);
        }

        [Fact]
        public void SilentLinkClosesAfterTimeout()
        {
            // With a 300 ms timeout and a device that never writes, closed must follow established
            // well inside the 10 s limit.
            Connect(300);
            Assert.Equal("established", events.Take(limit));
            Assert.Equal("closed", events.Take(limit));
        }

        [Fact]
        public async Task StartRelaysBothWaysUntilInputEnds()
        {
            var dll = Path.Combine(AppContext.BaseDirectory, "BluetoothAppPomidor15.dll");
            // Only the port is passed, so the program uses 9600 baud and timeout 0.
            using var program = Process.Start(new ProcessStartInfo("dotnet", $"{dll} {dir}/bt")
                { RedirectStandardInput = true, RedirectStandardOutput = true });
            Assert.Equal($"connected to {dir}/bt", await program.StandardOutput.ReadLineAsync(limit));
            device.WriteLine("ping");
            Assert.Equal("received: ping", await program.StandardOutput.ReadLineAsync(limit));
            program.StandardInput.WriteLine("pong");
            Assert.Equal("pong", device.ReadLine());

            // End of input makes the program's reading loop end and set done, so it disconnects
            // and exits; WaitForExitAsync fails the test if that takes past the limit.
            program.StandardInput.Close();
            await program.WaitForExitAsync(limit);
        }
    }
}
