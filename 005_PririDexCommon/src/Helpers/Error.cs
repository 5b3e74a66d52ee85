/*
 * Maps an exception to a German user message. UnauthorizedAccessException and
 * FileNotFoundException are matched by type. Any other IOException is matched by the low 16 bits
 * of its HResult. Everything else returns the exception's own message.
 */
namespace PririDex.Common.Helpers
{
    public class Error
    {
        public static string GetUserMessage(Exception ex)
        {
            // Case order matters: FileNotFoundException derives from IOException, so its case has
            // to come before the IOException case.
            switch (ex)
            {
                case UnauthorizedAccessException:
                    return "Sie haben keinen Zugriff auf die Datei.";

                case FileNotFoundException:
                    return "Die Datei wurde nicht gefunden.";

                case IOException ioEx:
                    return (ioEx.HResult & 0xFFFF) switch
                    {
                        32 => "Die Datei wird von einem anderen Prozess verwendet.",
                        3 => "Der Dateipfad konnte nicht gefunden werden.",
                        5 => "Sie haben keinen Zugriff auf die Datei.",
                        2 => "Die Datei wurde nicht gefunden.",
                        _ => ex.Message
                    };

                default:
                    return ex.Message;
            }
        }
    }
}
