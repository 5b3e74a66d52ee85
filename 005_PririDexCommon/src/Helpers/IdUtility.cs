/*
 * Produces 13-character ids from a counter that is seeded with the current UTC ticks and raised
 * atomically on each call. As a result, ids handed out within one process are distinct even across
 * threads.
 */
namespace PririDex.Common.Helpers
{
    public static class IdUtility
    {
        static long _lastId = DateTime.UtcNow.Ticks;

        /// <summary>
        /// The 32 symbols give one character per 5 bits: index 0 is 'A' and index 31 is '9'.
        /// </summary>
        static readonly char[] Encode32Chars = "ABCDEFGHIJKLMNOPQRSTUV0123456789".ToCharArray();

        static public string GetNextId()
        {
            return GenerateId(Interlocked.Increment(ref _lastId));
        }

        static string GenerateId(long id)
        {
            return string.Create(13, id, (Span<char> buffer, long value) =>
            {
                char[] chars = Encode32Chars;
                // Each character encodes 5 bits, from the highest bits down. For a positive value,
                // the top group holds only bits 60 to 62, so the first character is always one of
                // 'A' to 'H'.
                buffer[0] = chars[(value >> 60) & 0x1F];
                buffer[1] = chars[(value >> 55) & 0x1F];
                buffer[2] = chars[(value >> 50) & 0x1F];
                buffer[3] = chars[(value >> 45) & 0x1F];
                buffer[4] = chars[(value >> 40) & 0x1F];
                buffer[5] = chars[(value >> 35) & 0x1F];
                buffer[6] = chars[(value >> 30) & 0x1F];
                buffer[7] = chars[(value >> 25) & 0x1F];
                buffer[8] = chars[(value >> 20) & 0x1F];
                buffer[9] = chars[(value >> 15) & 0x1F];
                buffer[10] = chars[(value >> 10) & 0x1F];
                buffer[11] = chars[(value >> 5) & 0x1F];
                buffer[12] = chars[(value >> 0) & 0x1F];
            });
        }
    }
}
