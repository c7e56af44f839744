/*
 * A serializable login message with user name, PC name and id. ProtokollVersion is set to
 * ServerProtokoll.ProtokollVersion when an instance is created.
 */
using System;

namespace AufgabenServerLibrary.NachrichtenTypen
{
    [Serializable]
    public class LoginNachricht
    {
        public string USER_NAME;
        public string PC_NAME;
        public int USER_ID;
        public Version ProtokollVersion = ServerProtokoll.ProtokollVersion;
    }
}
