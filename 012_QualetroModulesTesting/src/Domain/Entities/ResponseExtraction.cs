using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

/// <summary>
/// Stores a value of a test case's response into a run variable: from the body by JsonPath, from
/// a header by HeaderName, or the status code.
/// </summary>
public class ResponseExtraction : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long TestCaseId { get; private set; }
    public string VariableName { get; private set; } = null!;
    public ExtractionSource Source { get; private set; }
    public string? JsonPath { get; private set; }
    public string? HeaderName { get; private set; }
    /// <summary>
    /// Position among the test case's extractions; Update leaves it, and only UpdateOrder changes
    /// it.
    /// </summary>
    public int Order { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    public TestCase TestCase { get; private set; } = null!;

    private ResponseExtraction() { } // EF Core constructor

    public static ResponseExtraction Create(
        long testCaseId,
        string variableName,
        ExtractionSource source,
        string? jsonPath = null,
        string? headerName = null,
        int order = 0)
    {
        // Only the variable name is required; the source-specific fields may be null.
        ArgumentException.ThrowIfNullOrWhiteSpace(variableName);

        return new ResponseExtraction
        {
            TestCaseId = testCaseId,
            VariableName = variableName,
            Source = source,
            JsonPath = jsonPath,
            HeaderName = headerName,
            Order = order
        };
    }

    /// <summary>
    /// JsonPath and HeaderName are both stored as passed for any source; nothing here ties them to
    /// Source.
    /// </summary>
    public void Update(string variableName, ExtractionSource source, string? jsonPath, string? headerName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(variableName);
        VariableName = variableName;
        Source = source;
        JsonPath = jsonPath;
        HeaderName = headerName;
    }

    public void UpdateOrder(int order)
    {
        Order = order;
    }

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
