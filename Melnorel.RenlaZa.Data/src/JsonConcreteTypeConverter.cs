/*
 * JSON converter that, on reading, always deserializes into TConcrete whatever type is declared at
 * that point. This lets interface- or abstract-typed members be filled with a concrete
 * implementation. Writing uses the serializer's normal output.
 */
using Newtonsoft.Json;
using System;

namespace Melnorel.RenlaZa.Data
{
	// Solução encontrada no link http://stackoverflow.com/a/19308474
	/// <summary>
	/// Converter for generics.
	/// 
	/// Example:
	/// JsonConvert.SerializeObject(new { items }, new JsonConcreteTypeConverter<List<Item>>());
	/// </summary>
	/// <typeparam name="TConcrete">The concrete type to instantiate.</typeparam>
	public class JsonConcreteTypeConverter<TConcrete> : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			// assume this converter can convert anything to make the serializer
			// use the default deserializer for both json and xml
			return true;
		}

		/// <summary>
		/// objectType and existingValue are ignored, so any current value is replaced by a new
		/// TConcrete instance.
		/// </summary>
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			return serializer.Deserialize<TConcrete>(reader);
		}

		public override bool CanWrite
		{
			get { return false; }
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			// use the default serialization - it works fine
			serializer.Serialize(writer, value);
		}
	}
}
