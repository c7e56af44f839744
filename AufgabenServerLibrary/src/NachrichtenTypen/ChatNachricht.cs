/*
 * Serializable chat message holding the sender and recipient as IDs and names, plus the message
 * text.
 */
using System;
using System.CodeDom;

namespace AufgabenServerLibrary.NachrichtenTypen
{
    [Serializable]
    public class ChatNachricht
    {
        public int ABSENDER_ID;
        public int EMPFÄNGER_ID;

        public string ABSENDER_NAME,EMPFÄNGER_NAME;

        public string nachricht;
    }
}
