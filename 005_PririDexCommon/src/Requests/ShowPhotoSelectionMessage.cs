/*
 * Asks to show photo selection for a window, with optional maximum file size, allowed extensions,
 * persistent content and data, and a file name.
 */
namespace PririDex.Common.Requests;

public class ShowPhotoSelectionMessage
{
	#region Properties

	public int? MaxFileSize { get; set; }
	public List<string> AllowedExtensions { get; set; }
	public string WindowId { get; set; }
	public string PersistentContent { get; set; }
	public string PersistentData { get; set; }
	public string FileName { get; set; }
	#endregion Properties
}
