namespace PririDex.Common.Requests;

/// <summary>A source passage an answer rests on.</summary>
public class AskCitation
{
    public long ChunkId { get; set; }
    public string DocumentId { get; set; } = null!;
    public string SourceType { get; set; } = null!;
    public string? SectionTitle { get; set; }
}
