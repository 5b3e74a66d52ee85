namespace PririDex.Infrastructure.LocalStorage;

/// <summary>The well-known name of the app's local SQLite database.</summary>
public static class DbConstants
{
   /// <summary>
   /// Name of the app's local SQLite database file.
   /// </summary>
   public const string DatabaseFilename = "SQLiteDB.db";
}
