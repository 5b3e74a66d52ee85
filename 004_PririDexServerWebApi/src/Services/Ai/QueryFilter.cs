using System;

namespace PririDex.Server.WebApi.Services.Ai;

/// <summary>
/// Structured filter derived from a user question.
/// Every field is optional — null means "don't filter on this dimension".
/// </summary>
public sealed partial record QueryFilter
{
    /// <summary>
    /// Null means this dimension is not filtered, as for every field below.
    /// </summary>
    public string? Customer { get; init; }
    public string? TicketNr  { get; init; }
    public string? Modul     { get; init; }
    public string? Bereich   { get; init; }
    public string? Status    { get; init; }
    public string? Bearbeiter{ get; init; }
    public string? Person    { get; init; }
    public string? Sender    { get; init; }
    public DateTime? DateFrom{ get; init; }
    public DateTime? DateTo  { get; init; }

    /// <summary>
    /// Empty only when Customer is null and no specific filter applies; HasSpecificFilter is
    /// defined elsewhere in this partial record.
    /// </summary>
    public bool IsEmpty => Customer == null && !HasSpecificFilter;
}
