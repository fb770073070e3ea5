/*
 * Converts objects to and from UTF-8 JSON text with DataContractJsonSerializer. Errors are
 * swallowed, and callers get an empty string from serialization or default(T) from
 * deserialization.
 */
using System.Text;
using System.IO;
using System.Runtime.Serialization.Json;

namespace PELRAVEL.CentralServer
{
    internal static class EX_JSON
    {
        /// <summary>
        /// Returns "" if the serializer throws, for example on a type without a valid data
        /// contract.
        /// </summary>
        internal static string JSONSerializer<T>(T t)
        {
            string JSON = "";
            using (MemoryStream stream = new MemoryStream())
            {
                try
                {
                    DataContractJsonSerializer JSONFormatter = new DataContractJsonSerializer(typeof(T));
                    JSONFormatter.WriteObject(stream, t);
                    JSON = Encoding.UTF8.GetString(stream.ToArray());
                }
                catch
                {
                }
            }

            return JSON;
        }


        /// <summary>
        /// A null or malformed string throws inside the try, so the result is default(T), which is
        /// null for classes.
        /// </summary>
        internal static T JSONDeSerializer<T>(string JSONString)
        {
            T Temp = default(T);
            try
            {
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(JSONString)))
                {
                    DataContractJsonSerializer JSONFormatter = new DataContractJsonSerializer(typeof(T));
                    Temp = (T)JSONFormatter.ReadObject(stream);
                }
            }
            catch
            {

            }

            return Temp;
        }
    }
}
