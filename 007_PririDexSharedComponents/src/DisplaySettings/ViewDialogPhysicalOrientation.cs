using System;

namespace PririDex.SharedComponents.DisplaySettings
{
	/// <summary>Physische Geräte-Orientierung für ViewDialog / ViewOptions (Tabs).</summary>
	public enum ViewDialogPhysicalOrientation
	{
		/// <summary>
		/// Unknown is the zero default, used before any orientation has been reported.
		/// </summary>
		Unknown = 0,
		Portrait = 1,
		Landscape = 2
	}

	/// <summary>Quelle für ViewDialog-Layout (Main setzt Wert und löst <see cref="OrientationChanged"/> aus).</summary>
	public interface IViewDialogOrientationSource
	{
		ViewDialogPhysicalOrientation Orientation { get; }

		/// <summary>
		/// Raised after Orientation has changed, so handlers read the new value.
		/// </summary>
		event EventHandler? OrientationChanged;
	}
}
