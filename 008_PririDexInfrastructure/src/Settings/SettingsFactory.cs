/*
 * Reads server or client settings from a JSON file on disk and parses the text through that type's
 * LoadFromJson. Both methods return null when the file does not exist, so callers must check for
 * null.
 */
using PririDex.Common;
using PririDex.Common.Settings;

namespace PririDex.Infrastructure.Settings
{
	public abstract class SettingsFactory
	{
		public static ServerConfiguration GetServerSettingsFromFile(string sPath)
		{
			ServerConfiguration oServerConfiguration = null;
			
			if (System.IO.File.Exists(sPath))
			{
				System.IO.StreamReader oStreamReader = new System.IO.StreamReader(sPath);
				string sJsonText = oStreamReader.ReadToEnd();
				oStreamReader.Close();
				oStreamReader.Dispose();
				// Parsing runs only after the reader is closed, so a parse error does not leave
				// the file open.
				oServerConfiguration = ServerConfiguration.LoadFromJson(sJsonText);
			}

			return (oServerConfiguration);
		}

		public static ClientSettings GetClientSettingsFromFile(string sPath)
		{
			ClientSettings oClientSettings = null;

			if (System.IO.File.Exists(sPath))
			{
				System.IO.StreamReader oStreamReader = new System.IO.StreamReader(sPath);
				string sJsonText = oStreamReader.ReadToEnd();
				oStreamReader.Close();
				oStreamReader.Dispose();
				oClientSettings = ClientSettings.LoadFromJson(sJsonText);
			}

			return (oClientSettings);
		}
	}
}
