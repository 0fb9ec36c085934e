// Stand-in for the cash machine and its driver program, which are not on this machine. It listens
// on 127.0.0.1 and answers the program's '#'-delimited commands, working out each reply from a float
// of change and the cash that customers hand over. Amounts are whole cents.
//   mono CashMachine.exe [port [float [cash ...]]]
// port defaults to the program's PortNumber setting, float to 10000 cents; each cash value is what
// the customer hands over for the next payment, and once they are used up the customer pays the
// exact amount.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CashMachine
{
    public static class CashMachine
    {
        static long startFloat;
        static long floatLeft;
        static readonly Queue<long> cashHandedOver = new Queue<long>();
        static readonly object machine = new object();

        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : DefaultPort();
            startFloat = floatLeft = args.Length > 1 ? long.Parse(args[1]) : 10000;
            foreach (string cash in args.Skip(2))
                cashHandedOver.Enqueue(long.Parse(cash));

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
            }
            catch (SocketException e)
            {
                Console.WriteLine("Cash machine stand-in: port {0} already taken ({1}), exiting", port, e.Message);
                return 1;
            }
            Console.WriteLine("Cash machine stand-in listening on 127.0.0.1:{0}, float {1} cents", port, floatLeft);
            for (;;)
            {
                Socket client = listener.AcceptSocket();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static int DefaultPort()
        {
            var settings = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/SocketSincrono.Properties.Settings");
            return int.Parse(settings.Settings.Get("PortNumber").Value.ValueXml.InnerText);
        }

        static void Serve(Socket client)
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
                        string reply;
                        lock (machine)
                            reply = Answer(request);
                        Console.WriteLine("{0} -> {1}", request, reply);
                        client.Send(Encoding.ASCII.GetBytes(reply));
                    }
                }
                catch (SocketException)
                {
                }
            }
        }

        static string Answer(string request)
        {
            string[] fields = request.Split(new[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
            switch (fields.Length > 0 ? fields[0] : "")
            {
                case "I":
                case "E":
                case "G":
                case "!":
                    return "#0#";
                case "C":
                    long amount = long.Parse(fields[3]);
                    long cash = cashHandedOver.Count > 0 ? cashHandedOver.Dequeue() : amount;
                    return cash < amount ? "#WR:CANCEL#" : PayOut(cash - amount, cash);
                case "P":
                    long withdrawal = long.Parse(fields[1]);
                    return PayOut(withdrawal, withdrawal);
                default:
                    return "#ER:GENERIC#0#";
            }
        }

        // Pays out from the float; when it falls short, gives all it has and reports the error with
        // the amount the request was about and the cents given.
        static string PayOut(long due, long requested)
        {
            if (due > floatLeft)
            {
                long given = floatLeft;
                floatLeft = 0;
                return "#ER:GENERIC#" + requested + "#" + given + "#";
            }
            floatLeft -= due;
            return floatLeft * 10 < startFloat ? "#WR:LEVEL#" : "#0#";
        }
    }
}
