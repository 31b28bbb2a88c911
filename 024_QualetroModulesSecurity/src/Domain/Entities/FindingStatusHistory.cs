using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Security.Domain.Entities;

/// <summary>One change of a finding's status: who, when, from what to what, and why.</summary>
public class FindingStatusHistory : Entity
{
    public long SecurityFindingId { get; private set; }
    public FindingStatus FromStatus { get; private set; }
    public FindingStatus ToStatus { get; private set; }
    public long? ChangedByUserId { get; private set; }
    public string? Notes { get; private set; }
    /// <summary>
    /// Stamped with the UTC time when the object is built; no constructor takes a time argument.
    /// </summary>
    public DateTime ChangedAt { get; private set; } = DateTime.UtcNow;

    private FindingStatusHistory() { }

    /// <summary>
    /// There is no check that from and to differ. SecurityFinding.CheckTransition refuses a move to
    /// the same status.
    /// </summary>
    public FindingStatusHistory(long findingId, FindingStatus from, FindingStatus to, long? userId, string? notes)
    {
        SecurityFindingId = findingId;
        FromStatus = from;
        ToStatus = to;
        ChangedByUserId = userId;
        Notes = notes;
    }
}
