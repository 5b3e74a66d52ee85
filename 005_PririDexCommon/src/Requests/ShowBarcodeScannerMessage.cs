/*
 * Asks to show a barcode scanner for a class name and window ID.
 */
namespace PririDex.Common.Requests;

public class ShowBarcodeScannerMessage
{
	#region Properties

	public string ClassName { get; set; }
	public string WindowId { get; set; }

	#endregion Properties
}
