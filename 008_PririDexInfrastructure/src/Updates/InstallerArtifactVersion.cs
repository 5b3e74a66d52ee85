/*
 * Reads a version number from the Win32 version resource of a PE installer image, and separately
 * parses dotted four-part version strings. TryRead uses PEReader for the headers, copies the
 * resource directory, and walks it recursively to collect every data leaf under the root entry
 * with integer ID 16. It maps each leaf's RVA to a file offset and parses a VS_VERSION_INFO block.
 * The result stands only if all leaves give the same non-zero version. Any malformed structure,
 * exceeded cap or disagreement gives null instead of an exception, and the caller's stream
 * position is restored.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Reflection.PortableExecutable;

namespace PririDex.Infrastructure.Updates;

public static class InstallerArtifactVersion
{
    /// <summary>
    /// Caps on what a crafted image can make the reader allocate or walk: resource directory size,
    /// size of each version blob, total directory entries visited across the whole recursion,
    /// nesting depth, and length of string names.
    /// </summary>
    private const int MaximumResourceBytes = 8 * 1024 * 1024;
    private const int MaximumVersionResourceBytes = 1024 * 1024;
    private const int MaximumResourceEntries = 4096;
    private const int MaximumResourceDepth = 8;
    private const int MaximumResourceNameCharacters = 1024;
    /// <summary>
    /// Size of the VS_FIXEDFILEINFO block that follows the version key, and the signature that must
    /// open it.
    /// </summary>
    private const int FixedFileInfoBytes = 52;
    private const uint FixedFileInfoSignature = 0xFEEF04BDu;

    public static Version? TryRead(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanSeek)
        {
            throw new ArgumentException("The installer stream must be seekable.", nameof(stream));
        }

        // The PE headers and all section reads seek to absolute offsets, so the position is saved
        // here and put back in the finally block even when parsing fails.
        var originalPosition = stream.Position;
        try
        {
            stream.Position = 0;
            using var peReader = new PEReader(stream, PEStreamOptions.LeaveOpen);
            var directory = peReader.PEHeaders.PEHeader?.ResourceTableDirectory ?? default;
            // A zero RVA means the image has no resources. Oversized directories are refused
            // before any bytes are copied.
            if (directory.RelativeVirtualAddress == 0 ||
                directory.Size <= 0 ||
                directory.Size > MaximumResourceBytes)
            {
                return null;
            }

            var resourceBytes = ReadSectionBytes(stream, peReader.PEHeaders, directory);
            var dataEntries = new List<(int Rva, int Size)>();
            var visitedEntries = 0;
            // Directory offsets inside resourceBytes are relative to the start of the resource
            // directory, so the root table sits at offset 0.
            if (!TryCollectVersionDataEntries(
                resourceBytes,
                directoryOffset: 0,
                depth: 0,
                isRoot: true,
                dataEntries,
                ref visitedEntries))
            {
                return null;
            }

            Version? result = null;
            // Leaves are typically one per language. If any leaf fails to parse, or two leaves
            // disagree, the result is null. If no leaf is found at all, result stays null.
            foreach (var dataEntry in dataEntries)
            {
                var candidate = ReadVersionData(stream, peReader.PEHeaders, dataEntry.Rva, dataEntry.Size);
                if (candidate is null || (result is not null && !result.Equals(candidate)))
                {
                    return null;
                }

                result = candidate;
            }

            return result;
        }
        catch (Exception exception) when (
            exception is BadImageFormatException or IOException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
        finally
        {
            stream.Position = originalPosition;
        }
    }

    /// <summary>
    /// Accepts only the exact canonical form "a.b.c.d": four components, ASCII digits only, each 0
    /// to 65535. Surrounding whitespace is rejected.
    /// </summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out Version? version)
    {
        version = null;
        if (string.IsNullOrEmpty(text) || text.Trim() != text)
        {
            return false;
        }

        Span<int> components = stackalloc int[4];
        var start = 0;
        for (var index = 0; index < components.Length; index++)
        {
            // The last component runs to the end of the text, so any extra dot falls into it and
            // fails the digit check. A separator at start rejects an empty component, as in
            // "1..2.3" or a trailing dot.
            var separator = index == components.Length - 1 ? text.Length : text.IndexOf('.', start);
            if (separator <= start || separator < 0 || !TryParseComponent(text.AsSpan(start, separator - start), out components[index]))
            {
                return false;
            }

            if (index < components.Length - 1)
            {
                start = separator + 1;
            }
        }

        var parsed = new Version(components[0], components[1], components[2], components[3]);
        if (!string.Equals(parsed.ToString(), text, StringComparison.Ordinal))
        {
            return false;
        }

        version = parsed;
        return true;
    }

    private static bool TryParseComponent(ReadOnlySpan<char> text, out int value)
    {
        value = 0;
        if (text.IsEmpty)
        {
            return false;
        }

        foreach (var character in text)
        {
            if (character is < '0' or > '9')
            {
                return false;
            }

            var digit = character - '0';
            // Checks before multiplying that value*10+digit stays within 65535. With value 6553,
            // digit 5 passes because (65535-5)/10 = 6553, but digit 6 fails because (65535-6)/10 =
            // 6552.
            if (value > (ushort.MaxValue - digit) / 10)
            {
                return false;
            }

            value = (value * 10) + digit;
        }

        return true;
    }

    private static byte[] ReadSectionBytes(Stream stream, PEHeaders headers, DirectoryEntry directory)
    {
        return ReadMappedBytes(stream, headers.SectionHeaders, directory.RelativeVirtualAddress, directory.Size);
    }

    /// <summary>
    /// A directory is a 16-byte header followed by 8-byte entries. In each entry, the name dword's
    /// high bit marks a string name offset, and the child dword's high bit marks a subdirectory.
    /// Any malformed entry fails the whole walk.
    /// </summary>
    private static bool TryCollectVersionDataEntries(
        ReadOnlySpan<byte> resourceBytes,
        int directoryOffset,
        int depth,
        bool isRoot,
        List<(int Rva, int Size)> dataEntries,
        ref int visitedEntries)
    {
        if (depth > MaximumResourceDepth || !TryReadDirectoryCount(resourceBytes, directoryOffset, out var entryCount))
        {
            return false;
        }

        var entriesOffset = directoryOffset + 16;
        // visitedEntries is shared across all recursion levels, so the 4096 cap bounds the total
        // work of the walk and not just one table.
        if (entryCount > MaximumResourceEntries - visitedEntries ||
            entriesOffset > resourceBytes.Length - (entryCount * 8))
        {
            return false;
        }

        for (var index = 0; index < entryCount; index++)
        {
            // Skipped root entries still count against the budget.
            visitedEntries++;
            var entryOffset = entriesOffset + (index * 8);
            var name = BinaryPrimitives.ReadUInt32LittleEndian(resourceBytes.Slice(entryOffset, 4));
            var child = BinaryPrimitives.ReadUInt32LittleEndian(resourceBytes.Slice(entryOffset + 4, 4));
            var isVersionEntry = isRoot &&
                (name & 0x80000000u) == 0 &&
                (name & 0x7FFFFFFFu) == 16;
            // At the root only integer-ID 16 entries are followed. Below the root, every name and
            // language entry is validated and followed.
            if (isRoot && !isVersionEntry)
            {
                continue;
            }

            if (!TryValidateResourceName(resourceBytes, name))
            {
                return false;
            }

            var isDirectory = (child & 0x80000000u) != 0;
            if (isDirectory)
            {
                var childOffset = child & 0x7FFFFFFFu;
                if (!TryToOffset(childOffset, resourceBytes.Length, out var childDirectoryOffset) ||
                    !TryCollectVersionDataEntries(resourceBytes, childDirectoryOffset, depth + 1, false, dataEntries, ref visitedEntries))
                {
                    return false;
                }
            }
            else
            {
                // At most 64 data leaves are collected in total.
                if (dataEntries.Count >= 64 ||
                    !TryToOffset(child, resourceBytes.Length, out var dataOffset) ||
                    !TryReadDataEntry(resourceBytes, dataOffset, out var rva, out var size))
                {
                    return false;
                }

                dataEntries.Add((rva, size));
            }
        }
        return true;
    }

    private static bool TryReadDirectoryCount(ReadOnlySpan<byte> resourceBytes, int directoryOffset, out int entryCount)
    {
        entryCount = 0;
        if (!TryToOffset((uint)directoryOffset, resourceBytes.Length, out var offset) ||
            offset > resourceBytes.Length - 16)
        {
            return false;
        }

        // The named and ID entry counts at header offsets 12 and 14 are added together. The sum
        // must also fit in the bytes left after the header.
        var namedEntries = BinaryPrimitives.ReadUInt16LittleEndian(resourceBytes.Slice(offset + 12, 2));
        var idEntries = BinaryPrimitives.ReadUInt16LittleEndian(resourceBytes.Slice(offset + 14, 2));
        entryCount = namedEntries + idEntries;
        return entryCount <= MaximumResourceEntries &&
            entryCount <= (resourceBytes.Length - offset - 16) / 8;
    }

    /// <summary>
    /// Integer IDs need no checking. A string name is a 16-bit character count followed by UTF-16
    /// text; only that the text fits in the buffer and is no longer than 1024 characters is
    /// checked.
    /// </summary>
    private static bool TryValidateResourceName(ReadOnlySpan<byte> resourceBytes, uint name)
    {
        if ((name & 0x80000000u) == 0)
        {
            return true;
        }

        if (!TryToOffset(name & 0x7FFFFFFFu, resourceBytes.Length, out var nameOffset) ||
            nameOffset > resourceBytes.Length - 2)
        {
            return false;
        }

        var characters = BinaryPrimitives.ReadUInt16LittleEndian(resourceBytes.Slice(nameOffset, 2));
        return characters <= MaximumResourceNameCharacters &&
            characters <= (resourceBytes.Length - nameOffset - 2) / 2;
    }

    /// <summary>
    /// A data entry is 16 bytes; only the RVA at offset 0 and the size at offset 4 are used. The
    /// RVA is relative to the image base, not to the resource directory.
    /// </summary>
    private static bool TryReadDataEntry(
        ReadOnlySpan<byte> resourceBytes,
        int dataOffset,
        out int dataRva,
        out int dataSize)
    {
        dataRva = 0;
        dataSize = 0;
        if (dataOffset > resourceBytes.Length - 16)
        {
            return false;
        }

        var rva = BinaryPrimitives.ReadUInt32LittleEndian(resourceBytes.Slice(dataOffset, 4));
        var size = BinaryPrimitives.ReadUInt32LittleEndian(resourceBytes.Slice(dataOffset + 4, 4));
        if (rva > int.MaxValue || size == 0 || size > MaximumVersionResourceBytes)
        {
            return false;
        }

        dataRva = (int)rva;
        dataSize = (int)size;
        return true;
    }

    private static Version? ReadVersionData(Stream stream, PEHeaders headers, int dataRva, int dataSize)
    {
        byte[] bytes;
        try
        {
            bytes = ReadMappedBytes(stream, headers.SectionHeaders, dataRva, dataSize);
        }
        catch (BadImageFormatException)
        {
            return null;
        }

        var version = TryParseVersionResource(bytes);
        // An all-zero version is treated as absent.
        if (version is null || (version.Major == 0 && version.Minor == 0 && version.Build == 0 && version.Revision == 0))
        {
            return null;
        }

        return version;
    }

    /// <summary>
    /// Finds the section whose range [VirtualAddress, VirtualAddress+SizeOfRawData) holds the whole
    /// request and reads the bytes from the matching file offset. Example: VirtualAddress 0x3000,
    /// PointerToRawData 0x1400 and RVA 0x3010 read from file offset 0x1410. A request that crosses
    /// a section end, or lies past the raw data, matches no section.
    /// </summary>
    private static byte[] ReadMappedBytes(
        Stream stream,
        ImmutableArray<SectionHeader> sections,
        int relativeVirtualAddress,
        int size)
    {
        if (relativeVirtualAddress < 0 || size <= 0)
        {
            throw new BadImageFormatException("The PE range is invalid.");
        }

        foreach (var section in sections)
        {
            if (section.SizeOfRawData < 0 || section.PointerToRawData < 0)
            {
                continue;
            }

            var sectionStart = (long)section.VirtualAddress;
            var sectionRawSize = (long)section.SizeOfRawData;
            var sectionEnd = sectionStart + sectionRawSize;
            var requestEnd = (long)relativeVirtualAddress + size;
            if (relativeVirtualAddress < sectionStart || requestEnd > sectionEnd)
            {
                continue;
            }

            var position = (long)section.PointerToRawData + relativeVirtualAddress - sectionStart;
            // Section headers are not trusted to lie within the file; the range is checked against
            // the actual stream length.
            if (position < 0 || position > stream.Length || size > stream.Length - position)
            {
                throw new BadImageFormatException("The PE range exceeds the held stream.");
            }

            stream.Position = position;
            var bytes = new byte[size];
            stream.ReadExactly(bytes);
            return bytes;
        }

        throw new BadImageFormatException("The PE range is outside section raw data.");
    }

    private static Version? TryParseVersionResource(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 6)
        {
            return null;
        }

        var length = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(0, 2));
        var valueLength = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(2, 2));
        var valueType = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(4, 2));
        // The header is wLength, wValueLength and wType. The value must be a binary block of
        // exactly 52 bytes, and wLength may not exceed the bytes read.
        if (length < 6 + FixedFileInfoBytes ||
            length > bytes.Length ||
            valueLength != FixedFileInfoBytes ||
            valueType != 0)
        {
            return null;
        }

        // The key is the UTF-16 string "VS_VERSION_INFO" with a null terminator. It starts at
        // offset 6, so its 15 characters end at 36 and the terminator occupies 36 to 38.
        var cursor = 6;
        const string NativeKey = "VS_VERSION_INFO";
        for (var index = 0; index < NativeKey.Length; index++)
        {
            if (cursor + 2 > length ||
                BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(cursor, 2)) != NativeKey[index])
            {
                return null;
            }

            cursor += 2;
        }

        if (cursor + 2 > length ||
            BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(cursor, 2)) != 0)
        {
            return null;
        }

        // The fixed block starts at the next 4-byte boundary relative to the buffer start:
        // AlignToFour(38) = 40. Its 52 bytes must fit within wLength, so wLength must be at least
        // 92.
        var valueOffset = AlignToFour(cursor + 2);
        if (valueOffset < 0 ||
            valueOffset > length - FixedFileInfoBytes ||
            BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(valueOffset, 4)) != FixedFileInfoSignature)
        {
            return null;
        }

        // In the VS_FIXEDFILEINFO layout, the dwords at offsets 8 and 12 are the high and low
        // halves of the file version. Each is split into 16-bit words, so 0x00010002 and
        // 0x00030004 give 1.2.3.4.
        var fileVersion = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(valueOffset + 8, 4));
        var productVersion = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(valueOffset + 12, 4));
        return new Version(
            (int)(fileVersion >> 16),
            (int)(fileVersion & 0xFFFF),
            (int)(productVersion >> 16),
            (int)(productVersion & 0xFFFF));
    }

    private static int AlignToFour(int value)
    {
        // Rounds up to a multiple of 4 and returns -1 where that would overflow int. Callers treat
        // a negative result as failure.
        return value <= int.MaxValue - 3 ? (value + 3) & ~3 : -1;
    }

    /// <summary>
    /// An offset equal to length is accepted here. Each caller then checks separately that its
    /// record fits after that offset.
    /// </summary>
    private static bool TryToOffset(uint value, int length, out int offset)
    {
        offset = 0;
        if (value > int.MaxValue || value > (uint)length)
        {
            return false;
        }

        offset = (int)value;
        return true;
    }
}
