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

        public static void WriteLine(string _message, LogTyp _logTyp)
        {
            try
            {
                string machineInfo = "";
                switch (_logTyp)
                {
                    case LogTyp.INFO:
                        machineInfo = "[INFO " + DateTime.Now + "] ";
                        break;

                    case LogTyp.FEHLER:
                        machineInfo = "[FEHLER" + DateTime.Now + "] ";
                        break;

                    case LogTyp.WARNUNG:
                        machineInfo = "[WARNUNG " + DateTime.Now + "] ";
                        break;

                    default:
                        break;
                }

                File.AppendAllText(_logfile, machineInfo + _message + Environment.NewLine);
            }
            catch (IOException)
            {
            }
        }
    }
}
