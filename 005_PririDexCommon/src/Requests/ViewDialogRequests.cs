/*
 * Carries the load and save exchange for a view dialog. A load request names the dialog kind, view
 * identity, runtime grid key and visited class IDs. Its response returns a baseline fingerprint, a
 * runtime grid context fingerprint, values and capabilities. A save request carries both
 * fingerprints with grid, tree and display-name values. Its response returns an outcome, an error
 * message, a baseline fingerprint, values and capabilities.
 */
using PririDex.Common.DisplaySettings;

namespace PririDex.Common.Requests;

public sealed class LoadViewDialogRequest : SeltavanApiRequest
{
	public ViewDialogKind Kind { get; set; }
	public ViewDialogViewIdentity View { get; set; }
	public string RuntimeGridViewKey { get; set; }
	public List<int> VisitedClassIds { get; set; } = [];
}

public sealed class LoadViewDialogResponse
{
	public ViewDialogKind Kind { get; set; }
	public string BaselineFingerprint { get; set; }
	public string RuntimeGridContextFingerprint { get; set; }
	public ViewDialogValues Values { get; set; }
	/// <summary>
	/// Capabilities starts as a new object here, while SaveViewDialogResponse leaves it null until
	/// it is set.
	/// </summary>
	public ViewDialogCapabilities Capabilities { get; set; } = new();
}

public sealed class SaveViewDialogRequest : SeltavanApiRequest
{
	public ViewDialogKind Kind { get; set; }
	public ViewDialogViewIdentity View { get; set; }
	public string RuntimeGridViewKey { get; set; }
	public string BaselineFingerprint { get; set; }
	public string RuntimeGridContextFingerprint { get; set; }
	public ViewDialogGridValues Grid { get; set; }
	public ViewDialogTreeSaveValues Tree { get; set; }
	public ViewDialogShowDisplayName ShowDisplayName { get; set; }
}

public sealed class SaveViewDialogResponse
{
	public ViewDialogSaveOutcome Outcome { get; set; }
	public string ErrorMessage { get; set; }
	public string BaselineFingerprint { get; set; }
	public ViewDialogValues Values { get; set; }
	public ViewDialogCapabilities Capabilities { get; set; }
}
