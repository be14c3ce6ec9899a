/*
 * Converts objects to and from JSON text with DataContractJsonSerializer, using an in-memory
 * stream in each direction.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Text;
using System.IO;

namespace ValleVex
{
    public class Json
    {
        public static string SerializeJson(Object toSerialize, Type type)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(type);
                serializer.WriteObject(ms, toSerialize);
                // Rewinds to the start so the reader returns everything just written.
                ms.Position = 0;
                using (StreamReader sr = new StreamReader(ms))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        public static T DeserializeJson<T>(string jsonString)
        {
            // T must have a public parameterless constructor; this instance only supplies the
            // runtime type for the serializer and is then replaced by the deserialized object.
            T obj = Activator.CreateInstance<T>();

            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonString)))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType());
                obj = (T)serializer.ReadObject(ms);
            }

            return obj;
        }

    }
}
