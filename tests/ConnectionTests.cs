/*
 * Checks the program's connection life cycle against a loopback Peer: the "#I#" handshake on
 * start, launching the driver, failing when the machine is gone or keeps refusing, the cancel
 * command, and a close that is retried until accepted. Each test builds its own Harness, which
 * points the settings at that Peer's port and a fresh temporary folder and undoes both on Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace SocketSincrono.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void Start_StartsTheDriverCreatesTheFolderAndMakesTheHandshake()
        {
            // The driver is a shell script that creates "<script>.started" when run, so the marker
            // file proves the program launched it; chmod makes it executable.
            string driver = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sh");
            File.WriteAllText(driver, "#!/bin/sh\n: > \"$0.started\"\n");
            Process.Start("chmod", "+x " + driver).WaitForExit();
            using (var harness = new Harness(request => "#0#", driver))
            {
                harness.Start();

                Assert.Equal(new[] { "#I#" }, harness.Peer.Requests);
                Assert.True(Directory.Exists(harness.Folder + "ELABORATI"));
                Assert.True(harness.Program.EnableRaisingEvents);
                // The driver runs in its own process and may finish after Start returns, so the
                // marker is polled for.
                Harness.WaitFor(() => File.Exists(driver + ".started"));
            }
            File.Delete(driver + ".started");
            File.Delete(driver);
        }

        [Fact]
        public void Start_FailsWhenTheMachineIsUnreachableOrRefusesTheHandshake()
        {
            using (var harness = new Harness("#0#"))
            {
                // Stopping the Peer's listener leaves nothing on the configured port, so both the
                // direct handshake and Main fail, Main with -1.
                harness.Peer.Dispose();
                Assert.False(new SocketSincrono().InitializeSocket());
                Assert.Equal(-1, SocketSincrono.Main(new string[0]));
            }

            using (var harness = new Harness("#1#"))
            {
                // Assigning Harness.Program lets Dispose release this program even though Start is
                // bypassed.
                var program = harness.Program = new SocketSincrono();
                Assert.False(program.InitializeSocket());
                // Every handshake is answered "#1#", so with the three connection attempts Harness
                // configures there are exactly three "#I#" requests.
                Assert.Equal(new[] { "#I#", "#I#", "#I#" }, harness.Peer.Requests);
                Assert.False(program.EnableRaisingEvents);
            }
        }

        [Fact]
        public void CancellaTransazione_SendsTheCancelCommand()
        {
            using (var harness = new Harness("#0#"))
            {
                harness.Start().CancellaTransazione();

                Assert.Equal("#!#", harness.Peer.Requests.Last());
            }
        }

        [Fact]
        public async Task CloseSocket_RetriesTheCloseCommandUntilAccepted()
        {
            int closes = 0;
            // The && short-circuits, so only "#E#" requests count: the first makes closes 1 and is
            // refused with "#1#", the second makes it 2 and is accepted.
            using (var harness = new Harness(request => request == "#E#" && ++closes < 2 ? "#1#" : "#0#"))
            {
                var program = harness.Start();

                // CloseSocket ends waiting for a key; the wait is bounded.
                await Task.WhenAny(Task.Run(() => program.CloseSocket()), Task.Delay(TimeSpan.FromSeconds(10)));

                Assert.Equal(new[] { "#I#", "#E#", "#E#" }, harness.Peer.Requests);
                Assert.False(program.sender.Connected);
            }
        }
    }
}
