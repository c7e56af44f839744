/*
 * Serializable message with a title and a text, both initialised to empty strings rather than
 * null.
 */
using System;

namespace AufgabenServerLibrary.NachrichtenTypen
{
    [Serializable]
    public class ServerNachricht
    {
        public string _title = "";
        public string _nachricht = "";
    }
}
