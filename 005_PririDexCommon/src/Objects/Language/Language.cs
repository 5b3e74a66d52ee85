/*
 * One language as built by LanguageData.BuildLanguageData: its numeric id, name, icon and the
 * translated items loaded for it.
 */
namespace PririDex.Common.Objects.Language
{
    public class Language
    {
        public int Id { get; set; } = -1;
        public string Name { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        public List<LanguageItem> Items { get; set; } = new List<LanguageItem>();
    }
}
