/*
 * Maps between DateFormat values and .NET-style format strings, and reports through ref flags
 * whether a format shows a date part, a time part or both. The nullable-int overload validates raw
 * stored numbers, the three-argument overload supplies each enum's fixed pattern, and the
 * five-argument overload adds the user's custom format, a default fallback and a letter scan for
 * formats with no preset flags. The string overload maps a pattern back to an enum value, falling
 * back to CustomFormat.
 */
namespace PririDex.SharedComponents.ProfileCard.Settings
{
  public static class DateTimeHelper
  {
    /// <summary>
    /// Null or undefined numbers return defaultFormat and leave hasDate and hasTime as they were,
    /// since only the enum overload resets them.
    /// </summary>
    public static string ConvertDateFormat(int? format, string userFormat, string defaultFormat, ref bool hasDate, ref bool hasTime)
    {
      if (!format.HasValue)
      {
        return defaultFormat;
      }
      if (!System.Enum.IsDefined(typeof(DateFormat), format) )
      {
        return defaultFormat;
      }
      return ConvertDateFormat((DateFormat)System.Enum.ToObject(typeof(DateFormat), format), userFormat, defaultFormat, ref hasDate, ref hasTime);
    }

    /// <summary>
    /// The inner call first resets both flags and sets them for named formats; CustomFormat yields
    /// an empty pattern and no flags.
    /// </summary>
    public static string ConvertDateFormat(DateFormat format, string userFormat, string defaultFormat, ref bool hasDate, ref bool hasTime)
    {
      var convert = ConvertDateFormat(format, ref hasDate, ref hasTime);
      if (format == DateFormat.CustomFormat)
      {
        // With CustomFormat, a null userFormat falls back to defaultFormat; an empty or whitespace
        // one is replaced by the next check.
        userFormat ??= defaultFormat;
        convert = userFormat;
      }

      if (string.IsNullOrWhiteSpace(convert))
      {
        convert = defaultFormat;
      }

      // The letter scan only runs when no flag was preset, which covers CustomFormat and values
      // without a branch in the enum overload, so named formats keep their fixed flags.
      if (!string.IsNullOrWhiteSpace(convert) && (!hasDate & !hasTime))
      {
        // Case matters: "dd.MM.yyyy" sets only hasDate, because it has no H, h, lowercase m or s.
        if (convert.IndexOf("d", System.StringComparison.Ordinal) > -1 ||
            convert.IndexOf("M", System.StringComparison.Ordinal) > -1 ||
            convert.IndexOf("y", System.StringComparison.Ordinal) > -1)
        {
          hasDate = true;
        }

        // Lowercase m counts as minutes, so "HH:mm" sets only hasTime; a pattern with both, such
        // as "dd.MM.yy HH:mm", sets both flags.
        if (convert.IndexOf("H", System.StringComparison.Ordinal) > -1 ||
            convert.IndexOf("h", System.StringComparison.Ordinal) > -1 ||
            convert.IndexOf("m", System.StringComparison.Ordinal) > -1 ||
            convert.IndexOf("s", System.StringComparison.Ordinal) > -1)
        {
          hasTime = true;
        }
      }

      return convert;
    }

