/*
 * Runs file requests end to end: each test starts the program through Harness, drops a request
 * file into the watched folder from another process, then checks the commands the Peer recorded
 * and the result file moved into ELABORATI. In these tests, files named prelievo and backoffice
 * trigger the withdrawal and back-office commands, while the other names are sent as payments.
 */
using System.IO;
using Xunit;

namespace SocketSincrono.Tests
{
    public class FileJobTests
    {
        [Fact]
        public void Payment_SendsTheAmountAndEndsOk()
        {
            using (var harness = new Harness("#0#"))
            {
                harness.Start();
                harness.Drop("scontrino.txt", "1000\r\n");

                harness.AwaitResult("scontrino.OK");
                // The amount from the file, 1000, travels as the fourth '#'-field of the payment
                // command.
                Assert.Equal(new[] { "#I#", "#C#1#1#1000#0#100#100#0#0#1#1#1#" }, harness.Peer.Requests);
                Assert.False(File.Exists(harness.Folder + "scontrino.txt"));

                // A second request with the same name replaces the first result in ELABORATI.
                harness.Drop("scontrino.txt", "500\r\n");
                // Three requests show the second payment was sent, and neither the request nor its
                // result remains in the watched folder.
                Harness.WaitFor(() => harness.Peer.Requests.Length == 3 && !File.Exists(harness.Folder + "scontrino.txt") && !File.Exists(harness.Folder + "scontrino.OK"));
            }
        }

        [Fact]
        public void Withdrawal_SendsTheAmountAndEndsOk()
        {
            using (var harness = new Harness("#0#"))
            {
                harness.Start();
                harness.Drop("prelievo.txt", "300\r\n");

                harness.AwaitResult("prelievo.OK");
                // A withdrawal carries its amount as the second field.
                Assert.Equal(new[] { "#I#", "#P#300#0#0#0" }, harness.Peer.Requests);

                // The name is fixed, so the next withdrawal replaces the first result.
                harness.Drop("prelievo.txt", "200\r\n");
                Harness.WaitFor(() => harness.Peer.Requests.Length == 3 && !File.Exists(harness.Folder + "prelievo.txt") && !File.Exists(harness.Folder + "prelievo.OK"));
            }
        }

        [Fact]
        public void BackOffice_OpensItAndDeletesTheFile()
        {
            using (var harness = new Harness("#0#"))
            {
                harness.Start();
                harness.Drop("backoffice.txt", "\r\n");

                // Back office writes no result file that is awaited here, so completion is judged
                // by the second request and the file's deletion.
                Harness.WaitFor(() => harness.Peer.Requests.Length == 2 && !File.Exists(harness.Folder + "backoffice.txt"));
                Assert.Equal("#G#1#1#1#1#1#1#1#1#1#1#1#1#1#1#", harness.Peer.Requests[1]);
            }
        }

        /// <summary>
        /// For a 1000-cent payment, "#ER:GENERIC#1500#200#" means 1500 handed over, 500 change due
        /// and 200 given, so 300 cents, 3 Euro, are reported missing; with 0 given it is 5 Euro.
        /// </summary>
        [Theory]
        [InlineData("#0#", "p.OK", "")]
        [InlineData("#WR:LEVEL#", "p.OK", "Attenzione al livello delle banconote.")]
        [InlineData("#WR:CANCEL#", "p.KO", "Cancellazione pagamento.")]
        [InlineData("#ER:GENERIC#0#", "p.KO", "Attenzione: collegamento sospeso.")]
        [InlineData("#ER:GENERIC#1500#0#", "p.OK", "Attenzione, mancano da erogare 5 Euro")]
        [InlineData("#ER:GENERIC#1500#200#", "p.OK", "Attenzione, mancano da erogare 3 Euro")]
        [InlineData("#BOH#", "p.KO", "Attenzione  : errore generico.")]
        public void Payment_EachReplyEndsInItsResultAndText(string reply, string result, string text)
        {
            // The handshake must get "#0#" for Start to succeed; only the payment receives the
            // reply under test.
            using (var harness = new Harness(request => request == "#I#" ? "#0#" : reply))
            {
                harness.Start();
                harness.Drop("p.txt", "1000\r\n");

                // AwaitResult trims the text, so an empty expectation means the result file holds
                // only whitespace or nothing.
                Assert.Equal(text, harness.AwaitResult(result));
            }
        }

        [Fact]
        public void Payment_EmptyFileEndsKoWithNothingSent()
        {
            using (var harness = new Harness("#0#"))
            {
                harness.Start();
                harness.Drop("vuoto.txt", "");
                // Writing no bytes raises no event; setting the time does, as `touch` would.
                File.SetLastWriteTime(harness.Folder + "vuoto.txt", System.DateTime.Now);

                Assert.Equal("", harness.AwaitResult("vuoto.KO"));
                // Only the handshake is recorded: an empty file ends in KO without any command
                // reaching the machine.
                Assert.Equal(new[] { "#I#" }, harness.Peer.Requests);
            }
        }

        /// <summary>
        /// Unlike a payment, any "#ER:GENERIC#" reply to a withdrawal ends in KO, even when amounts
        /// are reported; only "#WR:LEVEL#" still ends in OK.
        /// </summary>
        [Theory]
        [InlineData("#WR:LEVEL#", "prelievo.OK")]
        [InlineData("#WR:CANCEL#", "prelievo.KO")]
        [InlineData("#ER:GENERIC#0#", "prelievo.KO")]
        [InlineData("#ER:GENERIC#300#100#", "prelievo.KO")]
        [InlineData("#BOH#", "prelievo.KO")]
        public void Withdrawal_EachReplyEndsInItsResult(string reply, string result)
        {
            using (var harness = new Harness(request => request == "#I#" ? "#0#" : reply))
            {
                harness.Start();
                harness.Drop("prelievo.txt", "300\r\n");

                harness.AwaitResult(result);
            }
        }

        [Fact]
        public void Payment_EndsInElaboratiWhenTheWatchedFolderAlreadyExists()
        {
            using (var harness = new Harness("#0#"))
            {
                // Creating the folder first checks that Start works when the watched folder
                // already exists.
                Directory.CreateDirectory(harness.Folder);
                harness.Start();
                harness.Drop("scontrino.txt", "1000\r\n");

                harness.AwaitResult("scontrino.OK");
            }
        }
    }
}
