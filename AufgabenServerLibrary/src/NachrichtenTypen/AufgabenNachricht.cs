/*
 * A serializable message that carries a task number and the action taken on it.
 */
using System;

namespace AufgabenServerLibrary.NachrichtenTypen
{
    [Serializable]
    public class AufgabenNachricht
    {
        public int A_NR;
        public AufgabeAktion NachrichtenTyp;
    }
}
