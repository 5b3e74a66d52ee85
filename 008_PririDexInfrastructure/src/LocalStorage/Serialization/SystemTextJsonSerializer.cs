/*
 * Wraps System.Text.Json so every serialize and deserialize call uses the JsonSerializerOptions
 * taken from LocalStorageOptions at construction, whether those options come through the options
 * pattern or are passed in directly.
 */
using Microsoft.Extensions.Options;
using PririDex.Infrastructure.LocalStorage.StorageOptions;
using System.Text.Json;

namespace PririDex.Infrastructure.LocalStorage.Serialization
{
	/// <summary>
	/// JSON serializer based on System.Text.Json.
	/// </summary>
	internal class SystemTextJsonSerializer : IJsonSerializer
	{
		private readonly JsonSerializerOptions _options;

		public SystemTextJsonSerializer(IOptions<LocalStorageOptions> options)
		{
			_options = options.Value.JsonSerializerOptions;
		}

		public SystemTextJsonSerializer(LocalStorageOptions localStorageOptions)
		{
			_options = localStorageOptions.JsonSerializerOptions;
		}

		/// <summary>
		/// For a reference type, the JSON literal null yields null rather than an exception.
		/// </summary>
		public T Deserialize<T>(string data) =>
			JsonSerializer.Deserialize<T>(data, _options);

		public string Serialize<T>(T data) =>
			JsonSerializer.Serialize(data, _options);
	}
}
