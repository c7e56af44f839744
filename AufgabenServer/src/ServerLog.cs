/*
 * Appends one line per call to aufgaben-server.log in the Personal special folder of the account
 * the process runs under, prefixed with the level and the current local time.
 */
using System;
using System.IO;

namespace AufgabenServer
{
    internal static class ServerLog
    {
        private static string _logfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "aufgaben-server.log");

        public enum LogTyp
        {
            INFO,
            FEHLER,
            WARNUNG
        }

        /// <summary>
        /// File.AppendAllText opens, writes and closes the file on each call. An IOException, such
        /// as the file being held by another writer, is swallowed and the line is lost, while other
        /// exceptions reach the caller.
        /// </summary>
        public static void WriteLine(string _message, LogTyp _logTyp)
        {
            try
            {
                string präfix = "";
                switch (_logTyp)
                {
                    case LogTyp.INFO:
                        präfix = "[INFO " + DateTime.Now + "] ";
                        break;

                    case LogTyp.FEHLER:
                        präfix = "[FEHLER" + DateTime.Now + "] ";
                        break;

                    case LogTyp.WARNUNG:
                        präfix = "[WARNUNG " + DateTime.Now + "] ";
                        break;

                    default:
                        break;
                }

                File.AppendAllText(_logfile, präfix + _message + Environment.NewLine);
            }
            catch (IOException)
            {
            }
        }
    }
}