    /// <summary>
    /// Both flags are cleared first so each call reports only the given format; a value with no
    /// branch returns an empty string with both flags false.
    /// </summary>
    public static string ConvertDateFormat(DateFormat format, ref bool hasDate, ref bool hasTime)
    {
      hasDate = false;
      hasTime = false;

      string func = string.Empty;

      if (format == DateFormat.CustomFormat)
      {
        func = "";
      }
      else if (format == DateFormat.DateTime)
      {
        hasDate = true;
        hasTime = true;
        func = "dd.MM.yyyy HH:mm";
      }
      else if (format == DateFormat.Date)
      {
        hasDate = true;
        func = "dd.MM.yyyy";
      }
      else if (format == DateFormat.Time)
      {
        hasTime = true;
        func = "HH:mm";
      }
      else if (format == DateFormat.Jahre)
      {
        hasDate = true;
        func = "yyyy";
      }
      else if (format == DateFormat.Monate)
      {
        hasDate = true;
        func = "MM";
      }
      else if (format == DateFormat.Faelligkeit)
      {
        hasDate = true;
        hasTime = true;
        func = "dd";
      }
      else if (format == DateFormat.ddd_dd_MM_yyyy_HH_mm_ss)
      {
        hasDate = true;
        hasTime = true;
        func = "ddd dd.MM.yyyy HH:mm:ss";
      }
      else if (format == DateFormat.ddd_dd_MM_yyyy_HH_mm)
      {
        hasDate = true;
        hasTime = true;
        func = "ddd dd.MM.yyyy HH:mm";
      }
      else if (format == DateFormat.ddd_dd_MM_yy_HH_mm_ss)
      {
        hasDate = true;
        hasTime = true;
        func = "ddd dd.MM.yy HH:mm:ss";
      }
      else if (format == DateFormat.ddd_dd_MM_yy_HH_mm)
      {
        hasDate = true;
        hasTime = true;
        func = "ddd dd.MM.yy HH:mm";
      }
      else if (format == DateFormat.dddd_dd_MM_yyyy_HH_mm_ss)
      {
        hasDate = true;
        hasTime = true;
        func = "dddd dd.MM.yyyy HH:mm:ss";
      }
      else if (format == DateFormat.dddd_dd_MM_yyyy_HH_mm)
      {
        hasDate = true;
        hasTime = true;
        func = "dddd dd.MM.yyyy HH:mm";
      }
      else if (format == DateFormat.dd_MM_yyyy_HH_mm_ss)
      {
        hasDate = true;
        hasTime = true;
        func = "dd MM yyyy HH:mm:ss";
      }
      else if (format == DateFormat.dd_MM_yyyy_HH_mm)
      {
        hasDate = true;
        hasTime = true;
        func = "dd MM.yyyy HH:mm";
      }
      else if (format == DateFormat.dd_MM_yy_HH_mm_ss)
      {
        hasDate = true;
        hasTime = true;
        func = "dd.MM.yy HH:mm:ss";
      }
      else if (format == DateFormat.dd_MM_yy_HH_mm)
      {
        hasDate = true;
        hasTime = true;
        func = "dd.MM.yy HH:mm";
      }
      else if (format == DateFormat.ddd_dd_MM_yyyy)
      {
        hasDate = true;
        func = "ddd dd.MM.yyyy";
      }
      else if (format == DateFormat.dddd_dd_MM_yyyy)
      {
        hasDate = true;
        func = "dddd dd.MM.yyyy";
      }
      else if (format == DateFormat.dd_MM_yyyy)
      {
        hasDate = true;
        func = "dd.MM.yyyy";
      }
      else if (format == DateFormat.ddd_dd_MM_yy)
      {
        hasDate = true;
        func = "ddd dd.MM.yy";
      }
      else if (format == DateFormat.dddd_dd_MM_yy)
      {
        hasDate = true;
        func = "dddd dd.MM.yy";
      }
      else if (format == DateFormat.dd_MM_yy)
      {
        hasDate = true;
        func = "dd.MM.yy";
      }
      else if (format == DateFormat.yyyy)
      {
        hasDate = true;
        func = "yyyy";
      }
      else if (format == DateFormat.MMMM)
      {
        hasDate = true;
        func = "MMMM";
      }
      else if (format == DateFormat.MMM)
      {
        hasDate = true;
        func = "MMM";
      }
      else if (format == DateFormat.dddd)
      {
        hasDate = true;
        func = "dddd";
      }
      else if (format == DateFormat.ddd)
      {
        hasDate = true;
        func = "ddd";
      }
      else if (format == DateFormat.HH_mm_ss)
      {
        hasTime = true;
        func = "HH:mm:ss";
      }
      else if (format == DateFormat.HH_mm)
      {
        hasTime = true;
        func = "HH:mm";
      }
      else if (format == DateFormat.mm_ss)
      {
        hasTime = true;
        func = "mm:ss";
      }
      else if (format == DateFormat.Kalenderwoche)
      {
        hasDate = true;
        func = "kw";
      }
      else if (format == DateFormat.TageSeit)
      {
        hasDate = true;
        func = "dayfrom";
      }
      else if (format == DateFormat.TageBis)
      {
        hasDate = true;
        func = "dayto";
      }

      return func;
    }

