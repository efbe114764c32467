// Stand-in of the add-in framework's JSON helper: reads and writes the [DataContract] packet types
// of InventorConnect/PacketData.cs through DataContractJsonSerializer.
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace AddinNETFramework
{
    public static class JsonParser
    {
        /// <summary>
        /// Returns null (the default of T) for empty text and for text that is not JSON of T's
        /// shape: the callers test the result for null and keep their defaults.
        /// </summary>
        public static T Parse<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return default(T);
            }

            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
                }
            }
            catch (Exception e) when (e is SerializationException || e is XmlException || e.InnerException is XmlException)
            {
                // Mono wraps a value of the wrong kind in a TargetInvocationException.
                return default(T);
            }
        }

        public static string Stringify(object value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(value.GetType()).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
