/*
 * Returns the selected SeltavanFile list for the given window ID.
 */
using PririDex.Common.Objects.Seltavan;

namespace PririDex.Common.Requests;

public class ShowPhotoSelectionResult
{
	#region Properties

	public string WindowId { get; set; }
	public List<SeltavanFile> Files { get; set; }

	#endregion Properties
}
