/*
 * Holds the key names under which values are kept in local storage and on the server side, grouped
 * by where they are stored.
 */
namespace PririDex.Common.Constants.Storage;

public static class StorageConstants
{
    public static class Local
    {
        public static string Preference = "clientPreference";

        public static string AuthToken = "authToken";

        public static string RefreshToken = "refreshToken";

        public static string UserImageURL = "userImageURL";
    }

    public static class Server
    {
        public static string Preference = "serverPreference";
    }
}
