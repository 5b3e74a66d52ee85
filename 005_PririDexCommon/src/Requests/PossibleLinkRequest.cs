namespace PririDex.Common.Requests;

/// <summary>Asks which link classes an object can have.</summary>
public class PossibleLinkRequest : SeltavanApiRequest
{
    public int ClassId { get; set; }
    public int ObjectId { get; set; }
    public bool? GetLinkClassIds { get; set; }
    public bool? GetHLinks { get; set; }
    public bool? IncludeParentLinks { get; set; }
}

/// <summary>A linked class with the link class that joins it, and the direction of the link.</summary>
public class PossibleLinkIds
{
    public int? LinkedClassId { get; set; }
    public int? LinkClassId { get; set; }
    public LinkViewDirection Direction { get; set; }
}

public class PossibleLinkResponse
{
    public List<PossibleLinkIds>? PossibleLinkClassIds { get; set; }
    public List<int>? PossibleLinkIds { get; set; }
}
