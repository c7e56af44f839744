/*
 * When constructed, this reads the [ServerKonfiguration] section of Config.ini in the application
 * base directory into one Abschnitt object. Keys in other sections, unknown keys and lines without
 * '=' are ignored. Any field whose key is absent keeps its default.
 */
using System;
using System.IO;

namespace AufgabenServerLibrary.ServerConfig
{
    public class ServerConfiguration
    {
        public class Abschnitt
        {
            public string DbServer = "";
            public string DbName = "";
            public string DbUser = "";
            public string DbPass = "";
            public int ServerPort = 8080;
            public string ServerHost = "";
        }

        public Abschnitt ServerKonfiguration = new Abschnitt();

        public ServerConfiguration()
        {
            string datei = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.ini");
            // Without the file all defaults stay, for example port 8080 and empty database
            // settings.
            if (!File.Exists(datei)) return;

            string abschnitt = "";
            foreach (string zeile in File.ReadAllLines(datei))
            {
                string z = zeile.Trim();
                if (z.StartsWith("[") && z.EndsWith("]"))
                {
                    // Section names are trimmed, so "[ ServerKonfiguration ]" matches as well.
                    abschnitt = z.Substring(1, z.Length - 2).Trim();
                    continue;
                }
                int i = z.IndexOf('=');
                // Lines before the first section header have an empty section name and are
                // skipped.
                if (abschnitt != "ServerKonfiguration" || i < 0) continue;

                // Only the first '=' splits key from value, so a value such as a password may
                // itself contain '='.
                string wert = z.Substring(i + 1).Trim();
                switch (z.Substring(0, i).Trim())
                {
                    case "DbServer": ServerKonfiguration.DbServer = wert; break;
                    case "DbName": ServerKonfiguration.DbName = wert; break;
                    case "DbUser": ServerKonfiguration.DbUser = wert; break;
                    case "DbPass": ServerKonfiguration.DbPass = wert; break;
                    // When parsing fails, TryParse writes 0 into ServerPort, so an invalid value
                    // such as "abc" replaces the 8080 default with 0 instead of keeping it.
                    case "ServerPort": int.TryParse(wert, out ServerKonfiguration.ServerPort); break;
                    case "ServerHost": ServerKonfiguration.ServerHost = wert; break;
                }
            }
        }
    }
}
