/*
 * Holds a user's display and system options and turns them into CSS text for the web client; each
 * option carries a Display description naming its setting. The CSS builders combine the user's
 * values with three sources: the theme catalogue passed in as ThemeFactory, the colour tables
 * behind ThemeColorPolicy and ThemeSurfaceTable, and database settings read through
 * IAccountManagement. Many builders apply the user's colours and fonts only while Theme is "auto"
 * or "default-main", and otherwise fall back to theme or fixed defaults. GetRootSettings is the
 * widest entry point: it builds root variables, per-theme primary colour CSS, auto-theme header
 * colours and grid text rules, and passes the theme to ConfigurationHelper. Two static members are
 * shared by every instance: a one-entry cache of the primary colour CSS and the set of colour
 * fallback warnings already logged.
 */
using PririDex.Common.DisplaySettings;
using PririDex.Common.Identity;
using PririDex.Common.Logging;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects.Grid;
using PririDex.Common.Objects.LinkList;
using PririDex.Common.Objects.Seltavan;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PririDex.Common.Models.DisplaySettings
{
    /// <summary>
    /// Optionen/Systemeinstellungen
    /// </summary>
    public class OptionModel
    {
        #region Einstellungen Grid / Tree - Erscheinungsbild

        /// <summary>
        /// Fallback colours for the auto theme's header bar, inactive tab and selected tab.
        /// ResolveWebStyleColor uses them when neither the option nor the database holds a usable
        /// colour. The header colour also frames profile card text boxes in
        /// GetProfileCardControlFrame.
        /// </summary>
        public const string DefaultKopfleisteColor = "#8BA0BC";
        public const string DefaultTabInactiveColor = "#A0B1C8";
        public const string DefaultTabSelectedColor = "#D8E1ED";

        /// <summary>
        /// Last primary colour and the CSS built for it, shared by all instances. GetThemeColorCss
        /// replaces the whole record in one step, so the stored colour and its CSS always belong
        /// together.
        /// </summary>
        private static ThemeColorCssCache _themeColorCssCache;
        public const string AccentTabsCssClass = "sm-accent-tabs";

        /// <summary>
        /// Letztes Fenster speichern
        /// </summary>
        [Display(Description = "#IXVONIXClient,Application,SaveLastView#BOOL#")]
        public bool SaveLastView { get; set; }

        /// <summary>
        /// DB-Versionen im Profilcard anzeigen?
        /// </summary>
        [Display(Description = "#IXVONIXClient,Tabreiter,Versionen#BOOL#")]
        public bool ShowVersions { get; set; }

        /// <summary>
        /// Ansicht vertikal oder horizontal versetzen
        /// </summary>
        [Display(Description = "#IXVONIXClient,Application,HorizontalView#BOOL#")]
        public bool HorizontalView { get; set; }

        /// <summary>
        /// Links kopieren
        /// </summary>
        [Display(Description = "#IXVONIXClient,ProfileCard,DefaultLinkCopy#BOOL#")]
        public bool CopyLinks { get; set; }

        /// <summary>
        /// Anzeige gelesen/ungelesen
        /// </summary>
        [Display(Description = "#IXVONIXClient,Application,ShowUnReadItemsBold#BOOL#")]
        public bool MarkUnreadObjects { get; set; }

        /// <summary>
        /// Theme-Auswahl des Benutzers, gespeichert als Theme-Name (z.B. "auto", "default-main").
        /// </summary>
        private string _theme = "auto";

        /// <summary>
        /// Every assignment goes through ThemeNames.Normalize. This matters because the CSS
        /// builders compare Theme with the exact strings "auto" and "default-main" and match it
        /// against theme Path values. The initial "auto" is stored in the field directly, without
        /// normalising.
        /// </summary>
        [Display(Description = "#IXVONIXClient,WEB,Theme#")]
        public string Theme { 
            get
            {
                return (_theme);
            }
            set
            {
                _theme = ThemeNames.Normalize(value);
            }
        }

        /// <summary>
        /// Grid-Hintergrundfarbe 1 (Zeile 1)
        /// </summary>
        [Display(Description = "#IXVONIXClient,GridView,BackColor#COLOR#")]
        public string GridAlternatingColor1 { get; set; }

        /// <summary>
        /// Grid-Hintergrundfarbe 2 (Zeile 2)
        /// </summary>
        [Display(Description = "#IXVONIXClient,GridView,AlternateBackColor#COLOR#")]
        public string GridAlternatingColor2 { get; set; }

        /// <summary>
        /// Grid-Selektionsfarbe
        /// </summary>
        [Display(Description = "#IXVONIXClient,GridView,SelectionColor#COLOR#")]
        public string GridSelectionColor { get; set; }

        /// <summary>
        /// Hover-Farbe
        /// </summary>
        [Display(Description = "#IXVONIXClient,RadWebGridView,GridHoverColor#COLOR#")]
        public string GridHoverColor { get; set; }

        /// <summary>
        /// Schriftfarbe im Grid
        /// </summary>
        [Display(Description = "#IXVONIXClient,GridView,ForeColor#COLOR#")]
        public string FontColor { get; set; }

        /// <summary>
        /// allgemeine Schriftfarbe
        /// </summary>
        [Display(Description = "#IXVONIXClient,Application,ForeColor#COLOR#")]
        public string GeneralFontColor { get; set; }

        /// <summary>
        /// Treeview Hintergrundfarbe
        /// </summary>
        [Display(Description = "#IXVONIXClient,TreeView,BackColor#COLOR#")]
        public string TreeBackColor { get; set; }

        /// <summary>
        /// Treeview Schriftfarbe
        /// </summary>
        [Display(Description = "#IXVONIXClient,TreeView,ForeColor#COLOR#")]
        public string TreeFontColor { get; set; }

        /// <summary>
        /// allgemeine Hintergrundfarbe
        /// </summary>
        [Display(Description = "#IXVONIXClient,Application,BackColor#COLOR#")]
        public string GeneralBackgroundColor { get; set; }

        /// <summary>
        /// Hintergrundfarbe Profilkarte Kopf
        /// </summary>
        [Display(Description = "#IXVONIXClient,WEB,ProfileCardColor1#COLOR#")]
        public string ProfileCardColor1 { get; set; }

        /// <summary>
        /// Hintergrundfarbe Profilkarte Tabreiter
        /// </summary>
        [Display(Description = "#IXVONIXClient,WEB,ProfileCardColor2#COLOR#")]
        public string ProfileCardColor2 { get; set; }

        /// <summary>
        /// Prozentsatz Schattierung Profilekarte Tabreiter
        /// </summary>
        [Display(Description = "#IXVONIXClient,WEB,ProfileCardGradient#INT#")]
        public string ProfileCardGradient { get; set; }

        /// <summary>
        /// Suchtreffer-Darstellung
        /// </summary>
        [Editable(true), Display(Name = "Suchtreffer-Darstellung", Description = "#IXVONIXClient,SearchSettings,DisplayMode#"), EnumDataType(typeof(SearchDisplayModeEnum))]
        public SearchDisplayModeEnum SearchDisplayMode { get; set; }

        /// <summary>
        /// Suchtreffer-Farbe
        /// </summary>
        [Display(Description = "#IXVONIXClient,SearchSettings,DisplayColor#")]
        public string SearchDisplayColor { get; set; }

        /// <summary>
        /// Farbe schreibgeschützter Felder
        /// </summary>
        [Display(Description = "#IXVONIXClient,Application,ReadonlyFieldColor#COLOR#")]
        public string ReadOnlyFieldColor { get; set; }

        /// <summary>
        /// Pflichtfeld-Farbe
        /// </summary>
        [Display(Description = "#IXVONIXClient,Application,RequiredFieldColor#COLOR#")]
        public string RequiredFieldColor { get; set; }
        public bool DebugMode { get; set; }
        [Display(Description = "#IXVONIXClient,Application,ControlColorNonEdit#COLOR#")]
        public string NonEditFieldColor { get; set; }

        /// <summary>
        /// Tab-Seiten Link Farbe
        /// </summary>
        [Display(Description = "#IXVONIXClient,LinkList,HLinkTabPageColor#COLOR#")]
        public string PcLinkTabColor { get; set; }

        /// <summary>
        /// Splitter Header Farbe
        /// </summary>
        [Display(Description = "#IXVONIXClient,WEB,SplitterColor#COLOR#")]
        public string SplitterColor { get; set; }

        /// <summary>
        /// Hauptfarbe des Themes
        /// </summary>
        [Display(Description = "#IXVONIXClient,WEB,PrimaryColor#COLOR#")]
        public string PrimaryColor { get; set; } = ThemeColorPolicy.DefaultPrimary;

        /// <summary>
        /// Hintergrundfarbe Kopfleiste (Auto-Theme)
        /// </summary>
        [Display(Description = "#IXVONIXClient,WebStyles,MainBackColorLight#")]
        public string KopfleisteColor { get; set; }

        /// <summary>
        /// Hintergrundfarbe Tab inaktiv (Auto-Theme)
        /// </summary>
        [Display(Description = "#IXVONIXClient,WebStyles,MainTabColorLight#")]
        public string TabInactiveColor { get; set; }

        /// <summary>
        /// Hintergrundfarbe Tab aktiv (Auto-Theme)
        /// </summary>
        [Display(Description = "#IXVONIXClient,WebStyles,MainTabColorSelectedLight#")]
        public string TabSelectedColor { get; set; }

        /// <summary>
        /// Grid Schriftart - Name und Größe getrennt mit Slash in "Name/Größe"
        /// </summary>
        [Display(Description = "#IXVONIXClient,GridView,Font#")]
        public string GridFont { get; set; } = "";

        /// <summary>
        /// Tree Schriftart
        /// </summary>
        [Display(Description = "#IXVONIXClient,TreeView,Font#")]
        public string TreeFont { get; set; } = "";

        /// <summary>
        /// Paging Zeilen
        /// </summary>
        [Display(Description = "#IXVONIXClient,RadWebGridView,Paging#INT#")]
        public string GridPaging { get; set; } = "100";

        /// <summary>
        /// Allgemeine Schriftart
        /// </summary>
        [Display(Description = "#IXVONIXClient,Application,Font#")]
        public string GeneralFont { get; set; } = "";
        
        /// <summary>
        /// Schriftart im Tabcontrol
        /// </summary>
        [Display(Description = "#IXVONIXClient,Application,TabFont#")]
        public string TabPageFont { get; set; } = "";

        /// <summary>
        /// Icongröße im Grid
        /// </summary>
        [Editable(true), Display(Name = "Icongröße", Description = "#IXVONIXClient,GridView,IconSize#"), EnumDataType(typeof(IconSizeEnum))]
        public IconSizeEnum IconSize { get; set; }

        /// <summary>
        /// Icongröße im Tree
        /// </summary>
        [Editable(true), Display(Name = "Icongröße", Description = "#IXVONIXClient,TreeView,IconSize#"), EnumDataType(typeof(IconSizeEnum))]
        public IconSizeEnum TreeIconSize { get; set; }

        public IconSizeEnum EffectiveTreeIconSize { get; set; }

        /// <summary>
        /// Tabreiters
        /// </summary>
        [Editable(true), Display(Name = "Tabreiter", Description = "#IXVONIXClient,LinkList,TabTextStyle#"), EnumDataType(typeof(TabTextStyleEnum))]
        public TabTextStyleEnum LinkListTabTextStyle { get; set; } = TabTextStyleEnum.IconsAndText;

        /// <summary>
        /// Hierarchische Links
        /// </summary>
        [Editable(true), Display(Name = "Hierarchische Links", Description = "#IXVONIXClient,LinkList,ShowHierarchicalLinks#"), EnumDataType(typeof(TabSettingsEnum))]
        public TabSettingsEnum LinkListShowHierachicalLinks { get; set; }

        /// <summary>
        /// Profile Card im Browser anzeigen
        /// </summary>
        public bool ShowProfileCard { get; set; } = true;

        /// <summary>
        /// Hash-Wert
        /// </summary>
        public string Hash { get; set; } = string.Empty;

        /// <summary>
        /// Turns the size half of a "Name/Size" font option into a CSS size. A bare number or a pt
        /// value is parsed with the current culture and written as whole points with the "#"
        /// format: "12" and "12pt" both give "12pt". A value ending in "px" keeps its unit, so
        /// "12px" stays "12px". Text that does not parse is passed on with "pt" replaced by "px".
        /// Either way the result is filtered by CssValue.
        /// </summary>
        private string CalculateFontSize(string value)
        {
            string result = value.Trim().Replace("pt", "px");
            // Check if the string contains only the numerical value:
            if (!value.EndsWith("px") && decimal.TryParse(value.Trim().ToUpper().Replace("PX", "").Replace("PT", ""), System.Globalization.NumberStyles.Any, null, out decimal _fontsize))
            {
                result = _fontsize.ToString("#") + "pt";
            }
            return CssValue(result);
        }

        /// <summary>
        /// Characters that would end the value, open or close a block or tag, or start an escape if
        /// inserted into a CSS declaration.
        /// </summary>
        private static readonly char[] CssValueDelimiters = { ';', '{', '}', '<', '>', '\\' };

        // Ein Wert darf die CSS-Deklaration, in die er eingesetzt wird, nicht beenden.
        private static bool IsCssValue(string value)
        {
            // Trailing whitespace and semicolons are removed before the check. So "red;" is
            // accepted, while "red;color:blue" is rejected for its inner semicolon. Control
            // characters such as line breaks are rejected as well.
            var content = (value ?? string.Empty).TrimEnd().TrimEnd(';');
            return content.IndexOfAny(CssValueDelimiters) < 0 && !content.Any(char.IsControl);
        }

        /// <summary>
        /// Returns the value unchanged when IsCssValue accepts it and an empty string otherwise. A
        /// rejected value therefore leaves an empty declaration such as "font-family: ;" instead of
        /// reaching the stylesheet.
        /// </summary>
        private static string CssValue(string value)
        {
            return IsCssValue(value) ? value : string.Empty;
        }

        /// <summary>
        /// Builds CSS for the main window tab links from TabPageFont, only when it is set and the
        /// theme is "auto" or "default-main"; otherwise the result is an empty string. The option
        /// is split at "/": the first part becomes the font family, the second the size via
        /// CalculateFontSize. Each goes in its own rule with the same selector. "Arial/10" gives
        /// font-family Arial and font-size 10pt; "/10" emits only the size rule.
        /// </summary>
        public string GetTabSettings(ThemeFactory themeFactory)
        {
            string result = string.Empty;

            if (!string.IsNullOrEmpty(this.TabPageFont))
                if (new string[] { "auto", "default-main" }.Contains(this.Theme))
                {
                    var fonts = this.TabPageFont.Split("/".ToCharArray());
                    if (fonts.Length > 0)
                        if (!string.IsNullOrWhiteSpace(fonts[0].Trim()))
                        {
                            result += Environment.NewLine;
                            result += ".sm-mainwindow .k-link {" + Environment.NewLine;
                            // A family that IsCssValue rejects still produces this rule, but with
                            // an empty font-family value.
                            result += "	font-family: " + CssValue(fonts[0].Trim()) + ";" + Environment.NewLine;
                            result += "}" + Environment.NewLine;
                            result += Environment.NewLine;
                        }
                    if (fonts.Length > 1)
                        if (!string.IsNullOrWhiteSpace(fonts[1].Trim()))
                        {
                            result += Environment.NewLine;
                            result += ".sm-mainwindow .k-link {" + Environment.NewLine;
                            result += "	font-size: " + CalculateFontSize(fonts[1]) + ";" + Environment.NewLine;
                            result += "}" + Environment.NewLine;
                            result += Environment.NewLine;
                        }
                }

            return result;
        }

        /// <summary>
        /// Assembles the root stylesheet text in this order: a :root block with header height and
        /// profile card gradient ends; the cached per-theme primary colour CSS; for "auto", a
        /// second :root block with header and tab colours; then grid text colour and grid font
        /// rules. An empty PrimaryColor is replaced by ThemeColorPolicy.DefaultPrimary before use.
        /// Every call also passes the theme to ConfigurationHelper.InvokeThemeChange, which
        /// receives the resolved colours only for "auto".
        /// </summary>
        public string GetRootSettings(ThemeFactory themeFactory, IAccountManagement state)
        {
            string result = string.Empty;

            var primaryColor = string.IsNullOrEmpty(this.PrimaryColor) ? ThemeColorPolicy.DefaultPrimary : this.PrimaryColor;
            result += Environment.NewLine;
            result += "	:root {" + Environment.NewLine;
            // The header height comes from GetMainHeaderHeight, so it is "0px" when the database
            // limits the user to a single window.
            result += "		--sm-main-header: " + this.GetMainHeaderHeight(themeFactory, state) + ";" + Environment.NewLine;
            result += "		--sm-profilecard-gradient-from: " + this.GetProfileCardGradientFrom(themeFactory) + ";" + Environment.NewLine;
            result += "		--sm-profilecard-gradient-to: " + this.GetProfileCardGradientTo(themeFactory) + ";" + Environment.NewLine;
            result += "	}";
            result += Environment.NewLine;
            result += GetThemeColorCss(primaryColor);

            // dbParam may be null. ResolveWebStyleColor then skips the database step and uses the
            // option value or the fixed default.
            Objects.Seltavan.DatabaseParameter dbParam = state.GetDatabaseParameter();

            if (this.Theme == "auto")
            {
                // Each colour is taken from the option first, the database second and the constant
                // last. ThemeColorPolicy.PickTextColor then picks a text colour for each
                // background. The tab indicator variable reuses the selected tab's text colour.
                var mainBack = ResolveWebStyleColor(this.KopfleisteColor, dbParam, "MainBackColorLight", DefaultKopfleisteColor);
                var tabInactive = ResolveWebStyleColor(this.TabInactiveColor, dbParam, "MainTabColorLight", DefaultTabInactiveColor);
                var tabSelected = ResolveWebStyleColor(this.TabSelectedColor, dbParam, "MainTabColorSelectedLight", DefaultTabSelectedColor);
                var mainText = ThemeColorPolicy.PickTextColor(mainBack);
                var tabInactiveText = ThemeColorPolicy.PickTextColor(tabInactive);
                var tabSelectedText = ThemeColorPolicy.PickTextColor(tabSelected);

                result += Environment.NewLine;
                result += "	:root {" + Environment.NewLine;
                result += "		--sm-main-tab-background-color: " + mainBack + ";" + Environment.NewLine;
                result += "		--sm-main-tab-fore-color: " + mainText + ";" + Environment.NewLine;
                result += "		--sm-main-tab-inactive-background-color: " + tabInactive + ";" + Environment.NewLine;
                result += "		--sm-main-tab-inactive-fore-color: " + tabInactiveText + ";" + Environment.NewLine;
                result += "		--sm-main-tabpage-background-color: " + tabSelected + ";" + Environment.NewLine;
                result += "		--sm-main-tabpage-fore-color: " + tabSelectedText + ";" + Environment.NewLine;
                result += "		--sm-main-tab-indicator-color: " + tabSelectedText + ";" + Environment.NewLine;
                result += "	}";
                result += Environment.NewLine;

                // The colours handed over here are the same values just written as CSS variables,
                // so both stay in step. Other themes pass only their name.
                ConfigurationHelper.InvokeThemeChange(new ThemeStyle()
                {
                    ThemeName = this.Theme,
                    MainBackColorLight = mainBack,
                    MainTabColorLight = tabInactive,
                    MainTabColorSelectedLight = tabSelected,
                    TextOnBack = mainText
                });
            }
            else
                ConfigurationHelper.InvokeThemeChange(new ThemeStyle()
                {
                    ThemeName = this.Theme
                });

            // This block runs when either GridFont or FontColor is set. Only the text colour part
            // is limited to the two default themes; the font rules further down are written for
            // any theme.
            if (!string.IsNullOrEmpty(this.GridFont) || !string.IsNullOrEmpty(this.FontColor))
            {
                if (new string[] { "auto", "default-main" }.Contains(this.Theme)
                    && !string.IsNullOrEmpty(this.FontColor))
                {
                    // Die Grid-Schriftfarbe wird gegen die Zeilen-, Hover- und Selektionsfarben korrigiert;
                    // weichen Hover- oder Selektionswert ab, werden sie eigens ausgegeben.
                    var swatch = ThemeColorPolicy.FindTheme("default-main")!;
                    // The text colour is always checked against the "default-main" swatch, even
                    // for "auto", with the primary colour resolved on that swatch. An exact
                    // "#FFFFFF" selection colour is swapped for "#B6FDC0", as in
                    // GetGridSettingsCss, so the text is tested against the colour the grid really
                    // paints. Other spellings of white, such as "#ffffff", are not swapped.
                    var faithful = ThemeColorPolicy.ResolveGridText(swatch, ThemeColorPolicy.Resolve(swatch, primaryColor).Primary,
                        this.FontColor, this.GridAlternatingColor1, this.GridAlternatingColor2,
                        this.GridHoverColor, this.GridSelectionColor == "#FFFFFF" ? "#B6FDC0" : this.GridSelectionColor);

                    // LogColorFallback writes each distinct message only once, so repeated page
                    // builds with the same FontColor produce a single warning.
                    if (faithful.UsedFallback)
                        LogColorFallback("Grid FontColor " + this.FontColor + " cannot reach the text contrast on its rows; black or white is used.");

                    result += Environment.NewLine;
                    result += ".sm-grid .k-table, " + Environment.NewLine;
                    result += ".sm-grid .k-data-table {" + Environment.NewLine;
                    result += "	Color: " + faithful.Normal + ";" + Environment.NewLine;
                    result += "}" + Environment.NewLine;
                    result += Environment.NewLine;

                    // Hover and selected rules are added only when the resolved colour for that
                    // state differs from the normal one. When all three are equal, the table rule
                    // above already covers every row state.
                    if (faithful.Hover != faithful.Normal || faithful.Selected != faithful.Normal)
                    {
                        result += ".sm-grid .k-table-row:is(:hover, .k-hover) > .k-table-td {" + Environment.NewLine;
                        result += "	color: " + faithful.Hover + ";" + Environment.NewLine;
                        result += "}" + Environment.NewLine;
                        result += ".sm-grid .k-table-row.k-selected > .k-table-td {" + Environment.NewLine;
                        result += "	color: " + faithful.Selected + ";" + Environment.NewLine;
                        result += "}" + Environment.NewLine;
                        result += Environment.NewLine;
                    }
                }

                if (!string.IsNullOrEmpty(this.GridFont))
                {
                    // Same "Name/Size" split as the tab font. An empty name or size part skips its
                    // rule, and the size goes through CalculateFontSize.
                    var fonts = this.GridFont.Split("/".ToCharArray());

                    result += Environment.NewLine;
                    if (fonts.Length > 0)
                        if (!string.IsNullOrWhiteSpace(fonts[0].Trim()))
                        {
                            result += ".k-grid {" + Environment.NewLine;
                            result += "	font-family: " + CssValue(fonts[0].Trim()) + ";" + Environment.NewLine;
                            result += "}" + Environment.NewLine;
                            result += Environment.NewLine;
                        }
                    if (fonts.Length > 1)
                        if (!string.IsNullOrWhiteSpace(fonts[1].Trim()))
                        {
                            // Die Schriftgröße wird auf .k-table-sm gesetzt.
                            result += ".k-table-sm {" + Environment.NewLine;
                            result += "	font-size: " + CalculateFontSize(fonts[1]) + ";" + Environment.NewLine;
                            result += "}" + Environment.NewLine;
                            result += Environment.NewLine;
                        }
                    result += Environment.NewLine;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the primary colour CSS for every theme in ThemeSurfaceTable.Themes. When the
        /// colour equals the one last built, the stored text is returned instead. A null colour is
        /// keyed as an empty string. Only one entry is kept, so alternating between two primary
        /// colours rebuilds the CSS on every switch.
        /// </summary>
        private static string GetThemeColorCss(string primaryColor)
        {
            var current = primaryColor ?? string.Empty;
            var cache = _themeColorCssCache;

            if (cache != null && cache.PrimaryColor == current)
                return cache.Css;

            var nl = Environment.NewLine;
            var target = new System.Text.StringBuilder();

            // Writes one rule block that sets the three Kendo primary colour variables for the
            // given selector.
            void EmitDeclaration(string selector, ThemeColorSet colors)
            {
                target.Append(nl).Append('\t').Append(selector).Append(" {").Append(nl);
                target.Append("\t\t--kendo-color-primary: ").Append(colors.Primary).Append(';').Append(nl);
                target.Append("\t\t--kendo-color-on-primary: ").Append(colors.OnPrimary).Append(';').Append(nl);
                target.Append("\t\t--kendo-color-primary-on-surface: ").Append(colors.PrimaryOnSurface).Append(';').Append(nl);
                target.Append("\t}").Append(nl);
            }

            // Writes one rule that prefixes each selector with the theme selector, joined by
            // commas on separate lines. With prefix "html:root[data-sm-theme='x']" and selectors
            // ".a" and ".b", it writes "html:root[data-sm-theme='x'] .a," and
            // "html:root[data-sm-theme='x'] .b", then a block holding the single declaration.
            void EmitStatePair(string prefix, IReadOnlyList<string> selectors, string declaration)
            {
                target.Append(nl).Append('\t');
                target.AppendJoin("," + nl + "\t", selectors.Select(selector => prefix + " " + selector));
                target.Append(" {").Append(nl).Append("\t\t").Append(declaration).Append(';').Append(nl).Append("\t}").Append(nl);
            }

            foreach (var theme in ThemeSurfaceTable.Themes)
            {
                // When the primary colour cannot meet this theme's contrast targets, black or
                // white is used instead. The warning names both colour and theme, so it is logged
                // once per pair.
                var colors = ThemeColorPolicy.Resolve(theme, primaryColor);
                if (colors.UsedFallback)
                    LogColorFallback($"PrimaryColor {primaryColor} cannot reach the contrast targets in {theme.Name}; black or white is used.");

                // Die Variablen werden je Theme über :root[data-sm-theme] gesetzt;
                // das Standardtheme erhält zusätzlich den Selektor html:root.
                var selector = "html:root[data-sm-theme='" + theme.Name + "']";

                // The plain html:root block supplies values when no data-sm-theme attribute is
                // present. When the attribute is present, the attribute selector is more specific
                // and its theme's block takes precedence.
                if (theme.Name == "default-main")
                    EmitDeclaration("html:root", colors);
                EmitDeclaration(selector, colors);

                // State rules are added only where the resolved hover or active text colour
                // differs from the plain on-primary colour. Likewise, the border rule below is
                // added only when the indicator colour differs from the primary colour. Otherwise
                // the variables alone carry the colours.
                if (colors.OnPrimaryHover != colors.OnPrimary || colors.OnPrimaryActive != colors.OnPrimary)
                {
                    EmitStatePair(selector, theme.HoverSelectors, "color: " + colors.OnPrimaryHover);
                    EmitStatePair(selector, theme.ActiveSelectors, "color: " + colors.OnPrimaryActive);
                }

                if (colors.PrimaryIndicator != colors.Primary)
                    EmitStatePair(selector, theme.BorderSelectors, "border-color: " + colors.PrimaryIndicator);
            }

            // The new record replaces the previous one with a single reference write, so a
            // concurrent reader sees either the old pair or the new one.
            var css = target.ToString();
            _themeColorCssCache = new ThemeColorCssCache(current, css);
            return css;
        }

        /// <summary>
        /// Der wirksame Wert von MainTabColorLight: der eigene Wert, sonst der DB-Wert
        /// (IXVONIXClient/WebStyles/MainTabColorLight), sonst der Default.
        /// </summary>
        public string GetEffectiveTabInactiveColor(IAccountManagement state)
        {
            // Same resolution as the auto-theme block of GetRootSettings, but it does not check
            // Theme, so it answers for every theme.
            return ResolveWebStyleColor(this.TabInactiveColor, state.GetDatabaseParameter(), "MainTabColorLight", DefaultTabInactiveColor);
        }

        /// <summary>
        /// Returns the option value, normalised by ThemeColorPolicy.TryNormalizeHex, when that
        /// accepts it. Otherwise it returns the database setting IXVONIXClient/WebStyles/key when
        /// accepted, and otherwise the fallback. A missing dbParam or setting skips the database
        /// step. A warning is logged only when one of the two sources was non-blank but unusable;
        /// when both are blank, the fallback is used silently.
        /// </summary>
        private static string ResolveWebStyleColor(string optionValue, DatabaseParameter dbParam, string key, string fallback)
        {
            if (ThemeColorPolicy.TryNormalizeHex(optionValue, out var normalized))
                return normalized;

            var configured = dbParam?.GetSetting("IXVONIXClient", "WebStyles", key, false)?.Value;
            if (ThemeColorPolicy.TryNormalizeHex(configured, out normalized))
                return normalized;

            if (!string.IsNullOrWhiteSpace(optionValue) || !string.IsNullOrWhiteSpace(configured))
                LogColorFallback($"WebStyles {key} '{optionValue}' / '{configured}' is not a #RRGGBB colour; {fallback} is used.");

            return fallback;
        }

        // Jede Meldung nur einmal protokollieren; die CSS wird bei jedem Aufruf neu zusammengesetzt.
        private static readonly ConcurrentDictionary<string, bool> LoggedColorFallbacks = new();

        /// <summary>
        /// The dictionary serves as a set: TryAdd returns false for a message already present, so
        /// only the first occurrence reaches Log4NetLogger. Messages that contain different values
        /// count as different messages.
        /// </summary>
        private static void LogColorFallback(string message)
        {
            if (LoggedColorFallbacks.TryAdd(message, true))
                Log4NetLogger.Warn(typeof(OptionModel), message);
        }

        /// <summary>
        /// For the two default themes, returns a rule that frames profile card text boxes with the
        /// fixed DefaultKopfleisteColor, not the user's KopfleisteColor. The declarations are
        /// joined without line breaks. Other themes get an empty string.
        /// </summary>
        public string GetProfileCardControlFrame()
        {
            string result = string.Empty;

            if (new string[] { "auto", "default-main" }.Contains(this.Theme))
            {
                result += Environment.NewLine;
                result += "    .sm-profilecard-page .sm-textbox-frame {";
                result += "        border-color: " + DefaultKopfleisteColor + ";";
                result += "        border: 1px solid " + DefaultKopfleisteColor + ";";
                result += "        border-top: 1px solid " + DefaultKopfleisteColor + ";";
                result += "    }";
                result += Environment.NewLine;
            }

            return result;
        }

        // Nur #RRGGBB zulassen: das Setting kommt aus der DB, ungültige Werte würden sonst ins Stylesheet gelangen.
        public string GetFulltextMatchCss()
        {
            // The \A and \z anchors require the whole string to be the colour, so even a trailing
            // newline fails the match. Anything else, null included, becomes "#FFB300".
            var color = Regex.IsMatch(SearchDisplayColor ?? string.Empty, @"\A#[0-9A-Fa-f]{6}\z", RegexOptions.CultureInvariant)
                ? SearchDisplayColor
                : "#FFB300";

            // Every mode except Ausgefuellt draws a 2px outline around the match. Ausgefuellt
            // fills the background instead, using !important to override normal background
            // declarations on the field and its inner inputs.
            if (SearchDisplayMode != SearchDisplayModeEnum.Ausgefuellt)
                return ".sm-profilecard-page .sm-fulltext-match { outline: 2px solid " + color + "; outline-offset: 1px; border-radius: 2px; }";

            // Die :is()-Liste trifft auch die inneren Eingabeelemente der Felder.
            return ".sm-profilecard-page .sm-fulltext-match, .sm-profilecard-page .sm-fulltext-match :is(.k-input, .k-input-inner, .k-picker, input, textarea) { background-color: " + color + " !important; border-radius: 2px; }";
        }

        /// <summary>
        /// Reads the maximum window count from the database: IXVONIXClient/Application/Windows on
        /// desktop, IXVONIXClient/WEB/MaxMobileWindows on mobile devices. Returns -1 when there is
        /// no database parameter, no setting, an empty value, or text that is not an integer. The
        /// reset after a failed TryParse is needed because TryParse sets its out value to 0 on
        /// failure. So "abc" would otherwise give 0 instead of -1, while "3" gives 3.
        /// </summary>
        public static int GetMaxWindows(IAccountManagement state)
        {
            int maxWindows = -1;
            if (!state.IsMobileDevice)
            {
                var dbParam = state.GetDatabaseParameter();
                if (dbParam != null)
                {
                    var maxWindowsSetting = dbParam.GetSetting("IXVONIXClient", "Application", "Windows", true);
                    if (maxWindowsSetting != null)
                    {
                        if (!string.IsNullOrEmpty(maxWindowsSetting.Value))
                        {
                            if (!int.TryParse(maxWindowsSetting.Value, out maxWindows))
                                maxWindows = -1;
                        }
                    }
                }
            }
            else
            {
                var dbParam = state.GetDatabaseParameter();
                if (dbParam != null)
                {
                    var maxWindowsSetting = dbParam.GetSetting("IXVONIXClient", "WEB", "MaxMobileWindows", true);
                    if (maxWindowsSetting != null)
                    {
                        if (!string.IsNullOrEmpty(maxWindowsSetting.Value))
                        {
                            if (!int.TryParse(maxWindowsSetting.Value, out maxWindows))
                                maxWindows = -1;
                        }
                    }
                }

            }
            return maxWindows;
        }

        /// <summary>
        /// A limit of exactly one window collapses the header to "0px". Otherwise it returns the
        /// MainHeaderHeight of the first theme entry whose Path equals Theme and whose height is
        /// non-blank. Matching entries with a blank height are skipped. If no entry qualifies, the
        /// result is "36px".
        /// </summary>
        public string GetMainHeaderHeight(ThemeFactory themeFactory, IAccountManagement state)
        {
            if (GetMaxWindows(state) == 1)
                return "0px";

            for (int i = 0; i < themeFactory.Themes.Count; i++)
            {
                if (themeFactory.Themes[i].Path == this.Theme)
                {
                    if (!string.IsNullOrWhiteSpace(themeFactory.Themes[i].MainHeaderHeight))
                    {
                        return themeFactory.Themes[i].MainHeaderHeight;
                    }
                }
            }
            return "36px"; // Default
        }

        /// <summary>
        /// Same lookup as GetMainHeaderHeight, also reading MainHeaderHeight, but without the
        /// window limit check, so the single-window rule does not apply here.
        /// </summary>
        public string GetLinkHeaderHeight(ThemeFactory themeFactory)
        {
            for (int i = 0; i < themeFactory.Themes.Count; i++)
            {
                if (themeFactory.Themes[i].Path == this.Theme)
                {
                    if (!string.IsNullOrWhiteSpace(themeFactory.Themes[i].MainHeaderHeight))
                    {
                        return themeFactory.Themes[i].MainHeaderHeight;
                    }
                }
            }
            return "36px"; // Default
        }

        /// <summary>
        /// Returns the theme's FrameTextColor instead of inputColor only when two things hold: the
        /// first matching entry with a non-blank value holds something other than "default", and
        /// inputColor equals matchColor exactly. With matchColor and inputColor both "#000000" and
        /// FrameTextColor "#EEEEEE", the result is "#EEEEEE". With inputColor "#333333", the result
        /// stays "#333333". Without a matching entry, inputColor is returned.
        /// </summary>
        public string GetFrameTextColor(ThemeFactory themeFactory, string matchColor, string inputColor)
        {
            for (int i = 0; i < themeFactory.Themes.Count; i++)
            {
                if (themeFactory.Themes[i].Path == this.Theme)
                {
                    if (!string.IsNullOrWhiteSpace(themeFactory.Themes[i].FrameTextColor))
                    {
                        if (themeFactory.Themes[i].FrameTextColor == "default" || inputColor != matchColor)
                        {
                            return inputColor;
                        }
                        else
                        {
                            return themeFactory.Themes[i].FrameTextColor;
                        }
                    }
                }
            }
            return inputColor;
        }

        /// <summary>
        /// Same rule as GetFrameTextColor, applied to the theme's TextColor. GetReadableTextColor
        /// calls it with matchColor "#000000".
        /// </summary>
        public string GetTextColor(ThemeFactory themeFactory, string matchColor, string inputColor)
        {
            for (int i = 0; i < themeFactory.Themes.Count; i++)
            {
                if (themeFactory.Themes[i].Path == this.Theme)
                {
                    if (!string.IsNullOrWhiteSpace(themeFactory.Themes[i].TextColor))
                    {
                        if (themeFactory.Themes[i].TextColor == "default" || inputColor != matchColor)
                        {
                            return inputColor;
                        }
                        else
                        {
                            return themeFactory.Themes[i].TextColor;
                        }
                    }
                }
            }
            return inputColor;
        }

        /// <summary>
        /// Oberflächenfarben des aktuellen Themes, sonst des Standardthemes.
        /// </summary>
        public ThemeSurfaces GetSwatch()
        {
            // Supplies the surfaces and OnAppSurface colour that the text helpers below and
            // GetInvalidObjectCss test against.
            return ThemeColorPolicy.FindTheme(Theme) ?? ThemeColorPolicy.FindTheme("default-main")!;
        }

        /// <summary>
        /// Liefert eine lesbare Schriftfarbe: gegen einen opaken Füllton, sonst die Theme-Schriftfarbe
        /// oder eine gegen die Oberflächen- und Profilkartenfarben korrigierte Farbe.
        /// </summary>
        public string GetReadableTextColor(ThemeFactory themeFactory, string color, string fill)
        {
            // The fill is trimmed of surrounding whitespace and a trailing semicolon. A value such
            // as "#AABBCC;" therefore still reaches the opacity test as a colour.
            var swatch = fill?.Trim().TrimEnd(';').Trim();

            // Against an opaque fill, the colour is adjusted for that fill alone, using the 4.6
            // target shared by the other text helpers here.
            if (ThemeColorPolicy.IsOpaqueColor(swatch))
                return ThemeColorPolicy.AdjustText(color!, new[] { swatch! }, 4.6).Color;

            // Ohne opaken Hintergrund: zuerst die Schriftfarbe des Themes, sonst Korrektur gegen die Oberflächen.
            var themed = GetTextColor(themeFactory, "#000000", color!);
            // Passing "#000000" as matchColor means a theme text colour replaces only pure black
            // input. Any change made there is returned without the surface correction.
            if (themed != color)
                return themed;

            // Otherwise the colour is adjusted against every opaque surface of the current swatch
            // plus both profile card gradient colours at once. Non-opaque entries are dropped
            // first.
            var backgrounds = GetSwatch().Surfaces
                .Concat(new[] { GetProfileCardGradientFrom(themeFactory), GetProfileCardGradientTo(themeFactory) })
                .Where(ThemeColorPolicy.IsOpaqueColor);
            return ThemeColorPolicy.AdjustText(color!, backgrounds, 4.6).Color;
        }

        /// <summary>
        /// Die gegen einen opaken Füllton korrigierte Schriftfarbe des Themes. Null, wenn keine
        /// Korrektur nötig ist oder der Füllton nicht opak ist.
        /// </summary>
        public string GetThemeTextOnFill(string fill)
        {
            // A null or non-opaque fill returns null at once. Otherwise the swatch's OnAppSurface
            // colour is adjusted against the fill, and null is returned when AdjustText leaves
            // that colour unchanged.
            if (!ThemeColorPolicy.IsOpaqueColor(fill))
                return null;

            var background = GetSwatch().OnAppSurface;
            var corrected = ThemeColorPolicy.AdjustText(background, new[] { fill! }, 4.6).Color;
            return corrected != background ? corrected : null;
        }

        /// <summary>
        /// CSS für ungültige Objekte: rote Schriftfarbe, an die Zeilen-, Hover- und Selektionsfarben angepasst.
        /// </summary>
        public string GetInvalidObjectCss()
        {
            // The red text is resolved the same way as the grid font colour in GetRootSettings.
            // For the two default themes, the user's row, hover and selection colours are passed
            // in, with a "#FFFFFF" selection colour swapped for "#B6FDC0". Other themes pass null
            // for all four. The three rules returned cover normal, hovered and selected invalid
            // rows, and use !important to override other colour rules on those cells.
            var swatch = GetSwatch();
            var defaultTheme = new[] { "auto", "default-main" }.Contains(Theme);
            var text = ThemeColorPolicy.ResolveGridText(swatch, ThemeColorPolicy.Resolve(swatch, PrimaryColor).Primary, "#FF0000",
                defaultTheme ? this.GridAlternatingColor1 : null, defaultTheme ? this.GridAlternatingColor2 : null,
                defaultTheme ? this.GridHoverColor : null,
                defaultTheme ? this.GridSelectionColor == "#FFFFFF" ? "#B6FDC0" : this.GridSelectionColor : null);
            var nl = Environment.NewLine;

            // Zeilen mit .sm-trash-row sind ausgenommen.
            return ".k-grid .k-table-row.invalid-object:not(.sm-trash-row) > .k-table-td { color: " + text.Normal + " !important; }" + nl
                + ".k-grid .k-table-row.invalid-object:not(.sm-trash-row):is(:hover, .k-hover) > .k-table-td { color: " + text.Hover + " !important; }" + nl
                + ".k-grid .k-table-row.invalid-object:not(.sm-trash-row).k-selected > .k-table-td { color: " + text.Selected + " !important; }" + nl;
        }

        /// <summary>
        /// The default is the Win32 colour value 13816575 converted through ColorTranslator. It is
        /// written as "#", two hex digits each for red, green and blue, then a semicolon.
        /// RequiredFieldColor replaces it only when four conditions hold: the theme is one of the
        /// two default themes, the value is non-blank, it differs from DatabaseParameter.EmptyValue
        /// after upper-casing, and IsCssValue accepts it.
        /// </summary>
        public string GetProfileCardRequired(ThemeFactory themeFactory)
        {
            Color ccolor = System.Drawing.ColorTranslator.FromWin32(13816575);
            string result = $"#{ccolor.R:X2}{ccolor.G:X2}{ccolor.B:X2};";
            if (new string[] { "auto", "default-main" }.Contains(this.Theme) && !string.IsNullOrWhiteSpace(this.RequiredFieldColor)
                && this.RequiredFieldColor.ToUpper() != DatabaseParameter.EmptyValue && IsCssValue(this.RequiredFieldColor))
                return RequiredFieldColor;
            return result;
        }

        /// <summary>
        /// Applies the same acceptance rules as GetProfileCardRequired to NonEditFieldColor. When
        /// they fail, it returns an empty string instead of a fixed colour.
        /// </summary>
        public string GetProfileCardNonEdit(ThemeFactory themeFactory)
        {
            Color ccolor = System.Drawing.ColorTranslator.FromWin32(13816575);
            string result = string.Empty;
            if (new string[] { "auto", "default-main" }.Contains(this.Theme) && !string.IsNullOrWhiteSpace(this.NonEditFieldColor)
                && this.NonEditFieldColor.ToUpper() != DatabaseParameter.EmptyValue && IsCssValue(this.NonEditFieldColor))
                return NonEditFieldColor;
            return result;
        }

        /// <summary>
        /// Takes the user's ReadOnlyFieldColor under the same acceptance rules as the other profile
        /// card colours. Failing that, it takes the first theme entry with this Path and a
        /// non-blank ProfileCardReadonlyColor, and finally "#FFFFD7".
        /// </summary>
        public string GetProfileCardReadonlyColor(ThemeFactory themeFactory)
        {
            if (new string[] { "auto", "default-main" }.Contains(this.Theme) && !string.IsNullOrWhiteSpace(this.ReadOnlyFieldColor)
                && this.ReadOnlyFieldColor.ToUpper() != DatabaseParameter.EmptyValue && IsCssValue(this.ReadOnlyFieldColor))
                return ReadOnlyFieldColor;
            for (int i = 0; i < themeFactory.Themes.Count; i++)
            {
                if (themeFactory.Themes[i].Path == this.Theme && !string.IsNullOrWhiteSpace(themeFactory.Themes[i].ProfileCardReadonlyColor))
                    return themeFactory.Themes[i].ProfileCardReadonlyColor;
            }
            return "#FFFFD7";
        }

        /// <summary>
        /// Same order as GetProfileCardReadonlyColor: ProfileCardColor1, then the theme's
        /// ProfileCardGradientFrom, then "#DEE9F5". Although result is set to "#DEE9F5" first, a
        /// matching theme entry still replaces it.
        /// </summary>
        public string GetProfileCardGradientFrom(ThemeFactory themeFactory)
        {
            string result = "";
            if (new string[] { "auto", "default-main" }.Contains(this.Theme) && !string.IsNullOrWhiteSpace(this.ProfileCardColor1)
                && this.ProfileCardColor1.ToUpper() != DatabaseParameter.EmptyValue && IsCssValue(this.ProfileCardColor1))
                return ProfileCardColor1;
            else
                result = "#DEE9F5";
            for (int i = 0; i < themeFactory.Themes.Count; i++)
            {
                if (themeFactory.Themes[i].Path == this.Theme && !string.IsNullOrWhiteSpace(themeFactory.Themes[i].ProfileCardGradientFrom))
                    return themeFactory.Themes[i].ProfileCardGradientFrom;
            }
            return result;
        }

        /// <summary>
        /// Counterpart for the other gradient end: ProfileCardColor2, then the theme's
        /// ProfileCardGradientTo, then "#EFF6FD". Both ends feed the gradient variables in
        /// GetRootSettings and the backgrounds checked by GetReadableTextColor.
        /// </summary>
        public string GetProfileCardGradientTo(ThemeFactory themeFactory)
        {
            if (new string[] { "auto", "default-main" }.Contains(this.Theme) && !string.IsNullOrWhiteSpace(this.ProfileCardColor2)
                && this.ProfileCardColor2.ToUpper() != DatabaseParameter.EmptyValue && IsCssValue(this.ProfileCardColor2))
                return ProfileCardColor2;
            for (int i = 0; i < themeFactory.Themes.Count; i++)
            {
                if (themeFactory.Themes[i].Path == this.Theme && !string.IsNullOrWhiteSpace(themeFactory.Themes[i].ProfileCardGradientTo))
                    return themeFactory.Themes[i].ProfileCardGradientTo;
            }
            return "#EFF6FD";
        }

        /// <summary>
        /// For the two default themes with a SplitterColor set, paints the splitter bar and its
        /// hover, focus and drag-ghost states in the same colour, so the bar keeps one colour
        /// during interaction. Text uses the Kendo on-app-surface variable, falling back to
        /// "#3d3d3d". A colour rejected by CssValue leaves empty background declarations.
        /// </summary>
        public string GetSplitterSettingsCss()
        {
            string result = string.Empty;

            if (new string[] { "auto", "default-main" }.Contains(this.Theme))
                if (!string.IsNullOrWhiteSpace(this.SplitterColor))
                {
                    result += "    .k-splitbar {" + Environment.NewLine;
                    result += "        background-color: " + CssValue(this.SplitterColor) + ";" + Environment.NewLine;
                    result += "    }" + Environment.NewLine;
                    result += Environment.NewLine;
                    result += "    .k-splitter .k-splitbar:hover," + Environment.NewLine;
                    result += "    .k-splitter .k-splitbar.k-hover," + Environment.NewLine;
                    result += "    .k-splitter .k-splitbar-horizontal-hover," + Environment.NewLine;
                    result += "    .k-splitter .k-splitbar-vertical-hover," + Environment.NewLine;
                    result += "    .k-splitter .k-splitbar:focus," + Environment.NewLine;
                    result += "    .k-splitter .k-splitbar.k-focus," + Environment.NewLine;
                    result += "    .k-splitter .k-ghost-splitbar {" + Environment.NewLine;
                    result += "        color: var(--kendo-color-on-app-surface, #3d3d3d);" + Environment.NewLine;
                    result += "        background-color: " + CssValue(this.SplitterColor) + ";" + Environment.NewLine;
                    result += "    }" + Environment.NewLine;
                    result += Environment.NewLine;
                }

            return result;
        }

        /// <summary>
        /// Returns an empty string for themes other than "auto" and "default-main". Otherwise it
        /// emits each of the following only when set: the tree font family and size from the
        /// "Name/Size" TreeFont option, the background for both the tree container and the tree
        /// view, and the text colour.
        /// </summary>
        public string GetTreeSettingsCss()
        {
            string result = string.Empty;

            if (!new string[] { "auto", "default-main" }.Contains(this.Theme))
                return result;

            if (!string.IsNullOrWhiteSpace(this.TreeFont))
            {
                var fonts = this.TreeFont.Split("/".ToCharArray());
                if (fonts.Length > 0)
                    if (!string.IsNullOrWhiteSpace(fonts[0]))
                    {
                        result += "    .sm-tree .k-treeview {" + Environment.NewLine;
                        result += "        font-family: " + CssValue(fonts[0].Trim()) + ";" + Environment.NewLine;
                        result += "    }" + Environment.NewLine;
                        result += Environment.NewLine;
                    }
                if (fonts.Length > 1)
                    if (!string.IsNullOrWhiteSpace(fonts[1]))
                    {
                        result += "    .sm-tree .k-treeview {" + Environment.NewLine;
                        result += "        font-size: " + CalculateFontSize(fonts[1]) + ";" + Environment.NewLine;
                        result += "    }" + Environment.NewLine;
                        result += Environment.NewLine;
                    }
            }

            if (!string.IsNullOrWhiteSpace(this.TreeBackColor))
            {
                result += "    .sm-tree," + Environment.NewLine;
                result += "    .sm-tree .k-treeview {" + Environment.NewLine;
                result += "        background-color: " + CssValue(this.TreeBackColor) + ";" + Environment.NewLine;
                result += "    }" + Environment.NewLine;
                result += Environment.NewLine;
            }

            if (!string.IsNullOrWhiteSpace(this.TreeFontColor))
            {
                result += "    .sm-tree .k-treeview {" + Environment.NewLine;
                result += "        color: " + CssValue(this.TreeFontColor) + ";" + Environment.NewLine;
                result += "    }" + Environment.NewLine;
                result += Environment.NewLine;
            }

            return result;
        }

        /// <summary>
        /// The sticky-cell rule is written for every theme, letting sticky columns inherit their
        /// row's background. The remaining rules apply only to the two default themes: alternating
        /// row colours, the selection colour for grid cells and selected tree items, and the hover
        /// colour for grid rows and tree items.
        /// </summary>
        public string GetGridSettingsCss()
        {
            string result = string.Empty;
            // Wirksame Selektionsfarbe: Weiß wird durch ein lesbares Grün ersetzt.
            var selectionColor = CssValue(GridSelectionColor == "#FFFFFF"
                ? "#B6FDC0"
                : GridSelectionColor);

            result += Environment.NewLine;
            result += "    .sm-grid .k-master-row .k-grid-content-sticky," + Environment.NewLine;
            result += "    .sm-grid .k-master-row.k-alt .k-grid-content-sticky {" + Environment.NewLine;
            result += "        background-color: inherit;" + Environment.NewLine;
            result += "    }" + Environment.NewLine;
            result += Environment.NewLine;
            if (new string[] { "auto", "default-main" }.Contains(this.Theme))
            {
                if (!string.IsNullOrEmpty(this.GridAlternatingColor1))
                {
                    result += "    .sm-grid .k-grid-table .k-master-row {" + Environment.NewLine;
                    result += "        background-color: " + CssValue(this.GridAlternatingColor1) + ";" + Environment.NewLine;
                    result += "    }" + Environment.NewLine;
                    result += Environment.NewLine;
                }
                if (!string.IsNullOrEmpty(this.GridAlternatingColor2))
                {
                    result += "    .sm-grid .k-grid-table .k-table-alt-row {" + Environment.NewLine;
                    result += "        background-color: " + CssValue(this.GridAlternatingColor2) + ";" + Environment.NewLine;
                    result += "    }" + Environment.NewLine;
                    result += Environment.NewLine;
                }
                // An empty selectionColor skips both selection rules; this includes a colour
                // rejected by CssValue. Selected tree items also get their text reset to the
                // on-app-surface colour so it stays matched to the theme over the new fill.
                if (!string.IsNullOrEmpty(selectionColor))
                {
                    result += "    .k-grid .k-table-row.k-selected>.k-table-td:not(.k-group-cell) {" + Environment.NewLine;
                    result += "        background-color: " + selectionColor + ";" + Environment.NewLine;
                    result += "    }" + Environment.NewLine;
                    result += Environment.NewLine;
                    result += "    .k-treeview-item-content.k-selected {" + Environment.NewLine;
                    result += "        background-color: " + selectionColor + ";" + Environment.NewLine;
                    result += "        color: var(--kendo-color-on-app-surface, #3d3d3d);" + Environment.NewLine;
                    result += "    }" + Environment.NewLine;
                    result += Environment.NewLine;
                }

                if (!string.IsNullOrEmpty(this.GridHoverColor))
                {
                    result += "    .sm-grid .k-grid-table .k-master-row.k-alt:hover {" + Environment.NewLine;
                    result += "        background-color: " + CssValue(this.GridHoverColor) + ";" + Environment.NewLine;
                    result += "    }" + Environment.NewLine;
                    result += Environment.NewLine;
                    result += "    .sm-grid .k-grid-table .k-table-row.k-master-row:hover {" + Environment.NewLine;
                    result += "        background-color: " + CssValue(this.GridHoverColor) + ";" + Environment.NewLine;
                    result += "    }" + Environment.NewLine;
                    result += Environment.NewLine;
                    result += "    .k-treeview-item-content:hover, .k-treeview-item-content.k-selected:hover {" + Environment.NewLine;
                    result += "        background-color: " + CssValue(this.GridHoverColor) + ";" + Environment.NewLine;
                    result += "    }" + Environment.NewLine;
                    result += Environment.NewLine;
                }
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Startparameter als Vorbelegung je BoUId und BdId löschen
        /// </summary>
        public bool? RestoreDefaultData { get; set; }

        /// <summary>
        /// Einstellungen unternehmensweit speichern bzw. aktualisieren
        /// </summary>
        public bool? SetDefaults { get; set; }

        /// <summary>
        /// Einstellungen unternehmensweit speichern bzw. aktualisieren
        /// </summary>
        public bool? CompanyLevel { get; set; }
        /// <summary>
        /// Aktualisierte Einstellungsfelder
        /// </summary>
        public List<string> ChangedKeys { get; set; }
        /// <summary>
        /// Persönliche Überschreibungen, die aus der Datenbank entfernt werden dürfen
        /// </summary>
        public List<string> ReplacePersonalKeys { get; set; }

        /// <summary>
        /// Hält fest, ob der Benutzer unternehmensweite Einstellungen ändern darf.
        /// </summary>
        public bool? CanEditCompanySettings { get; set; }
        /// <summary>
        /// Nur unternehmensweite Änderungen speichern.
        /// </summary>
        public bool? CompanyOnly { get; set; }

        /// <summary>
        /// Erfolgreich gespeichert
        /// </summary>
        public bool? Succeeded { get; set; }

        /// <summary>
        /// Serialises the model's public properties as indented JSON with camelCase names,
        /// including the save flags and Hash. Theme is written through its property; the private
        /// _theme field is not serialised.
        /// </summary>
        public override string ToString()
        {
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true
            };
            return JsonSerializer.Serialize(this, options);
        }

        /// <summary>
        /// The single cache entry for GetThemeColorCss: the primary colour used as the key, and the
        /// CSS built for it.
        /// </summary>
        private sealed record ThemeColorCssCache(string PrimaryColor, string Css);
    }
}
