namespace PririDex.SharedComponents.ProfileCard.Settings
{
  /// <summary>
  /// How a button aligns its caption (CoButton.ButtonTextPosition).
  /// </summary>
  public enum TextPosition
  {
    Left,
    Center,
    Right
  }
}
