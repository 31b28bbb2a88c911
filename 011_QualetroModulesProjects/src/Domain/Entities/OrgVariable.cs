using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Projects.Domain.Entities;

/// <summary>
/// A variable of the whole organization, unique by key within it and shared by every project.
/// When IsSecret is set, Value holds the encrypted text.
/// </summary>
public class OrgVariable : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public string Key { get; private set; } = null!;
    public string Value { get; private set; } = null!;
    public bool IsSecret { get; private set; }
    public string? Description { get; private set; }

    private OrgVariable() { }

    public static OrgVariable Create(
        long organizationId,
        string key,
        string value,
        bool isSecret,
        string? description)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Variable key is required.", nameof(key));

        return new OrgVariable
        {
            OrganizationId = organizationId,
            Key = key,
            Value = value,
            IsSecret = isSecret,
            Description = description
        };
    }

    public void Update(string value, bool isSecret, string? description)
    {
        Value = value;
        IsSecret = isSecret;
        Description = description;
    }
}
