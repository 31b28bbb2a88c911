/*
 * Checks a proposed organization slug in a fixed order: format, minimum and maximum length,
 * reserved names, reserved suffixes, and finally whether a live organization already uses it. The
 * first failed check decides the result, and the database is queried only after every local rule
 * passes. Each outcome is a SlugValidationResult whose Status string tells callers which rule
 * failed.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Tenancy;

namespace Qualetro.Modules.Identity.Infrastructure.Services;

public partial class OrganizationSlugValidator
{
    private readonly IdentityDbContext _dbContext;

    public OrganizationSlugValidator(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<SlugValidationResult> ValidateAsync(string slug, CancellationToken ct = default)
    {
        // Empty or whitespace input gets the format message rather than a message of its own. The
        // pattern also rejects uppercase letters, leading or trailing hyphens, and runs of hyphens
        // such as "a--b".
        if (string.IsNullOrWhiteSpace(slug) || !ValidSlugRegex().IsMatch(slug))
        {
            return SlugValidationResult.Invalid(
                "Slug must contain only lowercase letters, numbers, and hyphens (e.g. 'my-company').");
        }

        // Runs after the pattern check, so "ab" matches the pattern but stops here, while "A" gets
        // the format message instead.
        if (slug.Length < 3)
        {
            return SlugValidationResult.Invalid("Slug must be at least 3 characters long.");
        }

        if (slug.Length > 63)
        {
            return SlugValidationResult.Invalid("Slug must not exceed 63 characters (DNS label limit).");
        }

        if (ReservedSlugs.IsReserved(slug))
        {
            return SlugValidationResult.Reserved($"'{slug}' is reserved — try a different name.");
        }

        if (ReservedSlugs.HasReservedSuffix(slug))
        {
            return SlugValidationResult.ReservedSuffix(
                "Slugs ending with environment suffixes like '-dev' or '-staging' are reserved.");
        }

        // Soft-deleted organizations do not hold their slug, so a deleted organization's slug
        // reports as available.
        var taken = await _dbContext.Organizations
            .AnyAsync(o => o.Slug == slug && !o.IsDeleted, ct);

        if (taken)
        {
            return SlugValidationResult.Taken($"'{slug}' is already taken.");
        }

        return SlugValidationResult.Available();
    }

    [GeneratedRegex(@"^[a-z0-9]+(?:-[a-z0-9]+)*$")]
    private static partial Regex ValidSlugRegex();
}

public record SlugValidationResult
{
    public bool IsValid { get; init; }
    public string Status { get; init; } = "available";
    public string? Message { get; init; }

    /// <summary>
    /// Only Available sets IsValid to true; every other factory pairs false with its own Status
    /// string and a caller-supplied message.
    /// </summary>
    public static SlugValidationResult Available() => new() { IsValid = true, Status = "available" };
    public static SlugValidationResult Invalid(string message) => new() { IsValid = false, Status = "invalid", Message = message };
    public static SlugValidationResult Reserved(string message) => new() { IsValid = false, Status = "reserved", Message = message };
    public static SlugValidationResult ReservedSuffix(string message) => new() { IsValid = false, Status = "reserved-suffix", Message = message };
    public static SlugValidationResult Taken(string message) => new() { IsValid = false, Status = "taken", Message = message };
}
