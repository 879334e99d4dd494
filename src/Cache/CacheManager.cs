/*
 * Stores values in Redis as BinaryFormatter bytes and reads them back through one database handle
 * opened in the constructor. Set serializes any object and can add an expiry in minutes. The
 * generic Get turns a missing or empty entry into default(T) and deserializes the rest. The string
 * Get falls back to the raw stored text when deserializing fails.
 */
namespace CalriNix.Cache
{
    using System;
    using System.IO;
    using System.Runtime.Serialization.Formatters.Binary;
    using StackExchange.Redis;

    public class CacheManager
    {
        private IDatabase cache;

        public CacheManager(string ConnectionString)
        {
            ConnectionMultiplexer connection = ConnectionMultiplexer.Connect(ConnectionString);
            cache = connection.GetDatabase();
        }

        public string Get(string key)
        {
            var buf = cache.StringGet(key);
            try
            {
                // If the stored bytes are not a serialized string, the exception is swallowed and
                // the value is returned as raw text, so plain strings written by other clients
                // still read back.
                return Deserialize<string>(buf);
            }
            catch
            {
                return buf;
            }
        }

        public T Get<T>(string key)
        {
            var buf = cache.StringGet(key);
            return buf.IsNullOrEmpty ? default(T) : Deserialize<T>(buf);
        }

        public void Set(string key, object value, int time = 0)
        {
            // time counts minutes: 5 gives a five-minute expiry, while zero or a negative value
            // stores the key with no expiry.
            if (time > 0)
                cache.StringSet(key, Serialize(value), TimeSpan.FromMinutes(time));
            else
                cache.StringSet(key, Serialize(value));

        }

        private static byte[] Serialize(object o)
        {
            if (o == null)
            {
                return null;
            }
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            using (MemoryStream memoryStream = new MemoryStream())
            {
                binaryFormatter.Serialize(memoryStream, o);
                return memoryStream.ToArray();
            }
        }

        private static T Deserialize<T>(byte[] data)
        {
            if (data == null)
            {
                return default(T);
            }

            BinaryFormatter binaryFormatter = new BinaryFormatter();
            using (MemoryStream memoryStream = new MemoryStream(data))
            {
                return (T)binaryFormatter.Deserialize(memoryStream);
            }
        }
    }
}
