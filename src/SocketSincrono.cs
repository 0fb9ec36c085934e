/*
 * Connects a folder of .txt request files to a remote server over one TCP connection, sending
 * amounts from the files and filing the outcome of each request. Main registers a console control
 * handler and builds the watcher, which also starts an external driver program and creates the
 * folders. InitializeSocket then connects and repeats an "#I#" handshake, and file events are
 * switched on only when the server answers "0". OnChanged reads the first line of each changed or
 * created file, calls Prelievo, Pagamento or OpenBackoffice over the shared socket, turns their
 * ';'-separated code strings into warning text, and moves the file as .OK or .KO into the
 * ELABORATI subfolder. When a control event sets the static flag, Main leaves its polling loop and
 * CloseSocket sends "#E#" to end the session.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System;

namespace SocketSincrono
{
    /// <summary>
    /// Inherits FileSystemWatcher, so the same instance watches the request folder and owns the
    /// socket, and file events and socket calls share its fields.
    /// </summary>
    public class SocketSincrono : System.IO.FileSystemWatcher
    {
        /// <summary>
        /// These four fields are filled by InitializeSocket: the local host entry, the parsed
        /// server address, its endpoint, and the socket connected to it.
        /// </summary>
        public IPHostEntry ipHostInfo;
        public IPAddress ipAddr;
        public IPEndPoint remoteEndPoint;
        /// <summary>
        /// The request methods all send and receive through this socket. It stays null until
        /// InitializeSocket reaches the socket creation step, so they must only run after that.
        /// </summary>
        public Socket sender;

        /// <summary>
        /// All settings are read once when the instance is built, so a changed setting takes effect
        /// only after a restart.
        /// </summary>
        private readonly int portNumber = Properties.Settings.Default.PortNumber;
        private readonly string ipCashlogy = Properties.Settings.Default.IpCashlogy;
        /// <summary>
        /// Used both as the watched Path and as a plain string prefix for "ELABORATI\", so the
        /// setting must end with a path separator.
        /// </summary>
        private readonly string percorsoDaMonitorare = Properties.Settings.Default.PercorsoScontrini;
        private readonly string percorsoDriver = Properties.Settings.Default.PercorsoDriver;
        /// <summary>
        /// Number of handshake attempts. With zero or less, no request is sent and the connection
        /// is reported as failed.
        /// </summary>
        private readonly int tentativiConnessione= Properties.Settings.Default.TentativiConnessione;
        /// <summary>
        /// Number of "#E#" close requests CloseSocket sends before it stops trying.
        /// </summary>
        private readonly int tentativiChiusuraConnessione = Properties.Settings.Default.TentativiChiusuraConnessione;

        /// <summary>
        /// Shared receive buffer. Each reply is whatever one Receive call returns, at most 1024
        /// bytes, and every request overwrites it.
        /// </summary>
        public byte[] bytes = new byte[1024];
        /// <summary>
        /// Holds the last text shown in a message box.
        /// </summary>
        public string msgString = "";

        //--------------------
        public enum CtrlTypes
        {
            /// <summary>
            /// The values follow the native console control event codes, which is why the numbering
            /// jumps from 2 to 5.
            /// </summary>
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT,
            CTRL_CLOSE_EVENT,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT
        }
        /// <summary>
        /// Signature that SetConsoleCtrlHandler calls back with the kind of control event.
        /// </summary>
        public delegate bool HandlerRoutine(CtrlTypes CtrlType);
        /// <summary>
        /// Set by the control handler, which the system runs on its own thread, and polled by
        /// Main's loop every 500 ms.
        /// </summary>
        private static bool isclosing = false;
        // Kept in a static field so that the delegate handed to native code is never collected.
        private static readonly HandlerRoutine consoleHandler = new HandlerRoutine(ConsoleCtrlCheck);
        /// <summary>
        /// Adds or removes a handler for console control events when Add is true or false.
        /// </summary>
        [DllImport("Kernel32")]
        public static extern bool SetConsoleCtrlHandler(HandlerRoutine Handler, bool Add);
        /// <summary>
        /// Native message box. The calling thread waits until the user closes it, so every error
        /// shown this way pauses the code that raised it.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int MessageBox(IntPtr hWnd, String text, String caption,
            int type);

        /// <summary>
        /// Sets isclosing for each of the five event kinds. Ctrl+C, Ctrl+Break and close also show
        /// a blocking message box. Returning true tells the system the event was handled, so Ctrl+C
        /// and Ctrl+Break do not end the process and Main can close the socket itself.
        /// </summary>
        private static bool ConsoleCtrlCheck(CtrlTypes ctrlType)
        {
            switch (ctrlType)
            {
                case CtrlTypes.CTRL_C_EVENT:
                    isclosing = true;
                    MessageBox(IntPtr.Zero, "Chiusura del programma in corso", "Attention", 0);
                    break;

                case CtrlTypes.CTRL_BREAK_EVENT:
                    isclosing = true;
                    MessageBox(IntPtr.Zero, "Chiusura del programma in corso", "Attention", 0);
                    break;
                case CtrlTypes.CTRL_CLOSE_EVENT:
                    isclosing = true;
                    MessageBox(IntPtr.Zero, "Chiusura del programma in corso", "Attention", 0);
                    break;

                // Logoff and shutdown fall through to the same branch and only print a line, with
                // no message box.
                case CtrlTypes.CTRL_LOGOFF_EVENT:
                case CtrlTypes.CTRL_SHUTDOWN_EVENT:
                    isclosing = true;
                    Console.WriteLine("Chiusura del programma in corso");
                    break;

            }
            return true;
        }
        
        //-----------------------
        public SocketSincrono()
        {
            // The driver program is started before the watcher is set up. If it fails to start,
            // the error is only printed and construction goes on.
            try
            {
                // start the external driver process
                using (Process process = new Process())
                {
                    // With UseShellExecute off, FileName is run directly as an executable, and
                    // CreateNoWindow keeps it from opening a console window.
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.FileName = percorsoDriver;
                    process.StartInfo.CreateNoWindow = true; 
                    // Leaving the using block disposes only the Process object, so the started
                    // program keeps running on its own.
                    process.Start();
                }


            }
            catch (Exception e)
            {
                // log when something fails here
                Console.WriteLine(e.Message);
            }

            // Path must name an existing directory when it is assigned, which is why the folders
            // are created first.
            try
            {
                // ELABORATI is created whether or not the root folder existed, since every result
                // is moved into it.
                if (!Directory.Exists(percorsoDaMonitorare))
                {
                    Directory.CreateDirectory(percorsoDaMonitorare);
                }
                Directory.CreateDirectory(percorsoDaMonitorare+ "ELABORATI\\");
                
                // Watch for changes in LastWrite times.
                Path = percorsoDaMonitorare;
                // A change to LastWrite raises Changed. Created is wired to the same handler, so
                // both a new file and a rewritten one reach OnChanged.
                NotifyFilter = NotifyFilters.LastWrite;

                // Only watch text files.
                Filter = "*.txt";

                // Add event handlers.
                Changed += new FileSystemEventHandler(OnChanged);
                // EnableRaisingEvents stays off here. InitializeSocket turns it on only after a
                // successful handshake, so files dropped before that raise no event.
                Created += new FileSystemEventHandler(OnChanged);
            }
            catch (Exception e)
            {
                // A failure in folder or watcher setup is printed, and the constructor still
                // returns the object.
                Console.WriteLine(e.Message);
            }
        }

        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        public bool InitializeSocket()
        {
            // status stays false unless the server answers "0" to the handshake, and every early
            // exit and catch returns it as it stands.
            bool status = false;
            // Connect a socket to the configured address and port.
            try
            {
                // Get host related information.
                ipHostInfo = Dns.GetHostEntry(Dns.GetHostName());

                // IPAddress.Parse throws FormatException for a malformed setting. The outer catch
                // handles it, shows the message and returns false.
                ipAddr = IPAddress.Parse(ipCashlogy);

                remoteEndPoint = new IPEndPoint(ipAddr, portNumber);

                try {
                    // A throwaway TcpClient connects and is disposed at once, as a reachability
                    // probe before the real socket is made. If the address cannot be reached, the
                    // method ends here with false.
                    using (TcpClient tcpClient = new TcpClient(ipAddr.ToString(), remoteEndPoint.Port))
                    {
                    }
                }
                catch (SocketException)
                {
 

                    // remoteEndPoint already prints as address:port, so the text repeats the
                    // address before it.
                    msgString = "Indirizzo IP "+ipAddr.ToString()+":"+remoteEndPoint.ToString()+" non disponibile." ;
                    MessageBox(IntPtr.Zero, msgString, "Attention", 0);

                    Console.WriteLine("Indirizzo IP non disponibile");
                    return status;
                }

                // Create a socket that will use Tcp protocol
                sender = new Socket(ipAddr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                // Connecting, the handshake loop and the failure message all sit in this try, so
                // any socket error during the handshake also ends in false.
                try
                {
                    // A Socket must be associated with an endpoint using the Connect method
                    sender.Connect(remoteEndPoint);


                    Console.WriteLine("Socket connesso a {0}",
                                sender.RemoteEndPoint.ToString());
                    int count = 0;
                    // Each attempt sends "#I#" and reads one reply. The loop ends when the
                    // attempts run out, or when a "0" reply sets count to int.MaxValue.
                    while (count < tentativiConnessione)
                    {
                        // Encode the data string into a byte array.
                        byte[] msg = Encoding.ASCII.GetBytes("#I#");

                        sender.Send(msg);

                        int msgReceived = sender.Receive(bytes);

                        string dataReceived = Encoding.ASCII.GetString(bytes, 0, msgReceived);

                        // Splitting on "#" and dropping empty entries turns a reply like "#0#"
                        // into ["0"], so the status is the first non-empty field. A zero-byte
                        // reply gives an empty array, and the index below throws into the general
                        // catch.
                        string[] vectorMessage = dataReceived.Split(new string[] { "#" }, 100, StringSplitOptions.RemoveEmptyEntries);
                        
                        switch (vectorMessage[0])
                        {
                            case "0":
                                count = int.MaxValue;
                                status = true;
                                Console.WriteLine("Collegamento a Cashlogy effettuato");
                                // Event raising starts here, so OnChanged can only run once the
                                // socket is connected and the handshake has succeeded.
                                EnableRaisingEvents = true;
                                break;
                            
                            default :
                                // Any other first field counts as a failed attempt. With three
                                // attempts, two other replies followed by "0" succeed on the third
                                // try, while three replies other than "0" leave status false.
                                count++;
                                Console.WriteLine("Risposta del server = {0}, tentativo di collegamento {1}", vectorMessage[0],count);
                                break;
                        }           
                    }

                    // Exhausting the attempts is not an exception, so it gets its own message box
                    // here.
                    if (!status)
                    {
                        msgString = "Problema con il collegamento. Riavviare l'applicazione";
                        MessageBox(IntPtr.Zero, msgString, "Attenzione", 0);
                    }
                    return status;
                }

                catch (ArgumentNullException ane)
                {
                    // Each of these catches shows the exception in a message box and prints it,
                    // then falls through to return false.
                    msgString = "Problema con il socket : ArgumentNullException = " + ane.ToString();
                    MessageBox(IntPtr.Zero, msgString, "Attenzione", 0);
                    Console.WriteLine("Problema con il socket : ArgumentNullException = {0}", ane.ToString());
                }

                catch (SocketException se)
                {
                    msgString = "Problema con il socket : ArgumentNullException = " + se.ToString();
                    MessageBox(IntPtr.Zero, msgString, "Attenzione", 0);

                    Console.WriteLine("Problema con il socket : SocketException = {0}", se.ToString());
                }

                catch (Exception eC)
                {
                    msgString = "Problema con il socket : ArgumentNullException = " + eC.ToString();
                    MessageBox(IntPtr.Zero, msgString, "Attenzione", 0);

                    Console.WriteLine("Problema con il socket : Unexpected exception = {0}", eC.ToString());
                }
                // Reached after any of the inner catches, with status still false.
                return status;
            }
            catch (Exception e)
            {
                // The outer catch covers the host lookup, address parsing and endpoint creation.
                msgString = "Errore generico = " + e.ToString();
                MessageBox(IntPtr.Zero, msgString, "Attenzione", 0);

                Console.WriteLine(e.ToString());
            }
            return status;
        }

        /// <summary>
        /// Sends "#E#" up to tentativiChiusuraConnessione times until the server answers "0". Only
        /// then is the socket shut down and closed, so if every attempt gets another answer the
        /// socket stays open.
        /// </summary>
        public void CloseSocket()
        {
            try
            {
                int count = 0;
                while (count < tentativiChiusuraConnessione)
                {
                    // Needs a connected sender. A null or closed socket throws here, and the
                    // exception is handled by the catches below.
                    Console.WriteLine("Richiesta chiusura socket a  {0}",
                                    sender.RemoteEndPoint.ToString());
                    byte[] msg = Encoding.ASCII.GetBytes("#E#");

                    sender.Send(msg);

                    int msgReceived = sender.Receive(bytes);

                    string dataReceived = Encoding.ASCII.GetString(bytes, 0, msgReceived);

                    // Parsed the same way as in the handshake, so the answer code is the first
                    // non-empty field between '#' signs.
                    string[] vectorMessage = dataReceived.Split(new string[] { "#" }, 100, StringSplitOptions.RemoveEmptyEntries);

                    switch (vectorMessage[0])
                    {
                        case "0":
                            count = int.MaxValue;
                            // Shutdown stops traffic in both directions before Close releases the
                            // socket. Setting count to int.MaxValue first makes this the last pass
                            // of the loop.
                            sender.Shutdown(SocketShutdown.Both);

                            sender.Close();
                            Console.WriteLine("Collegamento a Cashlogy chiuso");
                            break;

                        default:
                            count++;
                            Console.WriteLine("Risposta del server = {0}, tentativo di chiusura collegamento {1}", vectorMessage[0], count);
                            break;
                    }
                }
            }

            catch (ArgumentNullException ane)
            {
                msgString = "Problema con il socket : ArgumentNullException = " + ane.ToString();
                MessageBox(IntPtr.Zero, msgString, "Attenzione", 0);
                Console.WriteLine("Problema con il socket : ArgumentNullException = {0}", ane.ToString());
            }

            catch (SocketException se)
            {
                msgString = "Problema con il socket : ArgumentNullException = " + se.ToString();
                MessageBox(IntPtr.Zero, msgString, "Attenzione", 0);

                Console.WriteLine("Problema con il socket : SocketException = {0}", se.ToString());
            }

            catch (Exception eC)
            {
                msgString = "Problema con il socket : ArgumentNullException = " + eC.ToString();
                MessageBox(IntPtr.Zero, msgString, "Attenzione", 0);

                Console.WriteLine("Problema con il socket : Unexpected exception = {0}", eC.ToString());
            }
            // Waits for a key no matter how the closing went, so after a control event Main
            // returns only once a key is pressed.
            Console.ReadKey();
        }

        /// <summary>
        /// Gives 17 digits: a four-digit year, then month, day, 24-hour hour, minutes, seconds and
        /// milliseconds, each zero-padded.
        /// </summary>
        private string GetTimestamp(DateTime value)
        {
            return value.ToString("yyyyMMddHHmmssfff");
        }


        /// <summary>
        /// Sends "#G#" followed by line exactly as given, and only prints the reply. Nothing is
        /// parsed or returned, so a failure shows up only as a message box and console output.
        /// </summary>
        public void OpenBackoffice(string line)
        {
            try
            {

                Console.WriteLine("Richiesta di apertura BackOffice a  {0}",
                                sender.RemoteEndPoint.ToString());

                Console.WriteLine("Stringa di connessione inviata : #G#" + line);
                // ASCII encoding turns any non-ASCII character in line into '?'.
                byte[] msg = Encoding.ASCII.GetBytes("#G#" + line);

                sender.Send(msg);

                int msgReceived = sender.Receive(bytes);

                string dataReceived = Encoding.ASCII.GetString(bytes, 0, msgReceived);

                Console.WriteLine("Risposta del server = {0}", dataReceived);
            }

            catch (ArgumentNullException ane)
            {
                msgString = "Problema con il socket : ArgumentNullException = " + ane.ToString();
                MessageBox(IntPtr.Zero, msgString, "Attenzione", 0);
                Console.WriteLine("Problema con il socket : ArgumentNullException = {0}", ane.ToString());
            }

            catch (SocketException se)
            {
                msgString = "Problema con il socket : ArgumentNullException = " + se.ToString();
                MessageBox(IntPtr.Zero, msgString, "Attenzione", 0);

                Console.WriteLine("Problema con il socket : SocketException = {0}", se.ToString());
            }

            catch (Exception eC)
            {
                msgString = "Problema con il socket : ArgumentNullException = " + eC.ToString();
                MessageBox(IntPtr.Zero, msgString, "Attenzione", 0);

                Console.WriteLine("Problema con il socket : Unexpected exception = {0}", eC.ToString());
            }
        }

        /// <summary>
        /// Sends "#!#" on the shared socket and only prints the reply. Like OpenBackoffice, it
        /// returns nothing to its caller.
        /// </summary>
        public void CancellaTransazione()
        {
            try
            {
                Console.WriteLine("Richiesta di cancellazione transazione a  {0}", sender.RemoteEndPoint.ToString());

                byte[] msg = Encoding.ASCII.GetBytes("#!#");

                sender.Send(msg);

                int msgReceived = sender.Receive(bytes);

                string dataReceived = Encoding.ASCII.GetString(bytes, 0, msgReceived);

                Console.WriteLine("Risposta del server = {0}", dataReceived);
            }

            catch (ArgumentNullException ane)
            {
                msgString = "Problema con il socket : ArgumentNullException = " + ane.ToString();
                MessageBox(IntPtr.Zero, msgString, "Attenzione", 0);
                Console.WriteLine("Problema con il socket : ArgumentNullException = {0}", ane.ToString());
            }

            catch (SocketException se)
            {
                msgString = "Problema con il socket : ArgumentNullException = " + se.ToString();
                MessageBox(IntPtr.Zero, msgString, "Attenzione", 0);

                Console.WriteLine("Problema con il socket : SocketException = {0}", se.ToString());
            }

            catch (Exception eC)
            {
                msgString = "Problema con il socket : ArgumentNullException = " + eC.ToString();
                MessageBox(IntPtr.Zero, msgString, "Attenzione", 0);

                Console.WriteLine("Problema con il socket : Unexpected exception = {0}", eC.ToString());
            }
        }


        /// <summary>
        /// Sends the amount as "#P#&lt;amount&gt;#0#0#0" and maps the reply to a ';'-separated
        /// string for OnChanged: "0;" for success or a level warning, "2;" for a cancel, "1;" for
        /// failures and exceptions, and "1;&lt;a&gt;;&lt;b&gt;" when an error reply carries two
        /// more values.
        /// </summary>
        public string Prelievo(double importo)
        {
            try
            {

                Console.WriteLine("Richiesta di prelievo inviato a  {0}",
                                sender.RemoteEndPoint.ToString());

                // importo.ToString() uses the current culture, so the decimal separator follows
                // the machine settings. For example, 12.5 may be sent as "12,5".
                byte[] msg = Encoding.ASCII.GetBytes("#P#" + importo.ToString() + "#0#0#0");

                sender.Send(msg);

                int msgReceived = sender.Receive(bytes);

                string dataReceived = Encoding.ASCII.GetString(bytes, 0, msgReceived);

                // A reply "#ER:GENERIC#1500#300#" splits into ["ER:GENERIC","1500","300"], which
                // the switch below reads by position.
                string[] vectorMessage = dataReceived.Split(new string[] { "#" }, 100, StringSplitOptions.RemoveEmptyEntries);


                Console.WriteLine("Risposta del server = {0}", dataReceived);

                switch (vectorMessage[0])
                {
                    case "0":
                        //Transazione OK
                        return "0;"; 

                    // A level warning counts as success and gives the same "0;" as a clean result,
                    // so OnChanged cannot tell the two apart.
                    case "WR:LEVEL":
                        //Prelievo Ok con alcuni cassetti prossimi allo svuotamento
                        Console.WriteLine("Attenzione ai livelli delle monete/banconote, importo non completamente erogato {0}", vectorMessage[0]);
                        return "0;"; 
                   
                    case "WR:CANCEL":
                        //Transazione Cancellata
                        Console.WriteLine("Cancellazione prelievo richiesta,  {0}", vectorMessage[0]);
                        return "2;"; 

                    case "ER:GENERIC":
                        // For ER:GENERIC the second field decides the result. "0" gives plain
                        // "1;", while any other value passes fields 1 and 2 back. A reply without
                        // these fields throws IndexOutOfRangeException, which the general catch
                        // turns into "1;".
                        switch(vectorMessage[1])
                        {
                            case "0":
                                //Errore di comunicazione
                                Console.WriteLine("Collegamento Sospeso,  {0}", vectorMessage[0]);
                                return "1;";
                            
                            default:
                                // Both branches return the same string. The third field only
                                // changes what is printed.
                                if(vectorMessage[2]=="0")
                                {
                                    //Mancato resto per mancanza di monete
                                    Console.WriteLine("Mancato resto,  {0}", vectorMessage[0]);
                                    return "1;" + vectorMessage[1] + ";" + vectorMessage[2];

                                }
                                else
                                {
                                    //resto parziale
                                    Console.WriteLine("Erogato resto parziale di ,  {0}", vectorMessage[2]);
                                    return "1;" + vectorMessage[1] + ";" + vectorMessage[2];
                                }
                                
        
                        }

                    // Any status not listed, including an unknown first field, gives "1;".
                    default:
                        //Errore generico
                        Console.WriteLine("Errore generico: {0}", vectorMessage[0]);
                        return "1;";
                }
            }

            catch (ArgumentNullException ane)
            {
                msgString = "Problema con il socket : ArgumentNullException = " + ane.ToString();
                MessageBox(IntPtr.Zero, msgString, "Attenzione", 0);
                Console.WriteLine("Problema con il socket : ArgumentNullException = {0}", ane.ToString());
                // Every exception path returns "1;", the same code as a server error, so OnChanged
                // files such a request as .KO.
                return "1;";
            }

            catch (SocketException se)
            {
                msgString = "Problema con il socket : ArgumentNullException = " + se.ToString();
                MessageBox(IntPtr.Zero, msgString, "Attenzione", 0);

                Console.WriteLine("Problema con il socket : SocketException = {0}", se.ToString());
                return "1;";
            }

            catch (Exception eC)
            {
                msgString = "Eccezione generica = " + eC.ToString();
                MessageBox(IntPtr.Zero, msgString, "Attenzione", 0);

                Console.WriteLine("Eccezione generica = {0}", eC.ToString());
                return "1;";
            }

            
        }

        /// <summary>
        /// Sends the amount inside a fixed '#'-separated template and maps the reply to codes 0 to
        /// 6, each handled by its own case in OnChanged. Code 0 is success, 1 a level warning, 2 a
        /// cancel, 3 ER:GENERIC with "0", 4 and 5 ER:GENERIC with values whose third field is "0"
        /// or not, and 6 any other reply or an exception.
        /// </summary>
        public string Pagamento(double importo)
        {
            try
            {

                Console.WriteLine("Richiesta di pagamento inviato a  {0}",
                                sender.RemoteEndPoint.ToString());

                // Only the amount varies in the request. Like Prelievo, it is formatted with the
                // current culture.
                byte[] msg = Encoding.ASCII.GetBytes("#C#1#1#" + importo.ToString() + "#0#100#100#0#0#1#1#1#");

                sender.Send(msg);

                int msgReceived = sender.Receive(bytes);

                string dataReceived = Encoding.ASCII.GetString(bytes, 0, msgReceived);

                // The same positional parsing as in Prelievo. A reply of "0" alone yields ["0"],
                // and ER:GENERIC replies need at least three fields.
                string[] vectorMessage = dataReceived.Split(new string[] { "#" }, 100, StringSplitOptions.RemoveEmptyEntries);

                Console.WriteLine("Risposta del server = {0}", dataReceived);

                switch (vectorMessage[0])
                {
                    case "0":
                        //Pagamento Ok
                        Console.WriteLine("Pagamento Completato");
                        return "0;";
                    // Unlike Prelievo, a level warning gets its own code "1;", so OnChanged can
                    // add a warning line to the result file.
                    case "WR:LEVEL":
                        //Pagamento Ok con alcuni cassetti prossimi allo svuotamento
                        Console.WriteLine("Attenzione ai livelli delle monete/banconote,  {0}", vectorMessage[0]);
                        return "1;";  
                    case "WR:CANCEL":
                        //Transazione Cancellata
                        Console.WriteLine("Cancellazione pagamento richiesta,  {0}", vectorMessage[0]);
                        return "2;";

                    case "ER:GENERIC":
                        switch(vectorMessage[1])
                        {
                            case "0":
                                //Errore di comunicazione
                                Console.WriteLine("Collegamento Sospeso,  {0}", vectorMessage[0]);
                                return "3;";
                           default:
                                // Codes 4 and 5 both carry fields 1 and 2 after the code, for
                                // example "4;1500;0", which OnChanged uses to compute the amount
                                // not paid out.
                                if(vectorMessage[2]=="0")
                                {
                                    //Mancato resto per mancanza di monete
                                    Console.WriteLine("Mancato resto,  {0}", vectorMessage[0]);
                                    return "4;" + vectorMessage[1] + ";" + vectorMessage[2];
                                }
                                else
                                {
                                    //resto parziale
                                    Console.WriteLine("Erogato resto parziale di ,  {0}", vectorMessage[2]);
                                    return "5;" + vectorMessage[1] + ";" + vectorMessage[2];
                                }
                        }

                    // Any unlisted first field gives "6;", the same code as every exception below.
                    default:
                        //Errore generico
                        Console.WriteLine("Errore generico: {0}", vectorMessage[0]);
                        return "6;";
                }
            }

            catch (ArgumentNullException ane)
            {
                msgString = "Problema con il socket : ArgumentNullException = " + ane.ToString();
                MessageBox(IntPtr.Zero, msgString, "Attenzione", 0);
                Console.WriteLine("Problema con il socket : ArgumentNullException = {0}", ane.ToString());
                // Exceptions return "6;", so OnChanged writes the generic error line and files the
                // request as .KO.
                return "6;";
            }

            catch (SocketException se)
            {
                msgString = "Problema con il socket : ArgumentNullException = " + se.ToString();
                MessageBox(IntPtr.Zero, msgString, "Attenzione", 0);

                Console.WriteLine("Problema con il socket : SocketException = {0}", se.ToString());
                return "6;";
            }

            catch (Exception eC)
            {
                msgString = "Eccezione generica = " + eC.ToString();
                MessageBox(IntPtr.Zero, msgString, "Attenzione", 0);

                Console.WriteLine("Eccezione generica = {0}", eC.ToString());
                return "6;";
            }

        }

        // Define the event handlers.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void OnChanged(object source, FileSystemEventArgs e)
        {
            // The Synchronized option above locks the instance for each call, so events that
            // arrive together are handled one after another and never share the socket or buffer
            // at the same time.
            try
            {
                string requestLine = "";
                string destFile = "";
                string destName = "";

                // Only the first line is read. For a withdrawal or payment it must be an amount
                // that Double.Parse accepts in the current culture, and an empty file gives null.
                StreamReader sr = File.OpenText(e.FullPath);

                //read the amount from the file
                requestLine = sr.ReadLine();

                // The reader is closed before CreateText reopens the same path below, so the two
                // never hold the file at once.
                sr.Close();
                sr.Dispose();

                Console.WriteLine(requestLine);

                Console.WriteLine(String.Format("File: {0} {1}", e.FullPath, e.ChangeType));

                Console.WriteLine(source.ToString());

                // Matching is on the exact, case-sensitive name. "backoffice.txt" and
                // "prelievo.txt" have their own cases, and every other .txt file that reaches
                // here, such as "PRELIEVO.txt" or "12.txt", is treated as a payment.
                switch (e.Name)
                {
                    case "backoffice.txt":
                        //open backoffice
                        requestLine = "1#1#1#1#1#1#1#1#1#1#1#1#1#1#";
                        OpenBackoffice(requestLine);
                        // The back-office file is deleted rather than moved, so nothing of it
                        // appears in ELABORATI.
                        File.Delete(e.FullPath);

                        break;

                    case "prelievo.txt":
                        //do withdrawal and move resulting file
                        if (requestLine == null) { break; }

                        // CreateText truncates the request file, so the amount must already be in
                        // requestLine. The file then becomes the result file and is written with any
                        // warning text.
                        using (System.IO.StreamWriter stream = System.IO.File.CreateText(e.FullPath))
                        {
                            // Double.Parse throws on non-numeric text. By then CreateText has
                            // already emptied the file, so the outer catch prints the message and
                            // the empty file stays in place.
                            string returnValue = Prelievo(Double.Parse(requestLine));
                            Console.WriteLine(returnValue);

                            // "1;1500;300" splits into ["1","1500","300"], and "0;" splits into
                            // ["0"].
                            string[] vectorMessage = returnValue.Split(new string[] { ";" }, 100, StringSplitOptions.RemoveEmptyEntries);

                            switch (vectorMessage[0])
                            {
                                // Only code "0" moves the withdrawal file to .OK. Codes 1 and 2
                                // carry no value fields, so a cancel ("2;") goes to .KO below.
                                case "0":
                                    //Prelievo Ok
                                    destFile = e.FullPath.Replace(".txt", ".OK").Replace(".TXT",".OK");
                                    destName = e.Name.Replace(".txt", ".OK").Replace(".TXT", ".OK");
                                    Console.WriteLine("Ok, prelievo effettuato");
                                    // A successful withdrawal leaves only an empty line in its
                                    // result file.
                                    stream.WriteLine("");
                                    break;
                                case "2" when vectorMessage.Length > 2:
                                    //Prelievo non completo
                                    Console.WriteLine("ATTENZIONE : prelievo NON completo");
                                    destFile = e.FullPath.Replace(".txt", ".OK").Replace(".TXT", ".KO");
                                    destName = e.Name.Replace(".txt", ".OK").Replace(".TXT", ".KO");
                                    // For example, fields 1500 and 300 with a request of 1000 give
                                    // (1500 − 1000 − 300) / 100 = 2, written as 2 Euro.
                                    double shortfall = (Convert.ToDouble(vectorMessage[1]) - Convert.ToDouble(requestLine) - Convert.ToDouble(vectorMessage[2])) / 100;
                                    stream.WriteLine("Attenzione, mancano da erogare " + shortfall.ToString() + " Euro");
                                    break;
                                // Every other code, including "1;" with or without values and a
                                // plain "2;", shows a blocking message box and gives a .KO name.
                                default:
                                    //Prelievo non effettuato
                                    msgString = "ATTENZIONE : Prelievo non effettuato ";
                                    MessageBox(IntPtr.Zero, msgString, "Attenzione", 0);


                                    Console.WriteLine("KO, prelievo non effettuato");
                                    destFile = e.FullPath.Replace(".txt", ".KO").Replace(".TXT", ".KO");
                                    destName = e.Name.Replace(".txt", ".KO").Replace(".TXT", ".KO");
                                    break;
                            }

                        }

                        //delete the original file
                        System.IO.File.Move(e.FullPath, destFile);
                        System.IO.File.Delete(e.FullPath);

                        // The result file moves under the fixed ELABORATI subfolder of the watched
                        // path, keeping its .OK or .KO name.
                        string destinazione = percorsoDaMonitorare + @"ELABORATI\";
                        string destFilefinale = destinazione + destName;


                        Console.WriteLine("Spostamento file " + e.Name + " in " + destFilefinale);
                        // The name is fixed, so the result of an earlier withdrawal is replaced.
                        System.IO.File.Delete(destFilefinale);
                        // File.Move fails when the target already exists, so it relies on the
                        // delete just before it.
                        System.IO.File.Move(destFile, destFilefinale);

                        Console.WriteLine(destFilefinale);
                        break;

                    // Any other .txt name is handled as a payment request.
                    default:
                        //do payment and move resulting file
                        string timeStamp = GetTimestamp(DateTime.Now);
                        Console.WriteLine("Timestamp = " + timeStamp);

                        // With an empty file no payment is sent, and the file goes straight to .KO
                        // in the else branch.
                        if (requestLine != null)
                        {
                            using (System.IO.StreamWriter stream = System.IO.File.CreateText(e.FullPath))
                            {
                                // As with withdrawals, CreateText has already emptied the file. A
                                // bad amount makes Parse throw, and the empty file is left in
                                // place after the outer catch.
                                string returnValue = Pagamento(Double.Parse(requestLine));
                                Console.WriteLine(returnValue);

                                string[] vectorMessage = returnValue.Split(new string[] { ";" }, 100, StringSplitOptions.RemoveEmptyEntries);

                                // Each code from Pagamento has a case here: codes 0, 1, 4 and 5
                                // give an .OK name, and codes 2, 3 and 6 give a .KO name.
                                switch (vectorMessage[0])
                                {
                                    case "0":
                                        //Pagamento Ok
                                        destFile = e.FullPath.Replace(".txt", ".OK").Replace(".TXT", ".OK");
                                        destName = e.Name.Replace(".txt", ".OK").Replace(".TXT", ".OK");
                                        break;
                                    case "1":
                                        //Pagamento Ok con alcuni cassetti prossimi allo svuotamento
                                        stream.WriteLine("Attenzione al livello delle banconote.");
                                        destFile = e.FullPath.Replace(".txt", ".OK").Replace(".TXT", ".OK");
                                        destName = e.Name.Replace(".txt", ".OK").Replace(".TXT", ".OK");
                                        break;
                                    case "2":
                                        //Pagamento Cancellato in corso transazione
                                        stream.WriteLine("Cancellazione pagamento.");
                                        destFile = e.FullPath.Replace(".txt", ".KO").Replace(".TXT", ".KO");
                                        destName = e.Name.Replace(".txt", ".KO").Replace(".TXT", ".KO");
                                        break;
                                    case "3":
                                        //Pagamento con errore di comunicazione
                                        stream.WriteLine("Attenzione: collegamento sospeso.");
                                        destFile = e.FullPath.Replace(".txt", ".KO").Replace(".TXT", ".KO");
                                        destName = e.Name.Replace(".txt", ".KO").Replace(".TXT", ".KO");
                                        break;
                                    case "4":
                                        //Pagamento con mancato resto
                                        double noChangeShortfall = (Convert.ToDouble(vectorMessage[1]) - Convert.ToDouble(requestLine) - Convert.ToDouble(vectorMessage[2])) / 100;
                                        stream.WriteLine("Attenzione, mancano da erogare " + noChangeShortfall.ToString() + " Euro");
                                        destFile = e.FullPath.Replace(".txt", ".OK").Replace(".TXT", ".OK");
                                        destName = e.Name.Replace(".txt", ".OK").Replace(".TXT", ".OK");
                                        break;
                                    case "5":
                                        //Pagamento con resto parziale
                                        double partialChangeShortfall = (Convert.ToDouble(vectorMessage[1]) - Convert.ToDouble(requestLine) - Convert.ToDouble(vectorMessage[2])) / 100;
                                        stream.WriteLine("Attenzione, mancano da erogare " + partialChangeShortfall.ToString() + " Euro");
                                        destFile = e.FullPath.Replace(".txt", ".OK").Replace(".TXT", ".OK");
                                        destName = e.Name.Replace(".txt", ".OK").Replace(".TXT", ".OK");
                                        break;
                                    case "6":
                                        //Errore generico
                                        stream.WriteLine("Attenzione  : errore generico.");
                                        destFile = e.FullPath.Replace(".txt", ".KO").Replace(".TXT", ".KO");
                                        destName = e.Name.Replace(".txt", ".KO").Replace(".TXT", ".KO");
                                        break;
                                    default:
                                        break;    
                                }

                                // Closed here, inside the using, so the move below does not find
                                // the file still open for writing.
                                stream.Close();

                                //delete the original file
                                System.IO.File.Move(e.FullPath, destFile);
                                System.IO.File.Delete(e.FullPath);
                            }
                        }
                        else
                        {
                            // The empty request becomes a .KO file with no content written and no
                            // server call.
                            destFile = e.FullPath.Replace(".txt", ".KO").Replace(".TXT", ".KO");
                            destName = e.Name.Replace(".txt", ".KO").Replace(".TXT", ".KO");
                            System.IO.File.Move(e.FullPath, destFile);
                            System.IO.File.Delete(e.FullPath);
                        }

                        // As with withdrawals, the result moves into ELABORATI under the .OK or
                        // .KO name chosen above.
                        string destinazioneP = percorsoDaMonitorare + @"ELABORATI\";
                        string destFilefinaleP = destinazioneP + destName;


                        Console.WriteLine("Spostamento file " + e.Name + " in " + destFilefinaleP);
                        // Every payment request ends up in ELABORATI as either .OK or .KO, replacing
                        // the result of an earlier request with the same name.
                        System.IO.File.Delete(destFilefinaleP);
                        System.IO.File.Move(destFile, destFilefinaleP);

                        Console.WriteLine(destFilefinaleP);
                        break;
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
            }


        }

        /// <summary>
        /// Registers the control handler first, then connects. Returns -1 when the connection or
        /// handshake fails, and 0 after a normal close.
        /// </summary>
        public static int Main(string[] args)
        {
            // Some boilerplate to react to close window event
            SetConsoleCtrlHandler(consoleHandler, true);
           

            // Building the instance starts the driver program and prepares the folders before any
            // connection is tried.
            SocketSincrono socket = new SocketSincrono();

            bool status = socket.InitializeSocket();

            if (status)
            {
                // The main thread only sleeps here, while file requests run on the watcher's event
                // threads until a control event sets the flag.
                while (!isclosing)
                {
                    Thread.Sleep(500);
                }
                // Reached only after the flag is set. The close request goes over the same socket
                // that OnChanged uses.
                socket.CloseSocket();
            }
            else
            {
                // On failure the method returns at once, so CloseSocket and its key wait are
                // skipped.
                return -1;
            }
            return 0; // return value = exit code
        }
    }
}
