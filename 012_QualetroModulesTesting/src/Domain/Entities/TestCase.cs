using Qualetro.Shared.Abstractions;
using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Modules.Testing.Domain.Entities;

/// <summary>
/// One request-and-check inside a suite: its request config, assertions and response extractions,
/// an optional auth override and an optional link to an API endpoint of a spec version.
/// </summary>
public class TestCase : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long TestSuiteId { get; private set; }
    public string Name { get; private set; } = null!;
    public int Order { get; private set; }

    /// <summary>
    /// Per-case auth override; Inherit takes the suite's or environment's auth.
    /// </summary>
    public AuthMode AuthMode { get; private set; } = AuthMode.Inherit;
    public string? AuthOverrideJson { get; private set; }

    /// <summary>
    /// Sub-directory wildcards of the environment fixture this case reads; null = env root only.
    /// </summary>
    public string? FixtureScopeJson { get; private set; }

    /// <summary>
    /// Name of the fixture the response is captured into; null = no capture.
    /// </summary>
    public string? CaptureToFixtureName { get; private set; }

    /// <summary>
    /// The API endpoint this case tests, with a JSON snapshot of its contract taken at link time
    /// and the spec version it came from.
    /// </summary>
    public long? LinkedEndpointId { get; private set; }
    public string? LinkedEndpointSnapshotJson { get; private set; }
    public long? LinkedSpecVersionId { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    // Navigation properties
    public TestSuite TestSuite { get; private set; } = null!;
    public RequestConfig? RequestConfig { get; private set; }

    private readonly List<Assertion> _assertions = new();
    public IReadOnlyCollection<Assertion> Assertions => _assertions.AsReadOnly();

    private readonly List<ResponseExtraction> _responseExtractions = new();
    public IReadOnlyCollection<ResponseExtraction> ResponseExtractions => _responseExtractions.AsReadOnly();

    private TestCase() { } // EF Core constructor

    public static TestCase Create(long testSuiteId, string name, int order = 0)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        return new TestCase
        {
            TestSuiteId = testSuiteId,
            Name = name,
            Order = order
        };
    }

    public void Update(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
    }

    public void UpdateOrder(int order)
    {
        Order = order;
    }

    /// <summary>
    /// Config JSON is kept only for Custom mode; switching to any other mode discards it.
    /// </summary>
    public void SetAuthOverride(AuthMode mode, string? configJson)
    {
        AuthMode = mode;
        AuthOverrideJson = mode == AuthMode.Custom ? configJson : null;
    }

    /// <summary>
    /// Blank or whitespace JSON is normalised to null (env root only).
    /// </summary>
    public void SetFixtureScope(string? scopeJson) =>
        FixtureScopeJson = string.IsNullOrWhiteSpace(scopeJson) ? null : scopeJson;

    /// <summary>
    /// Blank names are normalised to null (no capture).
    /// </summary>
    public void SetCaptureToFixtureName(string? fixtureName) =>
        CaptureToFixtureName = string.IsNullOrWhiteSpace(fixtureName) ? null : fixtureName.Trim();

    public void SetRequestConfig(RequestConfig requestConfig)
    {
        RequestConfig = requestConfig;
    }

    public void AddAssertion(Assertion assertion)
    {
        _assertions.Add(assertion);
    }

    public void LinkEndpoint(long endpointId, string? snapshotJson, long? specVersionId)
    {
        LinkedEndpointId = endpointId;
        LinkedEndpointSnapshotJson = snapshotJson;
        LinkedSpecVersionId = specVersionId;
    }

    public void UnlinkEndpoint()
    {
        LinkedEndpointId = null;
        LinkedEndpointSnapshotJson = null;
        LinkedSpecVersionId = null;
    }

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
