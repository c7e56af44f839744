/*
 * Serializable enumeration of four values: Angelegt, Bearbeitet, Gelöscht, Erledigt.
 */
using System;
using System.CodeDom;

namespace AufgabenServerLibrary.NachrichtenTypen
{
    [Serializable]
    public enum AufgabeAktion
    {
        Angelegt,
        Bearbeitet,
        Gelöscht,
        Erledigt
    }
}
