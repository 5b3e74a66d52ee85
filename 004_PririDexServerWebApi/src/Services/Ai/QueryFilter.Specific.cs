namespace PririDex.Server.WebApi.Services.Ai;

public sealed partial record QueryFilter
{
    /// <summary>True when any dimension other than Customer is filtered.</summary>
    public bool HasSpecificFilter =>
        TicketNr != null || Modul != null || Bereich != null || Status != null || Bearbeiter != null
        || Person != null || Sender != null || DateFrom != null || DateTo != null;
}
