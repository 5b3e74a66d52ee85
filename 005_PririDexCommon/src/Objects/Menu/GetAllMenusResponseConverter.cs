/*
 * Converts GetAllMenusResponse to and from a JSON object that carries only its Version string.
 * Read walks the tokens, keeps "Version" and skips the value of any other property, stopping at
 * the object's end; Write emits just Version.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using PririDex.Common.Requests;

namespace PririDex.Common.Objects.Menu
{
	public class GetAllMenusResponseConverter : JsonConverter<GetAllMenusResponse>
	{
		public override GetAllMenusResponse Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		{
			var response = new GetAllMenusResponse();

			while (reader.Read())
			{
				if (reader.TokenType == JsonTokenType.PropertyName)
				{
					var prop = reader.GetString();
					reader.Read();
					if (!string.IsNullOrEmpty(prop) && prop == "Version")
					{
						// A JSON null becomes an empty string.
						response.Version = reader.GetString() ?? "";
					}
					else
					{
						// Skip moves past a whole nested object or array, so its inner tokens are
						// never examined.
						reader.Skip();
						continue;
					}
				}

				// Stops at the first EndObject seen, because the loop continues past skipped values,
				// so their closing tokens never reach this check.
				if (reader.TokenType == JsonTokenType.EndObject)
				{
					break;
				}
			}
			return response;
		}

		public override void Write(Utf8JsonWriter writer, GetAllMenusResponse value, JsonSerializerOptions options)
		{
			writer.WriteStartObject();
			writer.WriteString("Version", value.Version);
			writer.WriteEndObject();
		}
	}
}
