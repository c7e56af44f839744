/*
 * Serializable message carrying a map of connected users.
 */
using System;
using System.Collections.Generic;

namespace AufgabenServerLibrary.NachrichtenTypen
{
    [Serializable]
    public class UserVerfügbarNachricht
    {
        /// <summary>
        /// Keys are strings and values are ints; the map starts empty rather than null.
        /// </summary>
        public Dictionary<string,int> VERBUNDENE_USERS = new Dictionary<string, int>();
    }
}
