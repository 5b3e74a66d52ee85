using System.Text.Json.Serialization;

namespace PririDex.Common.IO;

/// <summary>
/// The discriminators only apply when serializing through the SeltavanIoItem type.
/// </summary>
[JsonDerivedType(typeof(SeltavanFile), typeDiscriminator: "file")]
[JsonDerivedType(typeof(SeltavanFolder), typeDiscriminator: "folder")]
public class SeltavanIoItem
{
}
