/*
 * Serializable implementation of the protocol interface, with one auto-property per message type
 * and a static protocol version.
 */
using AufgabenServerLibrary.NachrichtenTypen;
using System;

namespace AufgabenServerLibrary
{
    [Serializable]
    public class ServerProtokoll:IServerProtokoll
    {
        /// <summary>
        /// Static, so it belongs to the type and is not stored in any serialized instance; its
        /// value is 1.0.0.0.
        /// </summary>
        public static Version ProtokollVersion = new Version(1, 0, 0, 0);
        /// <summary>
        /// Every message property starts as null until it is assigned.
        /// </summary>
        public LoginNachricht loginNachricht { get; set; }
        public AufgabenNachricht aufgabenNachricht { get; set; }
        public ServerNachricht serverNachricht { get; set; }
        public EinstellungsNachricht einstellungsNachricht { get; set; }
        public UserVerfügbarNachricht userVerfügbarNachricht { get; set; }
        public ChatNachricht chatNachricht { get; set; }
        
    }
}