    /// <summary>
    /// Compares the whole string exactly and case-sensitively, and the first equal branch wins; any
    /// unlisted pattern yields CustomFormat, the same value as empty input.
    /// </summary>
    public static DateFormat ConvertDateFormat(string sFormat)
    {
      DateFormat func = DateFormat.CustomFormat;
      // Null, empty and whitespace-only strings all map to CustomFormat.
      if (sFormat == "" || string.IsNullOrWhiteSpace(sFormat))
      {
        func = DateFormat.CustomFormat;
      }
      else if (sFormat == "dd.MM.yyyy HH:mm")
      {
        func = DateFormat.DateTime;
      }
      else if (sFormat == "dd.MM.yyyy")
      {
        func = DateFormat.Date;
      }
      else if (sFormat == "HH:mm")
      {
        func = DateFormat.Time;
      }
      else if (sFormat == "yyyy")
      {
        func = DateFormat.Jahre;
      }
      else if (sFormat == "MM")
      {
        func = DateFormat.Monate;
      }
      else if (sFormat == "dd")
      {
        func = DateFormat.Faelligkeit;
      }
      else if (sFormat == "ddd dd.MM.yyyy HH:mm:ss")
      {
        func = DateFormat.ddd_dd_MM_yyyy_HH_mm_ss;
      }
      else if (sFormat == "ddd dd.MM.yyyy HH:mm")
      {
        func = DateFormat.ddd_dd_MM_yyyy_HH_mm;
      }
      else if (sFormat == "ddd dd.MM.yy HH:mm:ss")
      {
        func = DateFormat.ddd_dd_MM_yy_HH_mm_ss;
      }
      else if (sFormat == "ddd dd.MM.yy HH:mm")
      {
        func = DateFormat.ddd_dd_MM_yy_HH_mm;
      }
      else if (sFormat == "dddd dd.MM.yyyy HH:mm:ss")
      {
        func = DateFormat.dddd_dd_MM_yyyy_HH_mm_ss;
      }
      else if (sFormat == "dddd dd.MM.yyyy HH:mm")
      {
        func = DateFormat.dddd_dd_MM_yyyy_HH_mm;
      }
      else if (sFormat == "dd MM yyyy HH:mm:ss")
      {
        func = DateFormat.dd_MM_yyyy_HH_mm_ss;
      }
      else if (sFormat == "dd MM.yyyy HH:mm")
      {
        func = DateFormat.dd_MM_yyyy_HH_mm;
      }
      else if (sFormat == "dd.MM.yy HH:mm:ss")
      {
        func = DateFormat.dd_MM_yy_HH_mm_ss;
      }
      else if (sFormat == "dd.MM.yyyy HH:mm:ss")
      {
        func = DateFormat.dd_MM_yyyy_HH_mm_ss;
      }
      else if (sFormat == "dd.MM.yy HH:mm")
      {
        func = DateFormat.dd_MM_yy_HH_mm;
      }
      else if (sFormat == "ddd dd.MM.yyyy")
      {
        func = DateFormat.ddd_dd_MM_yyyy;
      }
      else if (sFormat == "dddd dd.MM.yyyy")
      {
        func = DateFormat.dddd_dd_MM_yyyy;
      }
      else if (sFormat == "dd.MM.yyyy")
      {
        func = DateFormat.dd_MM_yyyy;
      }
      else if (sFormat == "ddd dd.MM.yy")
      {
        func = DateFormat.ddd_dd_MM_yy;
      }
      else if (sFormat == "dddd dd.MM.yy")
      {
        func = DateFormat.dddd_dd_MM_yy;
      }
      else if (sFormat == "dd.MM.yy")
      {
        func = DateFormat.dd_MM_yy;
      }
      else if (sFormat == "yyyy")
      {
        func = DateFormat.yyyy;
      }
      else if (sFormat == "MMMM")
      {
        func = DateFormat.MMMM;
      }
      else if (sFormat == "MMM")
      {
        func = DateFormat.MMM;
      }
      else if (sFormat == "dddd")
      {
        func = DateFormat.dddd;
      }
      else if (sFormat == "ddd")
      {
        func = DateFormat.ddd;
      }
      else if (sFormat == "HH:mm:ss")
      {
        func = DateFormat.HH_mm_ss;
      }
      else if (sFormat == "HH:mm")
      {
        func = DateFormat.HH_mm;
      }
      else if (sFormat == "mm:ss")
      {
        func = DateFormat.mm_ss;
      }
      else if (sFormat == "kw")
      {
        func = DateFormat.Kalenderwoche;
      }
      else if (sFormat == "dayfrom")
      {
        func = DateFormat.TageSeit;
      }
      else if (sFormat == "dayto")
      {
        func = DateFormat.TageBis;
      }

      return func;
    }

  }
}
