/*
 * Declares a protocol contract with one get/set property for each message kind, each holding an
 * instance of that message type.
 */
using AufgabenServerLibrary.NachrichtenTypen;

namespace AufgabenServerLibrary
{
    interface IServerProtokoll
    {
        LoginNachricht loginNachricht { get; set; }
        AufgabenNachricht aufgabenNachricht { get; set; }

        ServerNachricht serverNachricht { get; set; }
        EinstellungsNachricht einstellungsNachricht { get; set; }
        UserVerfügbarNachricht userVerfügbarNachricht { get; set; }
        ChatNachricht chatNachricht { get; set; }
    }
}
