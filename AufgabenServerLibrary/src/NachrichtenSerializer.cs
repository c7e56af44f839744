/*
 * Turns any serializable object into a Base64 string of its BinaryFormatter bytes and back, so
 * messages can travel as text. DeserializeObject returns an untyped object that the caller must
 * cast.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace AufgabenServerLibrary
{
    public static class NachrichtenSerializer
    {
        public static string SerializeObject(object nachrichtenObject)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, nachrichtenObject);
                // ToArray copies only the written bytes, not the stream's spare buffer capacity.
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        public static object DeserializeObject(string nachricht)
        {
            using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(nachricht)))
            {
                return new BinaryFormatter().Deserialize(stream);
            }
        }
    }
}
