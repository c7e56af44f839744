/*
 * End-to-end tests that each start their own server process through LaufenderServer and drive it
 * over TCP with Client instances. They cover startup and failed starts, login with version
 * warnings, forwarding and routing of task, settings, chat and user-list messages, disconnects,
 * the carousel output, shutdown and the installer. Replies are read strictly in the order the
 * server sends them, so every broadcast a test does not check must still be consumed with an extra
 * Empfange. The carousel test also needs the database named in Config.ini and writes rows to
 * AUFGABEN.
 */
using AufgabenServerLibrary;
using AufgabenServerLibrary.NachrichtenTypen;
using AufgabenServerLibrary.ServerConfig;
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace AufgabenServerTests
{
    public class ServerTests
    {
        /// <summary>
        /// Builds the expected user dictionary from alternating name and id arguments, so ("anna",
        /// 1, "bernd", 2) gives {anna: 1, bernd: 2}. An odd argument count throws
        /// IndexOutOfRangeException, and a duplicate name throws ArgumentException.
        /// </summary>
        private static Dictionary<string, int> Users(params object[] paare)
        {
            Dictionary<string, int> users = new Dictionary<string, int>();
            for (int i = 0; i < paare.Length; i += 2) users.Add((string)paare[i], (int)paare[i + 1]);
            return users;
        }

        [Fact]
        public void Start_LauschtAufDemKonfiguriertenPortUndProtokolliert()
        {
            // Opening a connection without a login is enough to produce the connection entry in
            // the event log.
            using (LaufenderServer server = new LaufenderServer())
            using (new Client(server.Port))
            {
                // The startup line must name the port that the harness wrote into Config.ini,
                // which shows that ServerPort is really used.
                Assert.Contains("Der Server wurde gestartet und ist unter folgender Adresse erreichbar 127.0.0.1:" + server.Port, server.Ausgabe);
                // The log file and event log are written asynchronously, so they are polled
                // instead of read once.
                LaufenderServer.Warte(() => server.Log.Contains("[INFO") && server.EventLog.Contains("127.0.0.1 hat eine Verbindung aufgebaut"));
            }
        }

        [Fact]
        public void Start_MitBelegtemPort_Scheitert()
        {
            // A listener already holds this port when the server is configured with it, so the
            // server's bind must fail. The constructor's wait ends because the process exits.
            TcpListener belegt = new TcpListener(IPAddress.Loopback, 0);
            belegt.Start();
            try
            {
                using (LaufenderServer server = new LaufenderServer(port: ((IPEndPoint)belegt.LocalEndpoint).Port))
                {
                    Assert.True(server.HasExited);
                    Assert.NotEqual(0, server.ExitCode);
                    Assert.Contains("Der Server konnte nicht auf der Adresse 127.0.0.1:" + server.Port + " gestartet werden", server.Log);
                }
            }
            finally
            {
                // The port is released in finally, so it is freed even when an assertion fails.
                belegt.Stop();
            }
        }

        [Fact]
        public void Start_MitFalschemDbPasswort_Scheitert()
        {
            // The wrong password replaces DbPass. The log must report the failed connection and
            // show the connection string with the password masked as ***, never the password
            // itself.
            using (LaufenderServer server = new LaufenderServer("falsches-passwort"))
            {
                Assert.True(server.HasExited);
                Assert.NotEqual(0, server.ExitCode);
                Assert.Contains("Die Verbindung zum Firebird Server ist fehlgeschlagen", server.Log);
                Assert.Contains("password=***", server.Log);
                Assert.DoesNotContain("falsches-passwort", server.Log);
            }
        }

        [Fact]
        public void Login_MeldetVersionenUndSendetUserlisteAnAlle()
        {
            using (LaufenderServer server = new LaufenderServer())
            using (Client anna = new Client(server.Port))
            {
                // With version 0.9 the title says the client's version is outdated; with 2.0,
                // further down, it says the server's version is. In both cases the login still
                // proceeds and the user list follows the warning.
                anna.Sende(new ServerProtokoll { loginNachricht = new LoginNachricht { USER_NAME = "anna", USER_ID = 1, ProtokollVersion = new Version(0, 9, 0, 0) } });
                Assert.Equal("Veraltete Protokollversion der Aufgabenplanung", anna.Empfange().serverNachricht._title);
                Assert.Equal(Users("anna", 1), anna.Empfange().userVerfügbarNachricht.VERBUNDENE_USERS);

                using (Client bernd = new Client(server.Port))
                {
                    bernd.Sende(new ServerProtokoll { loginNachricht = new LoginNachricht { USER_NAME = "bernd", USER_ID = 2, ProtokollVersion = new Version(2, 0, 0, 0) } });
                    Assert.Equal("Veraltete Protokollversion des Aufgabenserver", bernd.Empfange().serverNachricht._title);
                    Assert.Equal(Users("anna", 1, "bernd", 2), bernd.Empfange().userVerfügbarNachricht.VERBUNDENE_USERS);
                    // Each login sends the updated list to everyone, so anna receives the list
                    // with bernd as well.
                    Assert.Equal(Users("anna", 1, "bernd", 2), anna.Empfange().userVerfügbarNachricht.VERBUNDENE_USERS);
                }
            }
        }

        [Fact]
        public void Aufgabe_WirdProtokolliertUndAnAlleWeitergeleitet()
        {
            using (LaufenderServer server = new LaufenderServer())
            using (Client anna = server.Angemeldet("anna", 1))
            using (Client bernd = server.Angemeldet("bernd", 2))
            {
                // Discards the user list anna got when bernd logged in, so her next read is the
                // task message.
                anna.Empfange();
                // The sender receives its own task message as well. The server also prints and
                // logs "Aufgabe 42 Aktion: Erledigt".
                anna.Sende(new ServerProtokoll { aufgabenNachricht = new AufgabenNachricht { A_NR = 42, NachrichtenTyp = AufgabeAktion.Erledigt } });
                foreach (Client client in new[] { anna, bernd })
                {
                    AufgabenNachricht nachricht = client.Empfange().aufgabenNachricht;
                    Assert.Equal(42, nachricht.A_NR);
                    Assert.Equal(AufgabeAktion.Erledigt, nachricht.NachrichtenTyp);
                }
                LaufenderServer.Warte(() => server.Ausgabe.Contains("Aufgabe 42 Aktion: Erledigt") && server.EventLog.Contains("Aufgabe 42 Aktion: Erledigt"));
            }
        }

        [Fact]
        public void Einstellungen_WerdenAnAlleWeitergeleitet()
        {
            using (LaufenderServer server = new LaufenderServer())
            using (Client anna = server.Angemeldet("anna", 1))
            using (Client bernd = server.Angemeldet("bernd", 2))
            {
                // Consumes the list from bernd's login so that anna's next message is the settings
                // broadcast.
                anna.Empfange();
                // Settings sent by bernd must reach both clients, including bernd as the sender.
                bernd.Sende(new ServerProtokoll { einstellungsNachricht = new EinstellungsNachricht() });
                Assert.NotNull(anna.Empfange().einstellungsNachricht);
                Assert.NotNull(bernd.Empfange().einstellungsNachricht);

                // Das Senden an bernd scheitert, während annas Nachrichten weitergeleitet werden: anna bleibt verbunden.
                for (int i = 0; i < 200; i++) anna.Sende(new ServerProtokoll { einstellungsNachricht = new EinstellungsNachricht() });
                // One reply shows that forwarding has begun. bernd is then reset while most of the
                // 200 broadcasts are still pending, so the sends to bernd fail.
                Assert.NotNull(anna.Empfange().einstellungsNachricht);
                bernd.Abbrechen();
                // The remaining 199 settings messages must still reach anna. Any message in
                // between must be a user list, such as the one sent after bernd drops.
                for (int i = 1; i < 200; i++)
                {
                    ServerProtokoll nachricht;
                    while ((nachricht = anna.Empfange()).einstellungsNachricht == null) Assert.NotNull(nachricht.userVerfügbarNachricht);
                }
            }
        }

        [Fact]
        public void Userliste_GehtNurAnDenAbsender()
        {
            using (LaufenderServer server = new LaufenderServer())
            using (Client anna = server.Angemeldet("anna", 1))
            using (Client bernd = server.Angemeldet("bernd", 2))
            {
                // Consumes the list from bernd's login.
                anna.Empfange();
                // An empty UserVerfügbarNachricht asks for the list. Only anna gets the answer,
                // which is shown by bernd's next message being the settings broadcast rather than
                // a user list.
                anna.Sende(new ServerProtokoll { userVerfügbarNachricht = new UserVerfügbarNachricht() });
                Assert.Equal(Users("anna", 1, "bernd", 2), anna.Empfange().userVerfügbarNachricht.VERBUNDENE_USERS);
                anna.Sende(new ServerProtokoll { einstellungsNachricht = new EinstellungsNachricht() });
                Assert.NotNull(bernd.Empfange().einstellungsNachricht);
            }
        }

        [Fact]
        public void Chat_GehtNurAnDenEmpfaenger()
        {
            using (LaufenderServer server = new LaufenderServer())
            using (Client anna = server.Angemeldet("anna", 1))
            using (Client bernd = server.Angemeldet("bernd", 2))
            {
                // Consumes the list from bernd's login.
                anna.Empfange();
                anna.Sende(new ServerProtokoll { chatNachricht = new ChatNachricht { ABSENDER_ID = 1, EMPFÄNGER_ID = 2, nachricht = "Hallo" } });
                // A chat with EMPFÄNGER_ID 2 is delivered only to bernd.
                Assert.Equal("Hallo", bernd.Empfange().chatNachricht.nachricht);

                // Unknown recipient 99 is only printed on the server. The settings broadcast that
                // follows shows that anna got no reply, bernd got no stray message, and both stay
                // connected.
                anna.Sende(new ServerProtokoll { chatNachricht = new ChatNachricht { ABSENDER_ID = 1, EMPFÄNGER_ID = 99, nachricht = "Niemand" } });
                LaufenderServer.Warte(() => server.Ausgabe.Contains("Empfänger nicht gefunden."));
                anna.Sende(new ServerProtokoll { einstellungsNachricht = new EinstellungsNachricht() });
                Assert.NotNull(anna.Empfange().einstellungsNachricht);
                Assert.NotNull(bernd.Empfange().einstellungsNachricht);
            }
        }

        [Fact]
        public void FremdesProtokoll_TrenntUndLeereNachricht_Bleibt()
        {
            using (LaufenderServer server = new LaufenderServer())
            using (Client anna = server.Angemeldet("anna", 1))
            {
                // A ServerProtokoll with no field set is reported as unsupported, but the
                // connection stays open, as the next user-list request shows.
                anna.Sende(new ServerProtokoll());
                LaufenderServer.Warte(() => server.Ausgabe.Contains("Nicht unterstützen Nachrichtentyp"));
                anna.Sende(new ServerProtokoll { userVerfügbarNachricht = new UserVerfügbarNachricht() });
                Assert.Equal(Users("anna", 1), anna.Empfange().userVerfügbarNachricht.VERBUNDENE_USERS);

                // A bare ChatNachricht without the ServerProtokoll envelope makes the server close
                // the connection, so Empfange returns null.
                anna.Sende(new ChatNachricht { nachricht = "ohne Umschlag" });
                Assert.Null(anna.Empfange());
                LaufenderServer.Warte(() => server.Ausgabe.Contains("Empfang eines fremden Protokolls!"));
            }
        }

        [Fact]
        public void ClientGeht_UebrigeBekommenNeueUserliste()
        {
            using (LaufenderServer server = new LaufenderServer())
            using (Client anna = server.Angemeldet("anna", 1))
            {
                // bernd logs in and disconnects at once. anna first receives the list with bernd,
                // then one without him.
                server.Angemeldet("bernd", 2).Dispose();
                Assert.Equal(Users("anna", 1, "bernd", 2), anna.Empfange().userVerfügbarNachricht.VERBUNDENE_USERS);
                Assert.Equal(Users("anna", 1), anna.Empfange().userVerfügbarNachricht.VERBUNDENE_USERS);
            }
        }

        [Fact]
        public void Karussell_ZeigtOffeneGruppenaufgaben()
        {
            // Reads Config.ini from the test's own base directory to reach the same database the
            // server uses.
            ServerConfiguration.Abschnitt cfg = new ServerConfiguration().ServerKonfiguration;
            string verbindung = new FbConnectionStringBuilder { DataSource = cfg.DbServer, Database = cfg.DbName, UserID = cfg.DbUser, Password = cfg.DbPass }.ToString();
            // Columns are A_NR, KARUSSEL_AUFGABE, AUFGABE_AN_G_ODER_U and BEARBEITET_USERID. Only
            // 900001 has "1", "G" and 0, and each other row differs from it in exactly one column.
            object[][] zeilen =
            {
                new object[] { 900001, "1", "G", 0 },
                new object[] { 900002, "0", "G", 0 },
                new object[] { 900003, "1", "U", 0 },
                new object[] { 900004, "1", "G", 7 }
            };
            using (FbConnection con = new FbConnection(verbindung))
            {
                con.Open();
                try
                {
                    foreach (object[] zeile in zeilen)
                    {
                        FbCommand insert = new FbCommand("INSERT INTO AUFGABEN (A_NR, KARUSSEL_AUFGABE, AUFGABE_AN_G_ODER_U, BEARBEITET_USERID) VALUES (@nr, @karussell, @an, @user)", con);
                        insert.Parameters.AddWithValue("@nr", zeile[0]);
                        insert.Parameters.AddWithValue("@karussell", zeile[1]);
                        insert.Parameters.AddWithValue("@an", zeile[2]);
                        insert.Parameters.AddWithValue("@user", zeile[3]);
                        insert.ExecuteNonQuery();
                    }

                    // The server starts after the inserts have run, so its carousel output can
                    // include the new rows.
                    using (LaufenderServer server = new LaufenderServer())
                    using (server.Angemeldet("anna", 1))
                    {
                        // Lines are trimmed and compared whole, so "900001" must stand alone on a
                        // line and not merely be part of a longer one.
                        Func<string[]> zeilenDerAusgabe = () => server.Ausgabe.Split('\n').Select(z => z.Trim()).ToArray();
                        // Waits up to 25 seconds for the carousel to print. The excluded numbers
                        // are checked only after 900001 has appeared.
                        LaufenderServer.Warte(() => zeilenDerAusgabe().Contains("900001"), 25);
                        Assert.DoesNotContain("900002", zeilenDerAusgabe());
                        Assert.DoesNotContain("900003", zeilenDerAusgabe());
                        Assert.DoesNotContain("900004", zeilenDerAusgabe());
                    }
                }
                finally
                {
                    // Removes the whole range 900001 to 900004 even if an insert or an assertion
                    // failed partway. Any existing rows in that range are deleted as well.
                    FbCommand delete = new FbCommand("DELETE FROM AUFGABEN WHERE A_NR BETWEEN @von AND @bis", con);
                    delete.Parameters.AddWithValue("@von", 900001);
                    delete.Parameters.AddWithValue("@bis", 900004);
                    delete.ExecuteNonQuery();
                }
            }
        }

        [Fact]
        public void Stop_TrenntAlleClientsUndBeendet()
        {
            using (LaufenderServer server = new LaufenderServer())
            using (server.Angemeldet("anna", 1))
            {
                // A graceful stop must exit with code 0 and print a disconnect line for the
                // connected client.
                server.Stoppe();
                Assert.True(server.HasExited);
                Assert.Equal(0, server.ExitCode);
                Assert.Contains("Trenne Verbindung: 127.0.0.1 - anna", server.Ausgabe);
                // After exit the port no longer accepts connections, so the Client constructor
                // throws.
                Assert.Throws<SocketException>(() => new Client(server.Port));
            }
        }

        [Fact]
        public void Installutil_FuehrtProjectInstallerAus()
        {
            // Runs installutil from a fixed Mono path on AufgabenServer.exe in the test's base
            // directory. Exit code 0 and "OnAfterInstall" in the output show that the installer
            // class ran.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe AufgabenServer.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process installutil = Process.Start(psi))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot block the
                // child process.
                string ausgabe = installutil.StandardOutput.ReadToEnd();
                installutil.WaitForExit();
                Assert.Equal(0, installutil.ExitCode);
                Assert.Contains("OnAfterInstall", ausgabe);
            }
        }
    }
}
