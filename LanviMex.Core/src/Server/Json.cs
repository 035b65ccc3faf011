using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace LanviMex.Core.Server
{
    /// <summary>
    /// Wire JSON through DataContractJsonSerializer rather than System.Text.Json: the shared core
    /// targets netstandard2.0. Member names pin to the camelCase contract through DataMember names,
    /// and members missing from a response are simply left at their defaults.
    /// </summary>
    internal static class Json
    {
        public static T Read<T>(string json)
        {
            // Simple dictionary format reads dictionaries from plain JSON objects instead of
            // key/value arrays; Write does not set it.
            var serializer = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings
            {
                UseSimpleDictionaryFormat = true
            });
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                // Malformed JSON throws a SerializationException from ReadObject.
                return (T)serializer.ReadObject(stream);
            }
        }

        public static string Write<T>(T value)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                // The serializer writes UTF-8, so the bytes decode back directly.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
