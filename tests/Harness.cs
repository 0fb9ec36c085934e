using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SocketSincrono.Properties;
using Xunit;

// Settings.Default is one for the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SocketSincrono.Tests
{
    /// <summary>
    /// A cash machine on loopback for one test: it records each request and answers it with the
    /// reply the test gives for it.
    /// </summary>
    public sealed class Peer : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Func<string, string> answer;
        readonly List<string> requests = new List<string>();

        public Peer(Func<string, string> answer)
        {
            this.answer = answer;
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public string[] Requests
        {
            get { lock (requests) return requests.ToArray(); }
        }

        void Accept()
        {
            try
            {
                for (;;)
                {
                    Socket client = listener.AcceptSocket();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void Serve(Socket client)
        {
            byte[] buffer = new byte[1024];
            using (client)
            {
                try
                {
                    int read;
                    while ((read = client.Receive(buffer)) > 0)
                    {
                        string request = Encoding.ASCII.GetString(buffer, 0, read);
                        lock (requests) requests.Add(request);
                        client.Send(Encoding.ASCII.GetBytes(answer(request)));
                    }
                }
                catch (SocketException) { }
            }
        }

        public void Dispose() => listener.Stop();
    }

    /// <summary>
    /// The program as Main joins it, watching a folder of its own against a Peer.
    /// </summary>
    public sealed class Harness : IDisposable
    {
        public readonly string Folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
        public readonly Peer Peer;
        public SocketSincrono Program;

        public Harness(Func<string, string> answer, string driver = "")
        {
            Peer = new Peer(answer);
            Settings.Default["IpCashlogy"] = "127.0.0.1";
            Settings.Default["PortNumber"] = Peer.Port;
            Settings.Default["PercorsoScontrini"] = Folder;
            Settings.Default["PercorsoDriver"] = driver;
            Settings.Default["TentativiConnessione"] = 3;
            Settings.Default["TentativiChiusuraConnessione"] = 3;
        }

        public Harness(string reply) : this(request => reply) { }

        /// <summary>Constructs the program and makes the handshake, as Main does.</summary>
        public SocketSincrono Start()
        {
            Program = new SocketSincrono();
            Assert.True(Program.InitializeSocket());
            return Program;
        }

        /// <summary>
        /// Writes a request file into the watched folder from another process, as the point-of-sale
        /// does: Mono refuses the program's CreateText on a file the test itself still holds open.
        /// </summary>
        public void Drop(string name, string content)
        {
            string staged = System.IO.Path.GetTempFileName();
            File.WriteAllText(staged, content);
            Process.Start("cp", staged + " " + Folder + name).WaitForExit();
            File.Delete(staged);
        }

        public string Result(string name) => Folder + "ELABORATI/" + name;

        public static void WaitFor(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(10))
                Thread.Sleep(50);
            Assert.True(done(), "timed out");
        }

        /// <summary>Waits for the result file, moved into ELABORATI once written, and gives its text.</summary>
        public string AwaitResult(string name)
        {
            WaitFor(() => File.Exists(Result(name)));
            return File.ReadAllText(Result(name)).Trim();
        }

        public void Dispose()
        {
            if (Program != null)
            {
                Program.Dispose();
                Program.sender?.Close();
            }
            Peer.Dispose();
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
        }
    }
}
