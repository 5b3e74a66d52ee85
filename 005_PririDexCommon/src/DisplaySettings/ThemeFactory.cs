/*
 * Loads theme entries from the "Themes" configuration section during construction and exposes them
 * alongside a settable current theme.
 */
using Microsoft.Extensions.Configuration;

namespace PririDex.Common.DisplaySettings
{
    public class ThemeFactory
    {
        #region Properties
        public List<ThemeItem> Themes { get; } = new List<ThemeItem> { };
        public ThemeItem? CurrentTheme { get; set; }
        #endregion

        #region Constructors
        public ThemeFactory(IConfiguration config) => Init(config);
        #endregion

        #region Methods
        private void Init(IConfiguration configuration)
        {
            List<ThemeItem>? configItems = configuration.GetSection("Themes").Get<List<ThemeItem>>();
            // When the section is absent, binding yields null and Themes stays an empty list.
            if(configItems != null)
            {
                Themes.Clear();
                Themes.AddRange(configItems);
            }
        }
        #endregion
    }
}
