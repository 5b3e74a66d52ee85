using Microsoft.AspNetCore.Components;
using QRCoder;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.DisplaySettings.Columns;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PririDex.SharedComponents.DisplaySettings
{
	/// <summary>
	/// Logical tab indices, kept apart from the physical tab positions, which may differ by layout.
	/// </summary>
	internal enum GridViewSettingsLogicalTab
	{
		Columns = 0,
		Properties = 1,
		View = 2
	}

	internal enum TreeViewSettingsLogicalTab
	{
		Fields = 0,
		Properties = 1,
		View = 2
	}

	/// <summary>
	/// ViewDialog-Konsistenz beim Schließen (OK).
	/// Class-Mask und View-Options sind Pflicht; Velocity/Sortierung nur bei Fehler „invalid“ (ViewModel).
	/// </summary>
	internal enum TreeViewDialogSaveValidationTarget
	{
		/// <summary>
		/// Numeric values identify the validation target; do not renumber them.
		/// </summary>
		ViewOptions = 0,
		ClassMask = 1,
		Field = 2,
		Literal = 3,

		// Name another caller uses.
		View = ViewOptions
	}
}
