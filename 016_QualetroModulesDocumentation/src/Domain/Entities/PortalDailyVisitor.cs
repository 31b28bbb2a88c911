namespace Qualetro.Modules.Documentation.Domain.Entities;

/// <summary>Tracks unique daily visitor hashes for a published portal.</summary>
public class PortalDailyVisitor
{
    /// <summary>Documentation this visit belongs to.</summary>
    public long DocumentationId { get; private set; }

    /// <summary>Calendar date of the visit.</summary>
    public DateOnly VisitDate { get; private set; }

    /// <summary>Hash of the visitor IP. No raw IP stored.</summary>
    public string IpHash { get; private set; } = null!;

    /// <summary>Navigation to parent.</summary>
    public Documentation Documentation { get; private set; } = null!;

    /// <summary>
    /// One row per documentation, date and visitor hash. The rows carry no counter, so uniqueness
    /// is judged by whether a matching row already exists.
    /// </summary>
    private PortalDailyVisitor() { } // EF Core

    /// <summary>Records a unique daily visit for a documentation portal.</summary>
    public static PortalDailyVisitor Create(long documentationId, DateOnly visitDate, string ipHash)
    {
        // The date is taken as given, so the caller decides which calendar day, for example in
        // UTC, a visit falls on.
        return new PortalDailyVisitor
        {
            DocumentationId = documentationId,
            VisitDate = visitDate,
            IpHash = ipHash
        };
    }
}
