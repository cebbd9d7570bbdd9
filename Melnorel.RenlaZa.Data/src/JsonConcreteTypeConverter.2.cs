using Newtonsoft.Json;
using System;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Realiza a conversão de json de array para interface. (Obs.: Esta conversão só irá funcionar se eu usar o método JsonConvert.DeserializeObject do framework)
    /// </summary>
    public class JsonConcreteTypeConverter<TConcrete> : JsonConverter
    {
        public override bool CanConvert(System.Type objectType)
        {
            // Accepts every type. The object produced is always a TConcrete, whatever objectType
            // asks for, and existingValue is discarded.
            return true;
        }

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
            serializer.Serialize(writer, value);
        }
    }
}
