namespace PririDex.SharedComponents.ProfileCard.Settings
{
  /// <summary>
  /// The date/time format choices a profile-card control stores as a number; DateTimeHelper maps
  /// each to its pattern. CustomFormat takes the user's own pattern.
  /// </summary>
  public enum DateFormat
  {
    CustomFormat,
    DateTime,
    Date,
    Time,
    Jahre,
    Monate,
    Faelligkeit,
    ddd_dd_MM_yyyy_HH_mm_ss,
    ddd_dd_MM_yyyy_HH_mm,
    ddd_dd_MM_yy_HH_mm_ss,
    ddd_dd_MM_yy_HH_mm,
    dddd_dd_MM_yyyy_HH_mm_ss,
    dddd_dd_MM_yyyy_HH_mm,
    dd_MM_yyyy_HH_mm_ss,
    dd_MM_yyyy_HH_mm,
    dd_MM_yy_HH_mm_ss,
    dd_MM_yy_HH_mm,
    ddd_dd_MM_yyyy,
    dddd_dd_MM_yyyy,
    dd_MM_yyyy,
    ddd_dd_MM_yy,
    dddd_dd_MM_yy,
    dd_MM_yy,
    yyyy,
    MMMM,
    MMM,
    dddd,
    ddd,
    HH_mm_ss,
    HH_mm,
    mm_ss,
    Kalenderwoche,
    TageSeit,
    TageBis
  }
}
