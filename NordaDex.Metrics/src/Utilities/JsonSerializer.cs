/*
 * Serializes a data contract object to JSON and returns it after a json= prefix; null input
 * returns the prefix alone.
 */
using System.IO;
using System.Runtime.Serialization.Json;

namespace NordaDex.Metrics.Utilities
{
    internal sealed class JsonSerializer
    {
        public static string Serialize(object objectToSerialize)
        {
            string jsonString = null;

            if (objectToSerialize != null)
            {
                // Writes dictionaries such as JsonEventData.Data as plain key-to-value objects
                // instead of arrays of Key/Value entries.
                var settings = new DataContractJsonSerializerSettings
                {
                    UseSimpleDictionaryFormat = true
                };

                var ser = new DataContractJsonSerializer(objectToSerialize.GetType(), settings);
                using (var stream = new MemoryStream())
                {
                    ser.WriteObject(stream, objectToSerialize);

                    // Rewinds because WriteObject leaves the stream at its end.
                    stream.Position = 0;
                    using (var sr = new StreamReader(stream))
                    {
                        jsonString = sr.ReadToEnd();
                    }
                }
            }

            return "json=" + jsonString;
        }
    }
}
