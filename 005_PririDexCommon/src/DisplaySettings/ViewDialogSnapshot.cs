/*
 * Builds a repeatable SHA-256 fingerprint of snapshot data: records keyed by string, each holding
 * rows of named scalar fields. The snapshot types check their input when built (no null items,
 * unique field names, no rows in an absent record) and copy it into read-only lists.
 * ViewDialogFingerprint.Compute sorts records by key and fields by name, writes everything into a
 * length-prefixed, type-tagged byte stream and hashes it, so the order of records and fields does
 * not change the result while row order does. ViewDialogGridFingerprint prefixes keys by group and
 * scope before calling that same method.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PririDex.Common.DisplaySettings;

public static partial class ViewDialogFingerprint
{
    /// <summary>
    /// Prepended to the hex digest, so every result is 67 characters long: 3 for this prefix and 64
    /// for the 32-byte hash.
    /// </summary>
    private const string FormatVersion = "v1/";

    public static string Compute(IEnumerable<ViewDialogSnapshotRecord> records)
    {
        if (records == null)
        {
            throw new ArgumentNullException(nameof(records));
        }

        // Keys are compared ordinally, so keys that differ only in case count as distinct, while
        // an exact repeat throws.
        var sorted = new List<ViewDialogSnapshotRecord>();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var record in records)
        {
            if (record == null)
            {
                throw new ArgumentException("Snapshot records cannot contain null items.", nameof(records));
            }
            if (!keys.Add(record.Key))
            {
                throw new ArgumentException("Snapshot record keys must be unique.", nameof(records));
            }
            sorted.Add(record);
        }

        // Ordinal sorting makes the byte stream independent of the order records arrive in and of
        // the current culture.
        sorted.Sort((left, right) => StringComparer.Ordinal.Compare(left.Key, right.Key));

        using var buffer = new MemoryStream();
        using (var writer = new BinaryWriter(buffer, new UTF8Encoding(false)))
        {
            // The stream is the record count, then per record the key bytes, an exists byte and
            // the row count, then per row the field count and name/value pairs; BinaryWriter
            // writes each int as four little-endian bytes.
            writer.Write(sorted.Count);
            foreach (var record in sorted)
            {
                WriteBytes(writer, Encoding.UTF8.GetBytes(record.Key));
                // Exists gets its own byte, so an absent record and an existing record with zero
                // rows hash differently.
                writer.Write(record.Exists ? (byte)1 : (byte)0);
                if (!record.Exists && record.Rows.Count != 0)
                {
                    throw new ArgumentException("An absent snapshot record cannot contain rows.", nameof(records));
                }
                writer.Write(record.Rows.Count);

                // Rows are written in their stored order, unlike records and fields, so reordering
                // the rows of a record changes the fingerprint.
                foreach (var row in record.Rows)
                {
                    // The fields are copied into a new list before sorting, so the row's own
                    // read-only list is left as given.
                    var fields = row.Fields.ToList();
                    fields.Sort((left, right) => StringComparer.Ordinal.Compare(left.Name, right.Name));
                    writer.Write(fields.Count);
                    foreach (var field in fields)
                    {
                        WriteBytes(writer, Encoding.UTF8.GetBytes(field.Name));
                        WriteScalar(writer, field.Value);
                    }
                }
            }

            // Flushing before ToArray makes sure the hashed bytes include everything the writer
            // was given.
            writer.Flush();
            using var sha256 = SHA256.Create();
            var hash = sha256.ComputeHash(buffer.ToArray());
            // BitConverter.ToString gives uppercase hex pairs joined by dashes, such as 0A-FF;
            // dropping the dashes leaves 64 uppercase hex characters.
            return FormatVersion + BitConverter.ToString(hash).Replace("-", string.Empty);
        }
    }

    /// <summary>
    /// The length prefix keeps adjacent values apart: without it, the byte runs "ab" then "c" and
    /// "a" then "bc" would form the same stream.
    /// </summary>
    private static void WriteBytes(BinaryWriter writer, byte[] bytes)
    {
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    /// <summary>
    /// Each value starts with a one-byte type tag, so values that look alike but differ in type,
    /// such as int 1 (tag '5') and long 1 (tag '7'), give different bytes.
    /// </summary>
    private static void WriteScalar(BinaryWriter writer, object value)
    {
        switch (value)
        {
            // Null and DBNull share the same tag and empty payload, so the two fingerprint
            // identically.
            case null:
            case DBNull:
                writer.Write((byte)'N');
                WriteBytes(writer, Array.Empty<byte>());
                break;
            case string text:
                WriteText(writer, (byte)'S', text);
                break;
            case byte[] bytes:
                writer.Write((byte)'Y');
                WriteBytes(writer, bytes);
                break;
            case bool flag:
                writer.Write((byte)'B');
                WriteBytes(writer, [flag ? (byte)1 : (byte)0]);
                break;
            case byte number:
                WriteBinary(writer, (byte)'1', number);
                break;
            case sbyte number:
                WriteBinary(writer, (byte)'2', number);
                break;
            case short number:
                WriteBinary(writer, (byte)'3', number);
                break;
            case ushort number:
                WriteBinary(writer, (byte)'4', number);
                break;
            case int number:
                WriteBinary(writer, (byte)'5', number);
                break;
            case uint number:
                WriteBinary(writer, (byte)'6', number);
                break;
            case long number:
                WriteBinary(writer, (byte)'7', number);
                break;
            case ulong number:
                WriteBinary(writer, (byte)'8', number);
                break;
            case decimal number:
                // Invariant culture keeps the text, and so the hash, independent of the current
                // culture's decimal separator.
                WriteText(writer, (byte)'D', number.ToString("G29", CultureInfo.InvariantCulture));
                break;
            // Floating values are hashed by their bit pattern, so 0.0 and -0.0 give different
            // fingerprints; the bytes are put in little-endian order so a value hashes the same on
            // either byte order.
            case double number:
                writer.Write((byte)'F');
                WriteBytes(writer, GetLittleEndianBytes(BitConverter.GetBytes(number)));
                break;
            case float number:
                writer.Write((byte)'G');
                WriteBytes(writer, GetLittleEndianBytes(BitConverter.GetBytes(number)));
                break;
            case DateTime timestamp:
                // The round-trip "O" format includes the DateTime kind (a trailing Z for UTC, an
                // offset for local, nothing for unspecified), so the same clock time with
                // different kinds hashes differently.
                WriteText(writer, (byte)'T', timestamp.ToString("O", CultureInfo.InvariantCulture));
                break;
            case Guid guid:
                WriteText(writer, (byte)'U', guid.ToString("D"));
                break;
            // Any other type, such as char, DateTimeOffset or a boxed enum, ends here with an
            // exception instead of being hashed.
            default:
                throw new ArgumentException($"Unsupported snapshot scalar type: {value.GetType().FullName}.", nameof(value));
        }
    }

    private static void WriteText(BinaryWriter writer, byte typeTag, string text)
    {
        writer.Write(typeTag);
        WriteBytes(writer, Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// Reverses the given array in place; both callers pass an array just created by
    /// BitConverter.GetBytes.
    /// </summary>
    private static byte[] GetLittleEndianBytes(byte[] bytes)
    {
        if (BitConverter.IsLittleEndian)
        {
            return bytes;
        }

        Array.Reverse(bytes);
        return bytes;
    }
}

/// <summary>
/// Byte arrays are copied on the way in and again on every Value read, so changes to the caller's
/// array or to a returned one never reach the stored value; other values are kept as given, and a
/// null value is allowed.
/// </summary>
public sealed class ViewDialogSnapshotField
{
    private readonly object _value;

    public ViewDialogSnapshotField(string name, object value)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        _value = value is byte[] bytes ? bytes.ToArray() : value;
    }

    public string Name { get; }

    public object Value => _value is byte[] bytes ? bytes.ToArray() : _value;
}

/// <summary>
/// Rejects null fields and ordinally duplicate names, and keeps the fields in the order given; the
/// fingerprint sorts them by name later.
/// </summary>
public sealed class ViewDialogSnapshotRow
{
    public ViewDialogSnapshotRow(IEnumerable<ViewDialogSnapshotField> fields)
    {
        if (fields == null)
        {
            throw new ArgumentNullException(nameof(fields));
        }

        var values = new List<ViewDialogSnapshotField>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var field in fields)
        {
            if (field == null)
            {
                throw new ArgumentException("Snapshot rows cannot contain null fields.", nameof(fields));
            }
            if (!names.Add(field.Name))
            {
                throw new ArgumentException("Snapshot field names must be unique.", nameof(fields));
            }
            values.Add(field);
        }

        Fields = Array.AsReadOnly(values.ToArray());
    }

    public IReadOnlyList<ViewDialogSnapshotField> Fields { get; }
}

/// <summary>
/// Rows are copied into a read-only array, and a record marked absent must have no rows, a rule
/// Compute checks again while encoding.
/// </summary>
public sealed class ViewDialogSnapshotRecord
{
    public ViewDialogSnapshotRecord(string key, bool exists, IEnumerable<ViewDialogSnapshotRow> rows)
    {
        Key = key ?? throw new ArgumentNullException(nameof(key));
        if (rows == null)
        {
            throw new ArgumentNullException(nameof(rows));
        }

        var values = new List<ViewDialogSnapshotRow>();
        foreach (var row in rows)
        {
            if (row == null)
            {
                throw new ArgumentException("Snapshot records cannot contain null rows.", nameof(rows));
            }
            values.Add(row);
        }

        if (!exists && values.Count != 0)
        {
            throw new ArgumentException("An absent snapshot record cannot contain rows.", nameof(rows));
        }

        Exists = exists;
        Rows = Array.AsReadOnly(values.ToArray());
    }

    public string Key { get; }
    public bool Exists { get; }
    public IReadOnlyList<ViewDialogSnapshotRow> Rows { get; }
}

/// <summary>
/// The scope number must be zero or more; ViewDialogGridFingerprint also requires each scope number
/// to be unique and puts it into the key prefix.
/// </summary>
public sealed class ViewDialogGridSourceSnapshot
{
    public ViewDialogGridSourceSnapshot(int orderedReadScope, IEnumerable<ViewDialogSnapshotRecord> records)
    {
        if (orderedReadScope < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(orderedReadScope));
        }
        if (records == null)
        {
            throw new ArgumentNullException(nameof(records));
        }

        var values = new List<ViewDialogSnapshotRecord>();
        foreach (var record in records)
        {
            if (record == null)
            {
                throw new ArgumentException("Grid source snapshots cannot contain null records.", nameof(records));
            }
            values.Add(record);
        }

        OrderedReadScope = orderedReadScope;
        Records = values.AsReadOnly();
    }

    public int OrderedReadScope { get; }
    public IReadOnlyList<ViewDialogSnapshotRecord> Records { get; }
}

public static class ViewDialogGridFingerprint
{
    /// <summary>
    /// Each group gets its own key prefix, so key x becomes grid/destination/x, grid/source/3/x for
    /// scope 3, or grid/preference/x, and the same key can appear in several groups without
    /// counting as a duplicate. Because the combined list is sorted by key before hashing, the
    /// order in which the scopes arrive does not affect the result.
    /// </summary>
    public static string Compute(
        IEnumerable<ViewDialogSnapshotRecord> destinationRecords,
        IEnumerable<ViewDialogGridSourceSnapshot> orderedSourceScopes,
        IEnumerable<ViewDialogSnapshotRecord> preferenceRecords)
    {
        if (destinationRecords == null)
        {
            throw new ArgumentNullException(nameof(destinationRecords));
        }
        if (orderedSourceScopes == null)
        {
            throw new ArgumentNullException(nameof(orderedSourceScopes));
        }
        if (preferenceRecords == null)
        {
            throw new ArgumentNullException(nameof(preferenceRecords));
        }

        var combined = new List<ViewDialogSnapshotRecord>();
        AddAliasedRecords(combined, "grid/destination/", destinationRecords, nameof(destinationRecords));

        var scopeIds = new HashSet<int>();
        foreach (var scope in orderedSourceScopes)
        {
            if (scope == null)
            {
                throw new ArgumentException("Grid source scopes cannot contain null items.", nameof(orderedSourceScopes));
            }
            if (!scopeIds.Add(scope.OrderedReadScope))
            {
                throw new ArgumentException("Grid source scope identities must be unique.", nameof(orderedSourceScopes));
            }

            AddAliasedRecords(
                combined,
                $"grid/source/{scope.OrderedReadScope.ToString(CultureInfo.InvariantCulture)}/",
                scope.Records,
                nameof(orderedSourceScopes));
        }

        AddAliasedRecords(combined, "grid/preference/", preferenceRecords, nameof(preferenceRecords));
        return ViewDialogFingerprint.Compute(combined);
    }

    /// <summary>
    /// Builds new records with the prefixed key but the same Exists flag and rows; a null record
    /// throws under the caller's parameter name.
    /// </summary>
    private static void AddAliasedRecords(
        List<ViewDialogSnapshotRecord> destination,
        string prefix,
        IEnumerable<ViewDialogSnapshotRecord> records,
        string parameterName)
    {
        foreach (var record in records)
        {
            if (record == null)
            {
                throw new ArgumentException("Grid fingerprint scopes cannot contain null records.", parameterName);
            }
            destination.Add(new ViewDialogSnapshotRecord(prefix + record.Key, record.Exists, record.Rows));
        }
    }
}
