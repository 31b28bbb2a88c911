/*
 * Keeps a running request total for one organization per calendar year and month. Create starts
 * the total at zero, IncrementBy adds to it and SetCount replaces it, and each of these stamps
 * LastUpdatedAt in UTC.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.MockServer.Domain.Entities;

public class MockUsageCounter : Entity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public int Year { get; private set; }
    public int Month { get; private set; }
    public long RequestCount { get; private set; }
    public DateTime LastUpdatedAt { get; private set; }

    private MockUsageCounter() { }

    public static MockUsageCounter Create(long organizationId, int year, int month)
    {
        return new MockUsageCounter
        {
            OrganizationId = organizationId,
            Year = year,
            Month = month,
            RequestCount = 0,
            LastUpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Adds count as given, so a negative value lowers the total.
    /// </summary>
    public void IncrementBy(long count)
    {
        RequestCount += count;
        LastUpdatedAt = DateTime.UtcNow;
    }

    public void SetCount(long count)
    {
        RequestCount = count;
        LastUpdatedAt = DateTime.UtcNow;
    }
}
