/*
 * Plain property-bag types that carry requests and replies between this side and a client: script
 * runs, file transfer, object-selection and cart dialogs, grid-export chunks, map display, message
 * boxes and option choices. Apart from HelpFunctions, each type holds only settable properties
 * with defaults, so an empty instance can be built and then filled. Request and response types
 * repeat the same correlation fields, such as CallBackId or RequestId, on both sides.
 * HelpFunctions is the only type with behaviour: it looks up the current client and sends it a
 * method name and a content string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PririDex.Common.Dialog;
using PririDex.Common.Enum;
using PririDex.Common.Geo;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects;
using DialogResult = PririDex.Common.Dialog.DialogResult;

namespace PririDex.Common;

/// <summary>
/// Wraps a payload of any type with an optional version string; both stay null until set.
/// </summary>
public class FetchDataEnvelope<T>
{
    public T? Data { get; set; }
    public string? Version { get; set; }
}

public class ExecuteScriptMessage
{
    public string ObjectKey { get; set; } = null!;
    public string? CallBackId { get; set; } = null!;
    public string? Script { get; set; }
    /// <summary>
    /// Keys and Values are separate lists that start empty rather than null, so a message without
    /// entries still has both lists.
    /// </summary>
    public List<string> Keys { get; set; } = new List<string>(0);
    public List<string> Values { get; set; } = new List<string>(0);

    /// <summary>
    /// ich habe etwas generisches basteln müssen...
    /// </summary>
    public string? Generic { get; set; }
    public string? ReturnAck{ get; set; }
}

public class ExecuteScriptResultMessage
{
    public string ObjectKey { get; set; } = null!;
    public string? CallBackId { get; set; } = null!;
    /// <summary>
    /// The result mirrors the request's ObjectKey, CallBackId and the two parallel string lists,
    /// without the script text.
    /// </summary>
    public List<string> Keys { get; set; } = new List<string>(0);
    public List<string> Values { get; set; } = new List<string>(0);
}

public class FileUpload
{
    public FileDownload? File { get; set; }
    /// <summary>
    /// FileExists is a nullable bool, so a reply can leave it null instead of stating true or
    /// false.
    /// </summary>
    public bool? FileExists{ get; set; } = null!;
    public string? Exception{ get; set; } = null!;
}

public class FileDownload
{
    public string ObjectKey { get; set; } = null!;

    public string FileName { get; set; } = null!;

    /// <summary>
    /// FileContent may be null, so readers must check it before using the bytes.
    /// </summary>
    public byte[]? FileContent { get; set; }

    public string ContentType { get; set; } = null!;

    public string? PersistContent { get; set; } = null!;

    public string? Subject { get; set; } = null!;

    public string? Body { get; set; } = null!;
}

public class FileInformation
{
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public bool IsAccessible { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
}

public sealed class ObjectCartSelectionWindowMessageRequest
{
    public string Title { get; set; } = null!;
    public string ViewName { get; set; } = null!;
    public string ViewQuery { get; set; } = null!;
    public string SelectClassNames { get; set; } = null!;
    public string? ErrorText { get; set; }
    /// <summary>
    /// Every list here starts empty, so a request built without columns or existing positions still
    /// carries empty lists, not null.
    /// </summary>
    public List<CartEditColumnDefinition> EditColumns { get; set; } = new();
    public List<CartDisplayColumn> CartDisplayColumns { get; set; } = new();
    public List<string> IdentColumnNames { get; set; } = new();
    public List<CartRowData> ExistingPositions { get; set; } = new();
    public List<string> BasketBezCols { get; set; } = new();
    public List<string> BasketIdCols { get; set; } = new();
}

public sealed class CartEditColumnDefinition
{
    public string ColumnName { get; set; } = null!;
    public CartEditColumnType ColumnType { get; set; }
    public string? DefaultValue { get; set; }
    public string? IncrementValue { get; set; }
    public bool HasValueCheck { get; set; }
    public bool HasValueSelect { get; set; }
}

public sealed class CartDisplayColumn
{
    public string ColumnName { get; set; } = null!;
    public string Caption { get; set; } = null!;
}

public sealed class CartRowData
{
    /// <summary>
    /// Status is a plain int with no range checked in this type.
    /// </summary>
    public int Status { get; set; }
    public int? ListEntryClassId { get; set; }
    public int? ListEntryObjectId { get; set; }
    public int? LinkClassId { get; set; }
    public int? LinkObjectId { get; set; }
    public int? ClassId { get; set; }
    public int? ObjectId { get; set; }
    public string? Bezeichnung { get; set; }
    public string? Nummer { get; set; }
    /// <summary>
    /// Each of the four string dictionaries starts empty, so entries can be added without a null
    /// check.
    /// </summary>
    public Dictionary<string, string> Values { get; set; } = new();
    public Dictionary<string, string> DisplayValues { get; set; } = new();
    public Dictionary<string, string> SourceValues { get; set; } = new();
    public Dictionary<string, string> IdentityValues { get; set; } = new();
}

public sealed class ObjectCartSelectionWindowMessageResponse
{
    public DialogResult Result { get; set; }
    /// <summary>
    /// Rows starts empty, so a response with no rows still carries an empty list.
    /// </summary>
    public List<CartRowData> Rows { get; set; } = new();
}

public sealed class ObjectCartValueSelectRequest
{
    public string? RequestId { get; set; }
    public string? ColumnName { get; set; }
    /// <summary>
    /// Row starts as a fresh CartRowData instead of null, so its dictionaries can be read straight
    /// away.
    /// </summary>
    public CartRowData Row { get; set; } = new();
}

public sealed class ObjectCartValueSelectResponse
{
    public string? RequestId { get; set; }
    public CartValueSelectStatus Status { get; set; }
    public string? ColumnName { get; set; }
    public string? Value { get; set; }
    public string? DisplayValue { get; set; }
    public string? ErrorText { get; set; }
}

public class ObjectChangedMessage
{
    public string ObjectKey { get; set; } = null!;

    public string[]? Attribute { get; set; } = null!;

    public ChangeType? ChangeType { get; set; } = null!;

    public string? Value { get; set; } = null!;
}

public class ObjectSelectionWindowMessageRequest
{
    public string? RequestId { get; set; }
    public string? Title { get; set; }
    public string? ViewName { get; set; }
    public string? ViewQuery { get; set; }
    public string? SelectClassNames { get; set; }
    public bool IsMultiSelect { get; set; }
}

public class ObjectSelectionWindowMessageResponse
{
    public string? RequestId { get; set; }
    /// <summary>
    /// This uses the DialogResult from the Enum namespace, while the other messages here use the
    /// Dialog namespace type through the alias at the top of the file.
    /// </summary>
    public Enum.DialogResult Result { get; set; }
    /// <summary>
    /// The two key lists start empty; filling one does not fill the other.
    /// </summary>
    public List<string> SelectedObjectKeys { get; set; } = new();
    public List<string> SelectedLinkObjectKeys { get; set; } = new();
}

/// <summary>
/// One grid export chunk request, addressed by <see cref="Offset"/>/<see cref="Count"/>.
/// </summary>
public class GridExportDataRequest
{
    /// <summary>Upper bound of rows per chunk.</summary>
    public const int MaxCount = 50_000;

    /// <summary>
    /// These three ids are plain strings that default to empty, never null.
    /// </summary>
    public string CallBackId { get; set; } = string.Empty;
    public string ExportId { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;

    /// <summary>The grid's source id, sent on every chunk of one export.</summary>
    public string InitSourceId { get; set; } = string.Empty;
    /// <summary>
    /// Count is a plain int; nothing in this type limits it to MaxCount.
    /// </summary>
    public int Offset { get; set; }
    public int Count { get; set; }
}

/// <summary>
/// The rows of one export chunk together with the column <see cref="Captions"/>.
/// <see cref="Total"/> is the row count (-1 when not known).
/// </summary>
public class GridExportDataResponse
{
    public string CallBackId { get; set; } = string.Empty;
    public string ExportId { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;

    /// <summary>
    /// Status holds one of these four string constants; the default at the Status property is
    /// StatusOk.
    /// </summary>
    public const string StatusOk = "ok";
    public const string StatusNoOperation = "no-operation";
    public const string StatusCancelled = "cancelled";
    public const string StatusBadRange = "bad-range";

    public int Offset { get; set; }
    public int Total { get; set; } = -1;
    public string[] Captions { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Rows is an array of string arrays, one inner array per row, and starts empty like Captions.
    /// </summary>
    public string[][] Rows { get; set; } = Array.Empty<string[]>();
    public string Status { get; set; } = StatusOk;
}

/// <summary>
/// Asks the client to show a geo-location control for the delivered items.
/// </summary>
public class GeoControlRequest
{
    /// <summary>
    /// ControlShown starts false.
    /// </summary>
    public bool ControlShown { get; set; } = false;

    /// <summary>Items to map.</summary>
    public List<SeltavanItem>? Data { get; set; }

    /// <summary>Coordinates to map directly.</summary>
    public List<LatLng>? LatLngData { get; set; }

}

public class HelpFunctions
{
    /// <summary>
    /// Asks the client for the current client info, then addresses a header to that client's
    /// ClientId with the given method and passes a two-minute timeout; the reply string is returned
    /// and any exception goes to the caller.
    /// </summary>
    public static async Task<string> SendMessageToClient(ISeltavanClientClient client, string method, string content)
    {
        SeltavanClientInfo? info = await client.GetSeltavanClient();
        if (info == null)
        {
            // No message is sent here, so an empty result can mean either no client info or an
            // empty reply.
            return string.Empty;
        }

        var header = new SeltavanClientHeader(){Recipient = info.ClientId , Method = method};
        return await client.CallMethodAsync(header,content, TimeSpan.FromMinutes(2)); 
    }

    /// <summary>
    /// Does the same lookup and addressing with a two-second timeout, discards the reply, and
    /// catches every exception from the lookup and the call, so the caller never sees a failure.
    /// </summary>
    public static async Task SendMessageToClient(ISeltavanClientClient client, string method, string content, bool doAwait)
    {
        try
        {
            SeltavanClientInfo? info = await client.GetSeltavanClient();
            if (info == null)
            {
                return;
            }
            var header = new SeltavanClientHeader() { Recipient = info.ClientId, Method = method };
            await client.CallMethodAsync(header, content, TimeSpan.FromSeconds(2)); 
        }
        catch 
        {
        }
    }
}

public class MessageBoxResultMessage
{
    public DialogResult Result { get; set; }
    /// <summary>
    /// HideMessage and WindowId come back with the result; InputText stays null unless text was
    /// entered.
    /// </summary>
    public bool HideMessage { get; set; }
    public string? WindowId { get; set; }
    public string? InputText { get; set; }
}

public class OptionSelectionWindowMessage
{
    public string? CallBackId { get; set; }
    public string? Title { get; set; }
    public string? MessageText { get; set; }
    public List<string>? Options { get; set; }
    /// <summary>
    /// DefaultIndex and SelectedIndex are separate: SelectedIndex starts at -1, which matches no
    /// entry of Options.
    /// </summary>
    public int DefaultIndex { get; set; }
    public bool MustSelect { get; set; }
    public int SelectedIndex { get; set; } = -1;
}

public class DateMessageBoxMessage
{
    /// <summary>
    /// All dialog fields are nullable, so an unset result, type or button set is sent as null.
    /// </summary>
    public DialogResult? DialogResult { get; set; } = null!;
    public MessageType? MessageType { get; set; } = null!;
    public MessageBoxButtons? MessageButtons { get; set; } = null!;
    public DateTime? SelectedDate { get; set; }
    public string? Message { get; set; }
    public string? LabelText { get; set; }
    public string? CallBackId { get; set; } = null!; 
}
