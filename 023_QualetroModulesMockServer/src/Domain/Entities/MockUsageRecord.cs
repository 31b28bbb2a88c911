/*
 * Records one served mock request for usage history: its organization, project, path, method,
 * status, response source and elapsed time. Create stamps CreatedAt in UTC, and the entity offers
 * no way to change a record after that.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.MockServer.Domain.Entities;

public class MockUsageRecord : Entity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }
    public string EndpointPath { get; private set; } = null!;
    public string HttpMethod { get; private set; } = null!;
    public int StatusCode { get; private set; }
    public string? ResponseSource { get; private set; }
    public int ElapsedMs { get; private set; }
    public DateTime CreatedAt { get; private set; }

    private MockUsageRecord() { }

    public static MockUsageRecord Create(
        long organizationId,
        long projectId,
        string endpointPath,
        string httpMethod,
        int statusCode,
        string? responseSource,
        int elapsedMs)
    {
        return new MockUsageRecord
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            EndpointPath = endpointPath.Length > 500 ? endpointPath[..500] : endpointPath,
            HttpMethod = httpMethod,
            StatusCode = statusCode,
            ResponseSource = responseSource,
            ElapsedMs = elapsedMs,
            CreatedAt = DateTime.UtcNow
        };
    }
}
