using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

/// <summary>
/// Tabular data of a suite (columns and rows as JSON); a data-driven run executes each case once
/// per row.
/// </summary>
public class TestDataSet : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long TestSuiteId { get; private set; }
    public string Name { get; private set; } = null!;
    public string? Description { get; private set; }
    /// <summary>
    /// Columns and rows default to an empty JSON array, and every setter maps null back to it, so
    /// neither is ever null. Contents are not validated.
    /// </summary>
    public string ColumnsJson { get; private set; } = "[]";
    public string RowsJson { get; private set; } = "[]";

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    public TestSuite TestSuite { get; private set; } = null!;

    private TestDataSet() { } // EF Core constructor

    public static TestDataSet Create(long testSuiteId, string name, string? description, string columnsJson, string rowsJson)
    {
        // Name must hold a non-space character. Description may be null.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        return new TestDataSet
        {
            TestSuiteId = testSuiteId,
            Name = name,
            Description = description,
            ColumnsJson = columnsJson ?? "[]",
            RowsJson = rowsJson ?? "[]"
        };
    }

    public void Update(string name, string? description, string columnsJson, string rowsJson)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
        Description = description;
        ColumnsJson = columnsJson ?? "[]";
        RowsJson = rowsJson ?? "[]";
    }

    public void UpdateRows(string rowsJson)
    {
        // Columns are left as they are, and the new rows are not checked against them.
        RowsJson = rowsJson ?? "[]";
    }

    public void Delete(long? deletedBy = null)
    {
        // A second call re-stamps DeletedAt and DeletedBy.
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
