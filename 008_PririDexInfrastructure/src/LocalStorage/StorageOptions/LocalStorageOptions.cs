using System.Text.Json;

namespace PririDex.Infrastructure.LocalStorage.StorageOptions
{
	/// <summary>
	/// Configuration options for the SQLite local storage service.
	/// </summary>
	public class LocalStorageOptions
	{
		/// <summary>
		/// Path to the root directory where the SQLite database file is stored.
		/// Defaults to <see cref="string.Empty"/>.
		/// </summary>
		public string DatabasePath { get; set; } = string.Empty;

		/// <summary>
		/// Indicates whether local storage should be used.
		/// </summary>
		public bool UseLocalDb { get; set; }

		/// <summary>
		/// Options used when serializing/deserializing values with System.Text.Json.
		/// Defaults to a new <see cref="JsonSerializerOptions"/> instance.
		/// </summary>
		public JsonSerializerOptions JsonSerializerOptions { get; set; } = new JsonSerializerOptions();
	}
}
