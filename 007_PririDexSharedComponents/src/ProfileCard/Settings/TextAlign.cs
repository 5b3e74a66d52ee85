namespace PririDex.SharedComponents.ProfileCard.Settings
{
  /// <summary>
  /// Stored text alignment of a profile card control (PcControl.TextAlign): the controls treat 1 as
  /// centred, 2 as right-aligned and any other value as left.
  /// </summary>
  public enum TextAlign
  {
    Left,
    Center,
    Right
  }
}
