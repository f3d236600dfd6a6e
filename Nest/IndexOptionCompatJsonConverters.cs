using Newtonsoft.Json;

namespace Nest
{
	internal class NonStringIndexOptionCompatJsonConverter : Newtonsoft.Json.Converters.StringEnumConverter
	{
		/// <summary>
		/// The base converter accepts only string or integer tokens, so a boolean must be handled
		/// here before it.
		/// </summary>
		public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
		{
			//some legacy documents use "index":true or "index":false
			if (reader.TokenType == JsonToken.Boolean)
				return serializer.Deserialize<bool>(reader) ? NonStringIndexOption.NotAnalyzed : NonStringIndexOption.No;

			return base.ReadJson(reader, objectType, existingValue, serializer);
		}
	}

	//If we encounter "index":true or "index":false we deserialize this field as analyzed or no
	internal class FieldIndexOptionCompatJsonConverter : Newtonsoft.Json.Converters.StringEnumConverter
	{
		public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Boolean)
				return serializer.Deserialize<bool>(reader) ? FieldIndexOption.Analyzed : FieldIndexOption.No;

			// Strings and integers go through the normal enum parsing.
			return base.ReadJson(reader, objectType, existingValue, serializer);
		}
	}
}
