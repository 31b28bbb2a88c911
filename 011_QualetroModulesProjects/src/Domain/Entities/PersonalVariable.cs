using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Projects.Domain.Entities;

/// <summary>
/// A variable that one user keeps for one environment, unique by (user, environment, key); it
/// overrides the environment's and the organization's value of the same key for that user.
/// </summary>
public class PersonalVariable : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long UserId { get; private set; }
    public long EnvironmentId { get; private set; }
    public string Key { get; private set; } = null!;
    public string Value { get; private set; } = null!;
    public bool IsSecret { get; private set; }
    public string? Description { get; private set; }

    private PersonalVariable() { }

    public static PersonalVariable Create(
        long userId,
        long environmentId,
        string key,
        string value,
        bool isSecret,
        string? description)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Variable key is required.", nameof(key));

        return new PersonalVariable
        {
            UserId = userId,
            EnvironmentId = environmentId,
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
