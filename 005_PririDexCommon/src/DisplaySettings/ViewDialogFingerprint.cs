using System.Numerics;

namespace PririDex.Common.DisplaySettings;

public static partial class ViewDialogFingerprint
{
    /// <summary>
    /// Writes an integer as its type tag and its length-prefixed bytes in little-endian order, so
    /// the hash does not depend on machine byte order and each integer type keeps its own width.
    /// </summary>
    private static void WriteBinary<T>(BinaryWriter writer, byte typeTag, T number) where T : IBinaryInteger<T>
    {
        writer.Write(typeTag);
        var bytes = new byte[number.GetByteCount()];
        number.WriteLittleEndian(bytes);
        WriteBytes(writer, bytes);
    }
}
