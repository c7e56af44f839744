/*
 * Test harness that runs the built server as a separate mono-service process. Each process gets a
 * private temporary copy of the test output directory with its own port, HOME, lock file and
 * event-log folder. The constructor copies the files, picks a port, rewrites Config.ini, starts
 * the process and waits for the startup message. The process output, log file and event log are
 * then read through properties. Stoppe sends SIGTERM, and Dispose stops the process, kills it if
 * needed and deletes the folder. Client frames each message as Base64 text in UTF-8 followed by
 * AufgabenService.delimiter, and reads byte by byte until that delimiter.
 */
using AufgabenServer;
using AufgabenServerLibrary;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace AufgabenServerTests
{
    /// <summary>
    /// Startet eine Kopie des gebauten AufgabenServer.exe mit mono-service, wie ein Benutzer es tut.
    /// </summary>
    sealed class LaufenderServer : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps servers in different tests from sharing config, lock
        /// file or logs.
        /// </summary>
        public readonly string Ordner = Path.Combine(Path.GetTempPath(), "aufgabenserver-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        private readonly Process prozess;
        private readonly StringBuilder ausgabe = new StringBuilder();

        /// <summary>
        /// A port of 0 means a free one is picked. A nonzero port is used as given, which lets a
        /// test hand in a port that is already occupied.
        /// </summary>
        public LaufenderServer(string dbPass = null, int port = 0)
        {
            Directory.CreateDirectory(Ordner);
            // Only top-level files are copied, so later Config.ini edits never touch the shared
            // output directory.
            foreach (string datei in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(datei, Path.Combine(Ordner, Path.GetFileName(datei)));

            // Binding port 0 makes the operating system choose a free port. The listener is
            // stopped before the server starts so that the server can bind that port.
            TcpListener frei = new TcpListener(IPAddress.Loopback, 0);
            frei.Start();
            Port = port != 0 ? port : ((IPEndPoint)frei.LocalEndpoint).Port;
            frei.Stop();

            string ini = Path.Combine(Ordner, "Config.ini");
            // Regex '.' does not match a newline, so only the rest of the ServerPort line is
            // replaced. If Config.ini has no such key, the text stays unchanged.
            string text = Regex.Replace(File.ReadAllText(ini), "ServerPort=.*", "ServerPort=" + Port);
            // With null the configured password stays. A test passes a wrong one to make the
            // database login fail.
            if (dbPass != null) text = Regex.Replace(text, "DbPass=.*", "DbPass=" + dbPass);
            File.WriteAllText(ini, text);

            // --no-daemon keeps mono-service in the foreground, so its output can be captured and
            // HasExited follows the service. -l places the lock file, which Stoppe reads the PID
            // from, in the private folder.
            ProcessStartInfo psi = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(Ordner, "lock") + " AufgabenServer.exe")
            {
                WorkingDirectory = Ordner,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // HOME and MONO_EVENTLOG_TYPE send user data and Mono's local event log into the
            // private folder, where the EventLog property reads them.
            psi.EnvironmentVariables["HOME"] = Ordner;
            psi.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Ordner, "eventlog");
            prozess = Process.Start(psi);
            // These handlers run on pool threads, so both appends and the Ausgabe getter go
            // through the lock on ausgabe.
            prozess.OutputDataReceived += (s, e) => { lock (ausgabe) ausgabe.AppendLine(e.Data); };
            prozess.ErrorDataReceived += (s, e) => { lock (ausgabe) ausgabe.AppendLine(e.Data); };
            prozess.BeginOutputReadLine();
            prozess.BeginErrorReadLine();
            // This returns once startup is announced or the process has died, for example on a
            // busy port, which the failure tests then check through HasExited. Warte asserts on
            // timeout, so a server that does neither within 30 seconds makes the constructor
            // throw.
            Warte(() => Ausgabe.Contains("Der Server wurde gestartet") || prozess.HasExited, 30);
        }

        public string Ausgabe
        {
            get { lock (ausgabe) return ausgabe.ToString(); }
        }

        public string Log
        {
            get
            {
                // This is an empty string until the server creates its log file, so callers poll
                // it with Warte.
                string datei = Path.Combine(Ordner, "aufgaben-server.log");
                return File.Exists(datei) ? File.ReadAllText(datei) : "";
            }
        }

        public string EventLog
        {
            get
            {
                string ordner = Path.Combine(Ordner, "eventlog");
                // Concatenates every file under the event-log folder in the order GetFiles returns
                // them, so callers can only use containment checks.
                return Directory.Exists(ordner) ? string.Concat(Directory.GetFiles(ordner, "*", SearchOption.AllDirectories).Select(File.ReadAllText)) : "";
            }
        }

        public bool HasExited
        {
            get { return prozess.HasExited; }
        }

        public int ExitCode
        {
            get { return prozess.ExitCode; }
        }

        /// <summary>
        /// Polls every 50 ms until the condition holds or the time runs out. It then evaluates the
        /// condition once more, so a late success still counts, and fails the test with
        /// "Zeitüberschreitung" otherwise.
        /// </summary>
        public static void Warte(Func<bool> bedingung, int sekunden = 10)
        {
            DateTime ende = DateTime.Now.AddSeconds(sekunden);
            while (!bedingung() && DateTime.Now < ende) Thread.Sleep(50);
            Assert.True(bedingung(), "Zeitüberschreitung");
        }

        /// <summary>
        /// SIGTERM an die PID in der Lock-Datei, wie im README.
        /// </summary>
        public void Stoppe()
        {
            // mono-service fängt SIGTERM erst nach OnStart ab (Bit 15 in SigCgt).
            Warte(() => prozess.HasExited || (Convert.ToUInt64(File.ReadAllLines("/proc/" + prozess.Id + "/status").First(z => z.StartsWith("SigCgt:")).Substring(7).Trim(), 16) & 0x4000) != 0);
            // The kill call is awaited, so the signal has been sent before the wait of up to 15
            // seconds for the server to exit begins.
            Process.Start("kill", "-TERM " + File.ReadAllText(Path.Combine(Ordner, "lock")).Trim()).WaitForExit();
            // After a timed wait succeeds, the parameterless WaitForExit also waits for the
            // redirected output to be read to the end, so Ausgabe is complete.
            if (prozess.WaitForExit(15000)) prozess.WaitForExit();
        }

        /// <summary>
        /// Connects, logs in with PC name "PC-" plus the name and the default protocol version, and
        /// consumes the user list the server replies with. Lists that the login broadcasts to other
        /// clients stay unread there.
        /// </summary>
        public Client Angemeldet(string name, int id)
        {
            Client client = new Client(Port);
            client.Sende(new ServerProtokoll { loginNachricht = new AufgabenServerLibrary.NachrichtenTypen.LoginNachricht { USER_NAME = name, USER_ID = id, PC_NAME = "PC-" + name } });
            Assert.NotNull(client.Empfange().userVerfügbarNachricht);
            return client;
        }

        public void Dispose()
        {
            // A graceful stop comes first. Kill is used only if the process is still running after
            // Stoppe's wait.
            if (!prozess.HasExited) Stoppe();
            if (!prozess.HasExited) prozess.Kill();
            prozess.WaitForExit();
            // IOException is swallowed so that a leftover file in use does not turn a finished
            // test into a failure.
            try { Directory.Delete(Ordner, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Ein Client, der das Drahtformat spricht: serialisiertes ServerProtokoll, UTF-8, Byte 19 am Ende.
    /// </summary>
    sealed class Client : IDisposable
    {
        private readonly TcpClient tcp;
        private readonly NetworkStream stream;

        public Client(int port)
        {
            // Connects over IPv4 loopback. If nothing is listening, the constructor throws
            // SocketException, which the stop test relies on.
            tcp = new TcpClient("127.0.0.1", port);
            stream = tcp.GetStream();
            // A read blocks at most 10 seconds and then throws IOException instead of hanging the
            // test.
            stream.ReadTimeout = 10000;
        }

        public void Sende(object nachricht)
        {
            // Base64 text contains only letters, digits, '+', '/' and '=', so a delimiter outside
            // those characters cannot occur inside a message.
            byte[] bytes = Encoding.UTF8.GetBytes(NachrichtenSerializer.SerializeObject(nachricht));
            stream.Write(bytes, 0, bytes.Length);
            // Sende accepts any object, so a test can also send something that is not a
            // ServerProtokoll.
            stream.WriteByte(AufgabenService.delimiter);
        }

        /// <summary>
        /// Die nächste Nachricht, oder null, wenn der Server die Verbindung geschlossen hat.
        /// </summary>
        public ServerProtokoll Empfange()
        {
            List<byte> bytes = new List<byte>();
            int b;
            // Reads one byte at a time because the stream carries no length prefix and the
            // delimiter is the only frame boundary.
            while ((b = stream.ReadByte()) != AufgabenService.delimiter)
            {
                // ReadByte returns -1 once the server has closed the connection. The bytes of an
                // unterminated message are then dropped.
                if (b < 0) return null;
                bytes.Add((byte)b);
            }
            // The cast throws InvalidCastException if the payload is not a ServerProtokoll.
            return (ServerProtokoll)NachrichtenSerializer.DeserializeObject(Encoding.UTF8.GetString(bytes.ToArray()));
        }

        /// <summary>
        /// Schließt hart (RST), ohne die empfangenen Nachrichten zu lesen.
        /// </summary>
        public void Abbrechen()
        {
            // Lingering with a zero timeout makes Close discard unsent and unread data, so the
            // server's further sends to this socket fail.
            tcp.LingerState = new LingerOption(true, 0);
            tcp.Close();
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }
}
