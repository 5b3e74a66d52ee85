// Stand-in for Telerik UI for Blazor: SVG icons. Each built-in icon draws a plain text glyph.
namespace Telerik.SvgIcons;

public interface ISvgIcon
{
    string Name { get; }
    string Content { get; }
    string ViewBox { get; }
}

public class SvgIconBase : ISvgIcon
{
    public string Name { get; set; }
    public string Content { get; set; }
    public string ViewBox { get; set; } = "0 0 16 16";
}

public static class SvgIcon
{
    /// <summary>
    /// Content is an SVG text element holding one character, centred for the 16-unit ViewBox set in
    /// SvgIconBase. The library's icons carry vector path markup instead.
    /// </summary>
    static ISvgIcon Glyph(string name, string glyph) => new SvgIconBase
    {
        Name = name,
        Content = "<text x=\"8\" y=\"12.5\" text-anchor=\"middle\" font-size=\"12\" fill=\"currentColor\">" + glyph + "</text>",
    };

    public static ISvgIcon ArrowDown => Glyph("arrow-down", "↓");
    public static ISvgIcon ArrowLeft => Glyph("arrow-left", "←");
    public static ISvgIcon ArrowRotateCcw => Glyph("arrow-rotate-ccw", "↺");
    public static ISvgIcon ArrowUp => Glyph("arrow-up", "↑");
    public static ISvgIcon Bookmark => Glyph("bookmark", "🔖");
    public static ISvgIcon Calendar => Glyph("calendar", "📅");
    public static ISvgIcon CalendarDate => Glyph("calendar-date", "📆");
    public static ISvgIcon CaretAltDown => Glyph("caret-alt-down", "▾");
    public static ISvgIcon CaretAltUp => Glyph("caret-alt-up", "▴");
    public static ISvgIcon Check => Glyph("check", "✓");
    public static ISvgIcon CheckCircle => Glyph("check-circle", "✔");
    public static ISvgIcon ChevronDown => Glyph("chevron-down", "⌄");
    public static ISvgIcon ChevronRight => Glyph("chevron-right", "›");
    public static ISvgIcon Clipboard => Glyph("clipboard", "📋");
    public static ISvgIcon ClipboardText => Glyph("clipboard-text", "📋");
    public static ISvgIcon Copy => Glyph("copy", "⧉");
    public static ISvgIcon CopyFormat => Glyph("copy-format", "⧉");
    public static ISvgIcon Delete => Glyph("delete", "✕");
    public static ISvgIcon FileExcel => Glyph("file-excel", "X");
    public static ISvgIcon FileHeader => Glyph("file-header", "▤");
    public static ISvgIcon FilesError => Glyph("files-error", "⚠");
    public static ISvgIcon Filter => Glyph("filter", "⏷");
    public static ISvgIcon FilterClear => Glyph("filter-clear", "⊘");
    public static ISvgIcon Gear => Glyph("gear", "⚙");
    public static ISvgIcon HyperlinkOpen => Glyph("hyperlink-open", "↗");
    public static ISvgIcon Image => Glyph("image", "▣");
    public static ISvgIcon InfoCircle => Glyph("info-circle", "ⓘ");
    public static ISvgIcon Inherited => Glyph("inherited", "⤷");
    public static ISvgIcon MapMarker => Glyph("map-marker", "⌖");
    public static ISvgIcon Menu => Glyph("menu", "☰");
    public static ISvgIcon MoreHorizontal => Glyph("more-horizontal", "…");
    public static ISvgIcon Pencil => Glyph("pencil", "✎");
    public static ISvgIcon Pin => Glyph("pin", "📌");
    public static ISvgIcon PlayOutline => Glyph("play-outline", "▷");
    public static ISvgIcon Plus => Glyph("plus", "+");
    public static ISvgIcon Reorder => Glyph("reorder", "⇅");
    public static ISvgIcon Reset => Glyph("reset", "⟲");
    public static ISvgIcon SetColumnPosition => Glyph("set-column-position", "⇹");
    public static ISvgIcon SortClear => Glyph("sort-clear", "⇵");
    public static ISvgIcon Sum => Glyph("sum", "Σ");
    public static ISvgIcon Trash => Glyph("trash", "🗑");
    public static ISvgIcon TreeLayout => Glyph("tree-layout", "⊢");
    public static ISvgIcon Unlock => Glyph("unlock", "🔓");
    public static ISvgIcon Unpin => Glyph("unpin", "⊸");
    public static ISvgIcon WarningCircle => Glyph("warning-circle", "⚠");
    public static ISvgIcon X => Glyph("x", "✕");
    public static ISvgIcon XCircle => Glyph("x-circle", "⊗");
    public static ISvgIcon ZoomIn => Glyph("zoom-in", "＋");
    public static ISvgIcon ZoomOut => Glyph("zoom-out", "－");
}
