/*
 * Returns the scanned keys and the dialog result for a window ID.
 */
using PririDex.Common.Dialog;
using PririDex.Common.DisplaySettings;

namespace PririDex.Common.Requests;

public class ShowBarcodeScannerResult
{
	#region Properties

	public string WindowId { get; set; }
	public List<string> Keys { get; set; }
	public DialogResult? DialogResult { get; set; }

	#endregion Properties
}
