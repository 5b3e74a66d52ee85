/*
 * Orders language items ordinally by language name, then by caption, for the Version hash in
 * BuildLanguageData; a null item compares equal to anything.
 */
namespace PririDex.Common.Objects.Language
{
    public class LngItemSortComparer : IComparer<LanguageItem>
    {
        public int Compare(LanguageItem? x, LanguageItem? y)
        {
            if (x == null || y == null)
                return 0;
            if (x.Language != y.Language)
            {
                return string.CompareOrdinal(x.Language, y.Language);
            }
            return string.CompareOrdinal(x.Caption, y.Caption);
        }
    }
}
