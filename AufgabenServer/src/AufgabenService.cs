/*
 * Runs a Windows service that accepts TCP clients, relays framed messages between them and reads a
 * Firebird database. OnStart checks the database connection, loads settings, picks a listen
 * address and starts an accept thread. Each accepted client gets a ServerThread with its own
 * thread, which reads bytes up to the delimiter byte, deserializes the frame and acts on whichever
 * part of the ServerProtokoll is set. Replies go to one client through Sende, to every client in
 * the shared ClientThreads list through the static SendMessage, or, for chat, to the client with
 * the matching user ID. When a client drops, its disconnect event removes it from that list and
 * the remaining clients get the new user list; a timer meanwhile lists matching AUFGABEN rows
 * while clients are connected.
 */
using AufgabenServerLibrary;
using AufgabenServerLibrary.NachrichtenTypen;
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace AufgabenServer
{
    /// <summary>
    /// Most state is static so that the static broadcast helpers called from ServerThread can reach
    /// the client list and settings without a reference to the service instance.
    /// </summary>
    public class AufgabenService : ServiceBase
    {
        /// <summary>
        /// Created and started in OnStart; Run blocks on it and OnStop stops it.
        /// </summary>
        static TcpListener listener = null;
        /// <summary>
        /// Holds every connected ServerThread. The synchronized wrapper makes single Add, Remove
        /// and Clone calls thread-safe, and readers enumerate a Clone so that removals during a
        /// broadcast cannot break their loop.
        /// </summary>
        static ArrayList ClientThreads = ArrayList.Synchronized(new ArrayList());
        /// <summary>
        /// Default only: OnStart replaces it with the configured ServerPort before the port check
        /// reads it.
        /// </summary>
        private static int _port = 8080;
        /// <summary>
        /// Set in OnStart to the best-ranked local IPv4 address unless the configuration names a
        /// host; either way it must be an IP literal, because OnStart passes it to IPAddress.Parse.
        /// </summary>
        private static string _host = "";
        /// <summary>
        /// Next connection number. Only the accept loop reads and increments it, so IDs start at 1
        /// and rise by one per accepted socket.
        /// </summary>
        private static int verbindungsID = 1;
        private static AufgabenServerLibrary.ServerConfig.ServerConfiguration cfg = new AufgabenServerLibrary.ServerConfig.ServerConfiguration();
        /// <summary>
        /// Each client's login version is compared with this to decide which version warning, if
        /// any, the client receives.
        /// </summary>
        public static System.Version ServerProtokollVersion = ServerProtokoll.ProtokollVersion;
        private static string[] commands = { "send", "kick", "stop", "uptime", "help", "list" };
        /// <summary>
        /// Frame terminator: every message on the wire is the UTF-8 serialized object followed by
        /// this single byte, and the receiver splits frames on it. As a value below 128 it encodes
        /// to exactly one byte in UTF-8.
        /// </summary>
        public static byte delimiter = 19;
        /// <summary>
        /// These three defaults hold until LadeEinstellungen overwrites them from the KONFIGURATION
        /// table; a value that is present but not an integer becomes 0.
        /// </summary>
        private int KARUSSELLMUSSAW = 20;
        private int KARUSSELLZEIT = 10;
        private int LIMIT_ABLEHNUNGEN = 5;
        private static List<ServerThread> clientsToDisconnect = new List<ServerThread>();
        private static string FBConnectionString = "";
        private static DateTime serverStarted;
        /// <summary>
        /// Raises KARUSSELL_TIMER_Elapsed on a thread-pool thread once OnStart enables it.
        /// </summary>
        private System.Timers.Timer KARUSSELL_TIMER = new System.Timers.Timer();
        /// <summary>
        /// Accept thread running Run; OnStop aborts it.
        /// </summary>
        private System.Threading.Thread th;
        /// <summary>
        /// Created in InitializeComponent and writes to the Application event log under the source
        /// AufgabenServer.
        /// </summary>
        internal System.Diagnostics.EventLog AufgabenServerEventLog;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Only sets up the event log component; database and network work waits until OnStart.
        /// </summary>
        public AufgabenService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Carries the client and a text to the disconnect handler; the text may hold a {0}
        /// placeholder that OnClientDisconnected fills with the client IP.
        /// </summary>
        private class ClientEventArgs : EventArgs
        {
            private ServerThread _client;
            private string _message;

            public ClientEventArgs(ServerThread client, string message)
            {
                _client = client;
                _message = message;
            }

            public ServerThread Client
            {
                get { return _client; }
            }

            public string Message
            {
                get { return _message; }
            }
        }

        /// <summary>
        /// Wraps one received frame, without its delimiter byte.
        /// </summary>
        private class NachrichtenEventArgs : EventArgs
        {

            private byte[] bytes;

            public NachrichtenEventArgs(byte[] _bytes)
            {
                bytes = _bytes;
            }

            public byte[] Data
            {
                get { return bytes; }
            }
        }

        /// <summary>
        /// One connected client: owns the TcpClient, a dedicated receive thread and the user
        /// identity reported at login. Its fields are public because the service's static helpers
        /// read USER_ID, USER_NAME and the busy flags, and set stop, from other threads.
        /// </summary>
        private class ServerThread
        {
            /// <summary>
            /// Raised when a client is judged gone; the service subscribes before starting the
            /// thread and removes the client from ClientThreads in its handler.
            /// </summary>
            public event ClientEventHandler ClientDisconnected;
            private System.Diagnostics.EventLog ServerThreadEventLog = new System.Diagnostics.EventLog();
            /// <summary>
            /// Set from another thread, by OnStop or by OnClientDisconnected when it runs off the
            /// receive thread, to make Run leave its loop within one 100 ms pass and close the
            /// socket without raising the disconnect event again.
            /// </summary>
            public bool stop = false;

            /// <summary>
            /// Socket.Connected reflects only the last operation, so this also polls: a socket that
            /// reports readable but yields zero bytes on a peek has been closed by the peer.
            /// </summary>
            public bool IsConnected
            {
                get
                {
                    try
                    {
                        if (connection != null && connection.Client != null && connection.Client.Connected)
                        {
                            // Detect if client disconnected
                            if (connection.Client.Poll(0, SelectMode.SelectRead))
                            {
                                // Peek leaves any real data in the socket buffer for Run to read.
                                byte[] buff = new byte[1];
                                if (connection.Client.Receive(buff, SocketFlags.Peek) == 0)
                                {
                                    // Client disconnected
                                    return false;
                                }
                                else
                                {
                                    return true;
                                }
                            }

                            // Not readable means nothing is pending, which still counts as
                            // connected.
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    catch
                    {
                        // Any socket error, including one from an already closed socket, counts as
                        // disconnected.
                        return false;
                    }
                }
            }

            /// <summary>
            /// Created in the constructor but started by the accept loop only after the client has
            /// been added to ClientThreads.
            /// </summary>
            public Thread mainThread;
            /// <summary>
            /// True from the first byte of a frame until the frame is handed to OnMessageArrived;
            /// OnStop waits for this and isSendingData to clear.
            /// </summary>
            public bool isReceivingData = false;
            /// <summary>
            /// Guard so that only one Sende call writes to the stream at a time; see Sende.
            /// </summary>
            public bool isSendingData = false;
            private TcpClient connection = null;

            public IPAddress IP = null;
            /// <summary>
            /// Stays empty, and USER_ID 0, until a login message arrives; VerbundeneUser lists
            /// clients with these defaults as well.
            /// </summary>
            public string USER_NAME = "";
            public string PC_NAME = "";
            public int USER_ID = 0;
            public System.Version ProtokollVersion = new Version(1, 0, 0, 0);
            public int VerbindungsID = 0;
            private bool _connected = true;
            public DateTime verbundenSeit = new DateTime();

            /// <summary>
            /// Needs a connected client, because it reads RemoteEndPoint at once to record the IP;
            /// the receive thread is created here but not started.
            /// </summary>
            public ServerThread(TcpClient connection)
            {
                this.connection = connection;
                IP = ((IPEndPoint)connection.Client.RemoteEndPoint).Address;
                ServerThreadEventLog.Log = "Application";
                ServerThreadEventLog.Source = "AufgabenServerThread";
                ServerThreadEventLog.MachineName = ".";
                // Every Client will run on its own Thread
                mainThread = new Thread(Run);
                verbundenSeit = DateTime.Now;
            }

            /// <summary>
            /// Handles one complete frame on the receive thread: decodes it as UTF-8, deserializes
            /// it and acts on the first non-null part of the ServerProtokoll, checked in the order
            /// task, login, server, settings, user list, chat. A blank frame, such as two
            /// delimiters in a row, is ignored.
            /// </summary>
            protected virtual void OnMessageArrived(NachrichtenEventArgs e)
            {
                // Cleared first so that OnStop does not keep waiting while this message is
                // processed.
                isReceivingData = false;
                string ReceivedString = Encoding.UTF8.GetString(e.Data);

                if (!string.IsNullOrWhiteSpace(ReceivedString))
                {

                    //Nachricht vom client Empfangen

                    object ReceivedObject = NachrichtenSerializer.DeserializeObject(ReceivedString);

                    // Exact type match: any other type, a subclass included, is treated as a
                    // foreign protocol and the client is dropped.
                    if (ReceivedObject.GetType() == typeof(ServerProtokoll))
                    {

                        ServerProtokoll nachrichtenobject = ReceivedObject as ServerProtokoll;

                        // Task messages are logged and relayed unchanged to every connected
                        // client, the sender included.
                        if (nachrichtenobject.aufgabenNachricht != null)
                        {
                            ServerThreadEventLog.WriteEntry("Aufgabe " + nachrichtenobject.aufgabenNachricht.A_NR + " Aktion: " + nachrichtenobject.aufgabenNachricht.NachrichtenTyp, EventLogEntryType.Information, 100);
                            Console.WriteLine("Aufgabe {0} Aktion: {1}", nachrichtenobject.aufgabenNachricht.A_NR, nachrichtenobject.aufgabenNachricht.NachrichtenTyp);
                            AufgabenService.SendMessage(nachrichtenobject);
                        }
                        else if (nachrichtenobject.loginNachricht != null)
                        {
                            #region UserLogin

                            // Login fixes this client's identity; chat routing and the user list
                            // use these values from here on.
                            USER_NAME = nachrichtenobject.loginNachricht.USER_NAME;
                            PC_NAME = nachrichtenobject.loginNachricht.PC_NAME;
                            USER_ID = nachrichtenobject.loginNachricht.USER_ID;
                            ProtokollVersion = nachrichtenobject.loginNachricht.ProtokollVersion;

                            if (ProtokollVersion < ServerProtokollVersion)
                            {
                                ServerProtokoll serverpackage = new ServerProtokoll()
                                {
                                    serverNachricht = new ServerNachricht()
                                    {
                                        _title = "Veraltete Protokollversion der Aufgabenplanung",
                                        _nachricht = "Sie verwenden einen veralteten Clienten der Aufgabenplanung! Sie können diesen wie gewohnt weiter verwenden." + System.Environment.NewLine +
                                            "Bitte beachten Sie, dass ältere Versionen Fehler beim kommunizieren mit dem Aufgabenserver aufweisen können." + System.Environment.NewLine +
                                            "Wir empfehlen Ihnen die Aufgabenplanung zu aktualisieren." + System.Environment.NewLine +
                                            "Ihre angeforderte Protokollversion: " + ProtokollVersion + Environment.NewLine +
                                            "Vom Server verwendete Protokollversion: " + ServerProtokollVersion
                                    }
                                };
                                // Sent only to this client.
                                Sende(serverpackage);
                            }
                            else if (ProtokollVersion > ServerProtokollVersion)
                            {
                                ServerProtokoll serverpackage = new ServerProtokoll()
                                {
                                    serverNachricht = new ServerNachricht()
                                    {
                                        _title = "Veraltete Protokollversion des Aufgabenserver",
                                        _nachricht = "Sie verwenden einen veralteten Aufgabenserver! Sie können diesen wie gewohnt weiter verwenden." + System.Environment.NewLine +
                                            "Bitte beachten Sie, dass ältere Versionen Fehler beim kommunizieren mit dem Aufgabenserver aufweisen können." + System.Environment.NewLine +
                                            "Wir empfehlen Ihnen den Aufgabenserver zu aktualisieren." + System.Environment.NewLine +
                                            "Ihre angeforderte Protokollversion: " + ProtokollVersion + Environment.NewLine +
                                            "Vom Server verwendete Protokollversion: " + ServerProtokollVersion
                                    }
                                };
                                Sende(serverpackage);
                            }

                            Console.WriteLine("{0} hat sich verbunden - PC-NAME: {1} - Protokollversion: {2}", USER_NAME, PC_NAME, ProtokollVersion);
                            ServerLog.WriteLine(USER_NAME + " hat sich verbunden.", ServerLog.LogTyp.INFO);
                            // After each login every client, the new one included, receives the
                            // refreshed name-to-ID list.
                            ServerProtokoll userListeNachricht = new ServerProtokoll()
                            {
                                userVerfügbarNachricht = new UserVerfügbarNachricht()
                                {
                                    VERBUNDENE_USERS = VerbundeneUser()
                                }
                            };

                            AufgabenService.SendMessage(userListeNachricht);

                            #endregion UserLogin
                        }
                        else if (nachrichtenobject.serverNachricht != null)
                        {
                            #region ServerNachricht

                            #endregion ServerNachricht
                        }
                        else if (nachrichtenobject.einstellungsNachricht != null)
                        {
                            #region Einstellungsnachricht

                            Console.WriteLine("Globale Einstellungen geändert");
                            // Settings changes are relayed to all clients unchanged; the server
                            // itself does not apply them.
                            AufgabenService.SendMessage(nachrichtenobject);

                            #endregion Einstellungsnachricht
                        }
                        else if (nachrichtenobject.userVerfügbarNachricht != null)
                        {
                            // A user-list request is answered only to the asker, with the list
                            // filled in by the server.
                            nachrichtenobject.userVerfügbarNachricht.VERBUNDENE_USERS = VerbundeneUser();
                            Console.WriteLine("Abruf der Chatliste");
                            Sende(nachrichtenobject);
                        }
                        else if (nachrichtenobject.chatNachricht != null)
                        {
                            Console.WriteLine("Chatnachricht für (Empfänger: {0} ID: {1}) von (Absender: {2} ID: {3})",
                                nachrichtenobject.chatNachricht.EMPFÄNGER_NAME,
                                nachrichtenobject.chatNachricht.EMPFÄNGER_ID,
                                nachrichtenobject.chatNachricht.ABSENDER_NAME,
                                nachrichtenobject.chatNachricht.ABSENDER_ID);
                            // Routed by recipient ID; see SendeChatNachricht.
                            AufgabenService.SendeChatNachricht(nachrichtenobject);
                        }
                        else
                        {
                            // An unknown part is only reported on the console; the connection
                            // stays open.
                            Console.ForegroundColor = ConsoleColor.Yellow;
                            Console.WriteLine("Nicht unterstützen Nachrichtentyp empfangen. Führen Sie ein Update des Servers durch!");
                        }
                    }
                    else
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("Empfang eines fremden Protokolls!");
                        Console.WriteLine("VERBINDUNGS-ID {0}; IP {1}", VerbindungsID, IP);
                        Console.WriteLine("Trenne Verbindung...");
                        // Drops the sender; since this runs on the receive thread,
                        // OnClientDisconnected ends that thread here.
                        OnClientDisconnected(new ClientEventArgs(this, IP + " Verbindung wurde durch Server getrennt."));

                    }
                }
                // Restores the console colour changed by the warning branches.
                Console.ResetColor();
            }

            /// <summary>
            /// Tears a client down: marks it disconnected, raises ClientDisconnected so the service
            /// removes it and rebroadcasts the user list, then closes the socket. On the client's
            /// own thread it ends that thread with Abort; from any other thread, for example a
            /// broadcast from another client whose write failed, it sets stop and lets Run close
            /// and exit without raising the event again.
            /// </summary>
            protected virtual void OnClientDisconnected(ClientEventArgs e)
            {
                // e.Message is used as a format string, with the IP as {0}.
                Console.WriteLine(e.Message, IP);
                ServerLog.WriteLine(string.Format(e.Message, IP), ServerLog.LogTyp.INFO);
                this._connected = false;
                if (ClientDisconnected != null)
                    ClientDisconnected(this, e);
                connection.Close();
                if (Thread.CurrentThread == mainThread) Thread.CurrentThread.Abort();
                else stop = true;
            }

            /// <summary>
            /// Receive loop: each pass checks the connection, drains every available byte one at a
            /// time into the current frame, hands the frame to OnMessageArrived when the delimiter
            /// arrives, and then sleeps 100 ms. Bytes of a frame split across passes stay in bytes
            /// until the delimiter comes.
            /// </summary>
            private void Run()
            {
                bool running = true;

                List<byte> bytes = new List<byte>();

                while (connection.Connected && running && _connected)
                {
                    // Refreshes the peer-closed check once per pass; a false result ends the loop
                    // after the bytes already available have been read.
                    this._connected = IsConnected;

                    while (connection.Available > 0 && connection.Connected)
                    {
                        isReceivingData = true;

                        byte[] data = new byte[1];

                        // Reading one byte per call finds the delimiter without scanning a buffer,
                        // and bytes after it stay in the socket for the next frame.
                        connection.Client.Receive(data, 0, 1, SocketFlags.None);

                        if (data[0] != AufgabenService.delimiter)
                        {
                            bytes.AddRange(data);
                        }
                        else
                        {
                            // The frame excludes the delimiter; bytes is cleared afterwards so the
                            // next frame starts empty.
                            OnMessageArrived(new NachrichtenEventArgs(bytes.ToArray()));
                            bytes.Clear();
                        }
                    }

                    // stop is checked only here, once per pass, so a stop request takes effect
                    // within about 100 ms plus the time to drain pending bytes.
                    running = !stop;
                    Thread.Sleep(100);
                }

                // A loop that ended without stop means the peer went away, so the disconnect is
                // reported here. When stop was set, the event was already raised or the service is
                // shutting down, so only the socket is closed.
                if (!stop)
                {
                    OnClientDisconnected(new ClientEventArgs(this,
                    "Client {0} hat die Verbindung getrennt."));
                }
                else
                {
                    connection.Close();
                }
            }

            /// <summary>
            /// Writes one frame, the serialized object followed by the delimiter, as UTF-8. Any
            /// thread may call it, for this client alone or as part of a broadcast.
            /// </summary>
            public void Sende(Object nachrichtenObject)
            {
                // Appending the delimiter as a string and re-encoding yields the same single byte,
                // because values below 128 encode to themselves in UTF-8.
                string data = NachrichtenSerializer.SerializeObject(nachrichtenObject) + Encoding.UTF8.GetString(new byte[] { AufgabenService.delimiter });
                Byte[] bytes = Encoding.UTF8.GetBytes(data);

                // The lock makes the test and set of isSendingData one step, so two threads cannot
                // both see it false. A caller that finds it set waits in 300 ms steps while
                // holding the lock, so other callers queue behind it.
                lock (this)
                {
                    while (isSendingData)
                    {
                        Thread.Sleep(300);
                        Console.WriteLine("Warten auf Übetragung...");
                    }
                    isSendingData = true;
                }
               

               
               
                    // The write itself runs outside the lock; isSendingData keeps other writers
                    // out until finally clears it.
                    try
                    {
                        connection.GetStream().Write(bytes, 0, bytes.Length);
                }
                catch (Exception ex)
                {
                    ServerThreadEventLog.WriteEntry("Nachricht konnte nicht an Client gesendet werden " + ex.Message, EventLogEntryType.Error, 101);
                    ServerLog.WriteLine("Nachricht konnte nicht an Client gesendet werden " + ex.Message, ServerLog.LogTyp.FEHLER);
                    // A failed write is treated as a lost client.
                    OnClientDisconnected(new ClientEventArgs(this,
                        "Client {0} hat die Verbindung getrennt."));

                }
                finally
                {
                    // Cleared even after a failure, so waiting callers and OnStop are not held up.
                    isSendingData = false;
                }
                
            }
        }

        /// <summary>
        /// Signature for ClientDisconnected; the sender is the ServerThread.
        /// </summary>
        delegate void ClientEventHandler(object sender, ClientEventArgs e);

        /// <summary>
        /// Reads the KONFIGURATION key/value rows and copies the three recognised keys into the
        /// fields. Other keys are ignored and a missing key keeps the default. On any database
        /// error it logs and rethrows, which makes OnStart fail.
        /// </summary>
        private void LadeEinstellungen()
        {
            using (FbConnection con = new FbConnection(FBConnectionString))
            {
                try
                {
                    con.Open();
                    string query = "SELECT * FROM KONFIGURATION";
                    FbCommand command = new FbCommand(query, con);
                    FbDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        switch (reader["KEY_NAME"].ToString())
                        {
                            case "KARUSSELLMUSSAW":
                                // TryParse writes 0 to the field when the text is not an integer,
                                // so a value such as "zehn" gives 0, not the earlier default.
                                Int32.TryParse(reader["KEY_VALUE"].ToString(), out KARUSSELLMUSSAW);
                                break;

                            case "KARUSSELLZEIT":
                                Int32.TryParse(reader["KEY_VALUE"].ToString(), out KARUSSELLZEIT);
                                break;

                            case "LIMIT_ABLEHNUNGEN":
                                Int32.TryParse(reader["KEY_VALUE"].ToString(), out LIMIT_ABLEHNUNGEN);
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    AufgabenServerEventLog.WriteEntry("Fehler beim laden der Karusselleinstellungen." + Environment.NewLine + "Fehler: " + ex.Message, EventLogEntryType.Error, 1);
                    ServerLog.WriteLine("Fehler beim laden der Karusselleinstellungen." + Environment.NewLine + "Fehler: " + ex.Message, ServerLog.LogTyp.FEHLER);
                    throw;
                }
                finally
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// The order of steps matters: the database must answer before settings are loaded, port
        /// and host must come from the configuration before the port check, and the listener must
        /// be started before the accept thread that blocks on it. Each failure is logged and stops
        /// the start with an exception, except a machine with no usable IPv4 address, which ends
        /// the process.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            FbConnectionStringBuilder connectionstring = new FbConnectionStringBuilder()
            {
                DataSource = cfg.ServerKonfiguration.DbServer,
                Database = cfg.ServerKonfiguration.DbName,
                UserID = cfg.ServerKonfiguration.DbUser,
                Password = cfg.ServerKonfiguration.DbPass
            };


            FBConnectionString = connectionstring.ToString();

            //verbindungstest
            try
            {
                using (FbConnection con = new FbConnection(FBConnectionString))
                {
                    con.Open();
                    con.Close();
                }
            }
            catch (Exception ex)
            {
                // The connection string written to the logs has its password replaced by
                // asterisks.
                string protokollConnectionString = new FbConnectionStringBuilder(FBConnectionString) { Password = "***" }.ToString();
                AufgabenServerEventLog.WriteEntry("Die Verbindung zum Firebird Server ist fehlgeschlagen." + Environment.NewLine +
                    "Fehler: " + ex.Message +
                    Environment.NewLine + "ConnectionString: " + protokollConnectionString, EventLogEntryType.Error, 0);
                ServerLog.WriteLine("Die Verbindung zum Firebird Server ist fehlgeschlagen." + Environment.NewLine +
                    "Fehler: " + ex.Message +
                    Environment.NewLine + "ConnectionString: " + protokollConnectionString, ServerLog.LogTyp.FEHLER);
                // Rethrowing makes the service start fail instead of running without a database.
                throw;
            }
            LadeEinstellungen();

            KARUSSELL_TIMER.Interval = KARUSSELLZEIT * 60000; //Umrechung in Minuten
            // The handler is attached before Enabled is set, so no tick goes unhandled.
            KARUSSELL_TIMER.Elapsed += KARUSSELL_TIMER_Elapsed;

            KARUSSELL_TIMER.Interval = 20000;

            KARUSSELL_TIMER.Enabled = true;

            // Ranked best first, so First below takes the preferred address; see RankIpAddress.
            List<IPAddress> ips = GetIPAddresses().ToList();
            if (ips.Count > 0)
            {
                _host = ips.First().ToString();
            }
            else
            {
                ServerLog.WriteLine("Der Server konnte nicht gestartet werden, da keine IP zur verfügung steht!", ServerLog.LogTyp.FEHLER);
                AufgabenServerEventLog.WriteEntry("Der Server konnte nicht gestartet werden, da keine IP zur verfügung steht!", EventLogEntryType.Error, 0);
                // Ends the whole process with exit code 0 instead of throwing.
                Environment.Exit(0);
            }
            _port = cfg.ServerKonfiguration.ServerPort;
            // A configured host replaces the detected address.
            if (!string.IsNullOrWhiteSpace(cfg.ServerKonfiguration.ServerHost)) _host = cfg.ServerKonfiguration.ServerHost;

            // IsPortAvailable reads _port, so it must run after the configured port has been
            // assigned above.
            if (IsPortAvailable() && HatNetzwerkKarte())
            {
                try
                {
                    IPAddress ip = IPAddress.Parse(_host);
                    listener = new TcpListener(ip, _port);
                    listener.Start();
                }
                catch (Exception)
                {
                    Console.WriteLine("Der Server konnte unter der Adresse {0}:{1} nicht gestartet werden. Prüfen Sie die Einstellungen in der Config.ini Datei.", _host, _port);
                    ServerLog.WriteLine("Der Server konnte nicht auf der Adresse " + _host + ":" + _port + " gestartet werden", ServerLog.LogTyp.FEHLER);
                    AufgabenServerEventLog.WriteEntry("Der Server konnte unter der Adresse " + _host + ":" + _port + " nicht gestartet werden. Prüfen Sie die Einstellungen in der Config.ini Datei.", EventLogEntryType.Error, 1);
                    // Rethrown after logging so that the service reports a failed start.
                    throw;
                }
                // The accept loop runs on its own thread because OnStart has to return for the
                // service to count as started.
                th = new System.Threading.Thread(this.Run);
                th.Start();

                serverStarted = DateTime.Now;
                Console.WriteLine("{0} - Der Server wurde gestartet und ist unter folgender Adresse erreichbar {1}:{2}", serverStarted, _host, _port);
                AufgabenServerEventLog.WriteEntry(serverStarted + " - Der Server wurde gestartet und ist unter folgender Adresse erreichbar " + _host + ":" + _port, EventLogEntryType.Information, 0);
                ServerLog.WriteLine("Der Server wurde auf der Adresse " + _host + ":" + _port + " gestartet", ServerLog.LogTyp.INFO);
            }
            else
            {
                // Reached when any listener on this machine already uses the port or no network
                // interface is up.
                string fehler = "Der Server konnte nicht auf der Adresse " + _host + ":" + _port + " gestartet werden";
                ServerLog.WriteLine(fehler, ServerLog.LogTyp.FEHLER);
                throw new InvalidOperationException(fehler);
            }
        }

        /// <summary>
        /// Runs on a timer thread. While at least one client is connected, it reads A_NR of every
        /// AUFGABEN row with KARUSSEL_AUFGABE '1', AUFGABE_AN_G_ODER_U 'G' and BEARBEITET_USERID 0
        /// and writes each to the console; with no clients it does nothing.
        /// </summary>
        private void KARUSSELL_TIMER_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (ClientThreads.Count > 0)
            {
               
                DataTable dtAufgaben = new DataTable();
                using (FbConnection con = new FbConnection(FBConnectionString))
                {
                    con.Open();
                    string query = "SELECT A_NR FROM AUFGABEN WHERE KARUSSEL_AUFGABE = '1' AND AUFGABE_AN_G_ODER_U = 'G' AND BEARBEITET_USERID = 0";
                    FbCommand command = new FbCommand(query, con);
                    FbDataAdapter sqlda = new FbDataAdapter(command);
                    sqlda.Fill(dtAufgaben);
                    con.Close();
                }
                foreach (DataRow dr in dtAufgaben.Rows)
                {
                    Console.WriteLine(dr["A_NR"]);
                }
            }
        }

        /// <summary>
        /// Console mode used by Program: starts, waits for Enter, then stops, using the same code
        /// paths as the service.
        /// </summary>
        internal void TestStartupAndStop(string[] args)
        {
            this.OnStart(args);
            Console.ReadLine();
            this.OnStop();
        }



        /// <summary>
        /// Accept loop on the thread started by OnStart; it has no exit condition and ends when
        /// OnStop aborts the thread.
        /// </summary>
        public void Run()
        {
            while (true)
            {
                // Blocks until a client connects.
                TcpClient client = listener.AcceptTcpClient();

                // Wait for user to connect

                ServerThread ClientThread = new ServerThread(client);
                // IDs are handed out only on this thread, so they are unique without locking.
                ClientThread.VerbindungsID = verbindungsID;
                verbindungsID = verbindungsID + 1;
                AufgabenServerEventLog.WriteEntry(ClientThread.IP + " hat eine Verbindung aufgebaut", EventLogEntryType.Information, 200);
                // Subscribing before the thread starts means a disconnect detected at once still
                // reaches the handler.
                ClientThread.ClientDisconnected +=
                    new ClientEventHandler(ClientThread_ClientDisconnected);

                // Added before the thread starts, so the client's own login broadcast already
                // includes it.
                ClientThreads.Add(ClientThread);
                ClientThread.mainThread.Start();
            }
        }

        /// <summary>
        /// Runs on whichever thread detected the disconnect; removes the client, then sends the
        /// reduced user list to everyone left.
        /// </summary>
        void ClientThread_ClientDisconnected(object sender, ClientEventArgs e)
        {
            AufgabenServerEventLog.WriteEntry(e.Client.IP + " hat die Verbindung getrennt", EventLogEntryType.Information, 201);
            ClientThreads.Remove(e.Client);
            ServerProtokoll userListeNachricht = new ServerProtokoll()
            {
                userVerfügbarNachricht = new UserVerfügbarNachricht()
                {
                    VERBUNDENE_USERS = VerbundeneUser()
                }
            };
            SendMessage(userListeNachricht);
        }

        /// <summary>
        /// Collects IPv4 unicast addresses of interfaces that are up, skipping loopback and
        /// duplicates, and returns them best first by RankIpAddress. OrderByDescending is stable,
        /// so equal scores keep interface order.
        /// </summary>
        IEnumerable<IPAddress> GetIPAddresses()
        {
            List<IPAddress> ips = new List<IPAddress>();
            var concernedNICs =
            from nic in NetworkInterface.GetAllNetworkInterfaces()
            where nic.OperationalStatus == OperationalStatus.Up
            select nic;

            foreach (var nic in concernedNICs)
            {
                var ipProps = nic.GetIPProperties();
                foreach (var ip in ipProps.UnicastAddresses)
                {
                    if (ip.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                        continue;
                    if (IPAddress.IsLoopback(ip.Address))
                        continue;
                    if (!ips.Contains(ip.Address))
                        ips.Add(ip.Address);
                }
            }

            return ips
         .OrderByDescending(ip => RankIpAddress(ip)).ToList();
        }

        private int RankIpAddress(IPAddress addr)
        {
            var score = 1000;
            if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                score += 100;
            }
            if (addr.ToString().StartsWith("10."))
            {
                score += 100;
            }
            if (addr.ToString().StartsWith("172.30."))
            {
                score += 100;
            }
            if (addr.ToString().StartsWith("192.168.1."))
            {
                score += 100;
            }
            if (addr.ToString().StartsWith("169."))
            {
                score = 0;
            }
            return score;
        }

        /// <summary>
        /// Stops accepting first, then asks every client to stop and waits, in 1 s steps, until
        /// each is neither sending nor receiving. It does not wait for the client threads to end;
        /// each closes its own socket when its loop next checks stop.
        /// </summary>
        protected override void OnStop()
        {
            if (th != null && th.IsAlive) th.Abort();

            listener.Stop();

            // Iterates a copy, since clients may leave the shared list while this runs.
            foreach (ServerThread ct in (ArrayList)ClientThreads.Clone())
            {
                Console.WriteLine("Trenne Verbindung: {0} - {1}", ct.IP, ct.USER_NAME);
                ct.stop = true;
                while (ct.isSendingData || ct.isReceivingData) Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Returns false when any active TCP listener on this machine, on any address, already uses
        /// _port.
        /// </summary>
        private static bool IsPortAvailable()
        {
            // Evaluate current system tcp connections.
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] tcpConnInfoArray = ipGlobalProperties.GetActiveTcpListeners();
            foreach (IPEndPoint tcpi in tcpConnInfoArray)
            {
                if (tcpi.Port == _port)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when at least one network interface is up, not counting loopback and tunnel
        /// interfaces.
        /// </summary>
        private static bool HatNetzwerkKarte()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// Maps user name to user ID for each listed client; with duplicate names the first client
        /// in the list wins. Clients that have not logged in yet appear under the empty name with
        /// ID 0.
        /// </summary>
        static public Dictionary<string, int> VerbundeneUser()
        {
            Dictionary<string, int> Verbunden = new Dictionary<string, int>();
            ArrayList ar = (ArrayList)ClientThreads.Clone();

            foreach (ServerThread _clientThread in ar)
            {
                if (!Verbunden.ContainsKey(_clientThread.USER_NAME))
                    Verbunden.Add(_clientThread.USER_NAME, _clientThread.USER_ID);
            }
            return Verbunden;
        }

        static public void SendeChatNachricht(ServerProtokoll nachrichtenobject)
        {
            // Matches on recipient ID over a copy of the client list.
            var empfänger = (((ArrayList)ClientThreads.Clone()).Cast<ServerThread>().Where(st =>
                st.USER_ID == nachrichtenobject.chatNachricht.EMPFÄNGER_ID));

            // Delivers only when exactly one client has that ID; with none, or several such as the
            // same user connected twice, the message is dropped with a console note.
            if (empfänger.Count() == 1)
            {
                empfänger.First().Sende(nachrichtenobject);
            }
            else
            {
                Console.WriteLine("Empfänger nicht gefunden.");
            }
        }

        /// <summary>
        /// Sends to every listed client, the sender included. It iterates a copy because a failed
        /// Sende raises the disconnect event, which removes that client from ClientThreads in the
        /// middle of the loop.
        /// </summary>
        static public void SendMessage(object nachrichtenObject)
        {
            ArrayList ar = (ArrayList)ClientThreads.Clone();

            foreach (ServerThread _clientThread in ar)
            {
                _clientThread.Sende(nachrichtenObject);
            }
        }

        /// <summary>
        /// Disposes the designer container when present, then the base service.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.AufgabenServerEventLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.AufgabenServerEventLog)).BeginInit();
            // 
            // AufgabenServerEventLog
            // 
            this.AufgabenServerEventLog.Log = "Application";
            this.AufgabenServerEventLog.Source = "AufgabenServer";
            // 
            // AufgabenService
            // 
            this.ServiceName = "Service1";
            ((System.ComponentModel.ISupportInitialize)(this.AufgabenServerEventLog)).EndInit();
        }
        #endregion
    }
}
