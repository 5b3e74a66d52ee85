/*
 * One translated text for a control, keyed by Key and SubKey within a language; BuildLanguageData
 * fills it from a row and leaves absent columns at these defaults.
 */
namespace PririDex.Common.Objects.Language
{
    public class LanguageItem
    {
        public int LanguageId { get; set; } = -1;
        public string Language { get; set; } = string.Empty;
        public string ProductIdent { get; set; } = string.Empty;
        public string FormName { get; set; } = string.Empty;
        public string Key { get; set; } = string.Empty;
        public string SubKey { get; set; } = string.Empty;
        public string Caption { get; set; } = string.Empty;

        public string Hint { get; set; } = string.Empty;
        /// <summary>
        /// -1 marks a layout or color value the source row did not supply.
        /// </summary>
        public int Height { get; set; } = -1;
        public int Width { get; set; } = -1;
        public int Left { get; set; } = -1;
        public int Top { get; set; } = -1;
        public int Color { get; set; } = -1;
        public string Font { get; set; } = string.Empty;
        public string Data { get; set; } = string.Empty;

        /// <summary>
        /// True when Caption or Data is non-empty, the same two fields GetText chooses from.
        /// </summary>
        public bool HasText()
        {
            return (!string.IsNullOrEmpty(Caption) || !string.IsNullOrEmpty(Data));
        }

        public string GetText()
        {
            // Data wins whenever it is non-empty; otherwise Caption is returned, which may itself
            // be empty.
            if (!string.IsNullOrEmpty(Data))
            {
                return Data;
            }
            else
            {
                return Caption;
            }
        }
    }
}
