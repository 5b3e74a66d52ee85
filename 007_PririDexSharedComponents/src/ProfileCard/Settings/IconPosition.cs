namespace PririDex.SharedComponents.ProfileCard.Settings
{
  /// <summary>
  /// Where a button shows its icon relative to its caption (CoButton.ButtonIconPosition); Top is
  /// used in mobile mode, IconOnly shows the icon without the caption.
  /// </summary>
  public enum IconPosition
  {
    Left,
    Right,
    Center,
    Top,
    IconLeft,
    IconOnly
  }
}
