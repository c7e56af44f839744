/*
 * Serializable message class with no members, so its instances carry no data.
 */
using System;

namespace AufgabenServerLibrary.NachrichtenTypen
{
    [Serializable]
    public class EinstellungsNachricht
    {
    }
}
