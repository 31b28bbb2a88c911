using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

/// <summary>
/// One check on a test case's response: which part (Type), how (Operator), where (Target, e.g. a
/// header name or JSON path) and against what (ExpectedValue).
/// </summary>
public class Assertion : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long TestCaseId { get; private set; }
    public AssertionType Type { get; private set; }
    public AssertionOperator Operator { get; private set; }
    public string? Target { get; private set; }
    public string? ExpectedValue { get; private set; }
    public bool IsEnabled { get; private set; } = true;
    public int Order { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    public TestCase TestCase { get; private set; } = null!;

    private Assertion() { } // EF Core constructor

    public static Assertion Create(
        long testCaseId,
        AssertionType type,
        AssertionOperator @operator,
        string? target = null,
        string? expectedValue = null,
        bool isEnabled = true,
        int order = 0)
    {
        // Order defaults to 0, so assertions created without one share position 0 until
        // UpdateOrder sets them apart.
        return new Assertion
        {
            TestCaseId = testCaseId,
            Type = type,
            Operator = @operator,
            Target = target,
            ExpectedValue = expectedValue,
            IsEnabled = isEnabled,
            Order = order
        };
    }

    /// <summary>
    /// Order and TestCaseId are kept; Order changes only through UpdateOrder. Disabling here keeps
    /// the assertion, unlike Delete.
    /// </summary>
    public void Update(AssertionType type, AssertionOperator @operator, string? target, string? expectedValue, bool isEnabled)
    {
        Type = type;
        Operator = @operator;
        Target = target;
        ExpectedValue = expectedValue;
        IsEnabled = isEnabled;
    }

    public void UpdateOrder(int order)
    {
        Order = order;
    }

    /// <summary>
    /// Soft delete: the row stays and IsEnabled is left as it is. A second call overwrites
    /// DeletedAt and DeletedBy.
    /// </summary>
    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
