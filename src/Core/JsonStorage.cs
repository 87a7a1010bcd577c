/*
 * Turns a value into UTF-8 JSON text and back with DataContractJsonSerializer. PresetStore uses an
 * Encode then Decode pair as a deep copy.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace CommandQueueRemastered.Core {
internal static class JsonStorage {
	public static string Encode<T>(T value) {
		using (MemoryStream stream = new MemoryStream()) {
			new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
			return Encoding.UTF8.GetString(stream.ToArray());
		}
	}
	public static T Decode<T>(string json) {
		using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
			return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
	}
}
}
