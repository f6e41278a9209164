/*
 * Serializes and parses the licensing JSON with DataContractJsonSerializer over UTF-8 bytes,
 * building a new serializer for each call from one shared settings object.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace WelteRia.Core.Licensing
{
    /// <summary>
    /// 统一的 JSON 入口：DataContractJsonSerializer + UTF8。
    /// 载荷类须带 [DataContract]（及按需的 [DataMember(Name=..., Order=N)]），
    /// 保证字段顺序与序列化结果确定。
    /// </summary>
    public static class LicenseJson
    {
        /// <summary>
        /// The simple dictionary format writes a dictionary as a plain JSON object of key-value
        /// pairs instead of an array of Key/Value entries.
        /// </summary>
        private static readonly DataContractJsonSerializerSettings Settings =
            new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };

        /// <summary>序列化为 UTF8、无 BOM 的紧凑 JSON。</summary>
        public static byte[] SerializeToUtf8<T>(T value)
        {
            var serializer = new DataContractJsonSerializer(typeof(T), Settings);
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, value);
                return ms.ToArray();
            }
        }

        public static string Serialize<T>(T value) => Encoding.UTF8.GetString(SerializeToUtf8(value));

        public static T Deserialize<T>(byte[] utf8Json)
        {
            var serializer = new DataContractJsonSerializer(typeof(T), Settings);
            using (var ms = new MemoryStream(utf8Json))
            {
                var obj = serializer.ReadObject(ms);
                // A JSON null, or an object of another type, fails here with
                // SerializationException instead of returning a default value.
                if (obj is T typed) return typed;
                throw new System.Runtime.Serialization.SerializationException("JSON 内容为空或类型不匹配。");
            }
        }

        /// <summary>
        /// String input is encoded to UTF-8 first, so both overloads parse the same way.
        /// </summary>
        public static T Deserialize<T>(string json) => Deserialize<T>(Encoding.UTF8.GetBytes(json));
    }
}
