using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Shared.Data;

/// <summary>
/// Classifies <see cref="DbUpdateException"/> failures so query and command handlers
/// can map DB-enforced constraints to business-level results (e.g. a duplicate alias
/// into an "already exists" result) instead of letting a raw 500 reach the client.
/// <para>
/// SQL Server numbers its DB-enforced constraint violations: a violated UNIQUE
/// CONSTRAINT raises 2627 ("Violation of %ls constraint") and a violated UNIQUE
/// INDEX raises 2601 ("Cannot insert duplicate key row"). The two are distinct
/// codes, so the check treats both as a duplicate-key violation.
/// </para>
/// </summary>
public static class DbUpdateExceptionExtensions
{
    // SQL Server error numbers for a DB unique-constraint/index violation:
    // 2627 = "Violation of %ls constraint", 2601 = "Cannot insert duplicate key row".
    private const int DuplicateKeyRowError = 2601;
    /// <summary>
    /// Both numbers must be matched, because a UNIQUE index raises 2601 while a UNIQUE constraint
    /// raises 2627.
    /// </summary>
    private const int UniqueConstraintError = 2627;

    /// <summary>
    /// True when the exception is a SQL Server error (2627/2601) showing a UNIQUE
    /// CONSTRAINT or UNIQUE INDEX rejected the write.
    /// </summary>
    public static bool IsUniqueConstraintViolation(this DbUpdateException exception)
    {
        // Only a direct inner SqlException is inspected; an error wrapped further down, or from
        // another provider, yields false.
        return exception.InnerException is SqlException sqlException
            && sqlException.Number is DuplicateKeyRowError or UniqueConstraintError;
    }
}
