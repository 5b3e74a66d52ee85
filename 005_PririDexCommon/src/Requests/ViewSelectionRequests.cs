/*
 * Stores and restores a saved view selection as text. ViewSelectionSnapshot writes a root and an
 * optional linked object as a key with ToStorageKey and reads the key back with Parse. Load and
 * save requests name the view and the runtime grid key, and the response returns an enabled flag
 * with the snapshot.
 */
using System.Globalization;
using PririDex.Common.DisplaySettings;

namespace PririDex.Common.Requests;

// Strict shared identity for one optional replay selection.
public sealed class ViewSelectionObject
{
	public int ClassId { get; set; }
	public int ObjectId { get; set; }
}

// Minimal localization-free ClassId,ObjectId[|ClassId,ObjectId] snapshot.
public sealed class ViewSelectionSnapshot
{
	public ViewSelectionObject? Root { get; set; }
	public ViewSelectionObject? Linked { get; set; }

	// Emits the canonical selection value.
	public string ToStorageKey()
	{
		// The root's IDs, and the linked object's IDs when it is present, must be positive.
		// Otherwise the method throws rather than write a key that Parse would reject.
		if (Root is not { ClassId: > 0, ObjectId: > 0 } || (Linked is not null && Linked is not { ClassId: > 0, ObjectId: > 0 }))
			throw new InvalidOperationException("A saved selection requires positive class and object IDs.");

		var rootText = FormatObject(Root);
		// Example: root 12/345 with linked 7/8 gives "12,345|7,8", and without a linked object the
		// key is "12,345".
		return Linked is null ? rootText : rootText + '|' + FormatObject(Linked);
	}

	// Strictly parses one root or root-plus-linked-leaf selection snapshot.
	public static ViewSelectionSnapshot? Parse(string? value)
	{
		// 43 is the longest valid key: two pairs of ten-digit IDs, two commas and one bar.
		if (string.IsNullOrEmpty(value) || value.Length > 43)
			return null;

		var parts = value.Split('|');
		// A value with two or more bars splits into three or more parts and is rejected.
		if (parts.Length is < 1 or > 2)
			return null;

		var root = ParseObject(parts[0]);
		var linked = parts.Length == 2 ? ParseObject(parts[1]) : null;
		return root is not null && (parts.Length == 1 || linked is not null)
			? new() { Root = root, Linked = linked }
			: null;
	}

	private static string FormatObject(ViewSelectionObject value)
	{
		return value.ClassId.ToString(CultureInfo.InvariantCulture) + ',' + value.ObjectId.ToString(CultureInfo.InvariantCulture);
	}

	private static ViewSelectionObject? ParseObject(string value)
	{
		var pair = value.Split(',');
		// NumberStyles.None allows digits only, so signs and spaces fail. Values above
		// int.MaxValue fail TryParse, and zero fails the positive check.
		return pair.Length is 2 && int.TryParse(pair[0], NumberStyles.None, CultureInfo.InvariantCulture, out var classId) &&
			classId > 0 && int.TryParse(pair[1], NumberStyles.None, CultureInfo.InvariantCulture, out var objectId) &&
			objectId > 0
			? new() { ClassId = classId, ObjectId = objectId }
			: null;
	}
}

public sealed class LoadViewSelectionRequest
{
	public string Token { get; set; }
	public ViewDialogViewIdentity View { get; set; }
	public string RuntimeGridViewKey { get; set; }
}

public sealed class SaveViewSelectionRequest
{
	public string Token { get; set; }
	public ViewDialogViewIdentity View { get; set; }
	public string RuntimeGridViewKey { get; set; }
	public ViewSelectionSnapshot Selection { get; set; }
}

public sealed class ViewSelectionResponse
{
	public bool Enabled { get; set; }
	public ViewSelectionSnapshot Selection { get; set; }
}
