/*
 * Maps short type tokens to eight built-in .NET types and back. Token lookup ignores letter case
 * and surrounding whitespace.
 */
namespace PririDex.Common.Objects
{
    internal static class SafeTypeMap
    {
        private static readonly Dictionary<string, Type> TokenToType =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["string"] = typeof(string),
                ["int"] = typeof(int),
                ["long"] = typeof(long),
                ["decimal"] = typeof(decimal),
                ["double"] = typeof(double),
                ["bool"] = typeof(bool),
                ["datetime"] = typeof(DateTime),
                ["guid"] = typeof(Guid),
            };

        /// <summary>
        /// Built by inverting the token table. Each type has exactly one token, so the inversion
        /// has no duplicate keys.
        /// </summary>
        private static readonly Dictionary<Type, string> TypeToToken =
            TokenToType.ToDictionary(kv => kv.Value, kv => kv.Key);

        /// <summary>
        /// A type with no mapping gives an empty string rather than null.
        /// </summary>
        public static string ToToken(Type t) =>
            TypeToToken.TryGetValue(t, out string? token) ? token : string.Empty;

        /// <summary>
        /// Null, blank or unknown tokens give null, while " Int " gives typeof(int).
        /// </summary>
        public static Type? FromToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            return TokenToType.TryGetValue(token.Trim(), out Type? type) ? type : null;
        }
    }
}
