/*
 * Models a named alert policy owned by one organization and project, holding the alert rules that
 * belong to it. Create and CreateDefault differ only in the IsDefault flag, and the only effect of
 * that flag here is to make Delete refuse the policy. Create, CreateDefault and Update all reject
 * a blank name and trim the name and description they store. The rule methods change the Rules
 * collection in memory and return nothing about the outcome, while Delete marks the policy deleted
 * and leaves it in place.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Monitoring.Domain.Entities;

public class AlertPolicy : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }
    public string Name { get; private set; } = default!;
    public string? Description { get; private set; }
    /// <summary>
    /// Neither factory sets this, so every new policy starts enabled.
    /// </summary>
    public bool IsEnabled { get; private set; } = true;
    public bool IsDefault { get; private set; }
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    /// <summary>
    /// Starts as an empty list so AddRule and ClearRules work on a freshly created policy.
    /// </summary>
    public ICollection<AlertPolicyRule> Rules { get; private set; } = new List<AlertPolicyRule>();

    /// <summary>
    /// Private so that instances come only from the factories, which use it through their object
    /// initializers.
    /// </summary>
    private AlertPolicy() { }

    /// <summary>
    /// The ids are not checked. A null description stays null, while a whitespace-only description
    /// trims to an empty string; for example, "  Latency  " is stored as "Latency".
    /// </summary>
    public static AlertPolicy Create(long organizationId, long projectId, string name, string? description = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Policy name is required.", nameof(name));

        return new AlertPolicy
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            Name = name.Trim(),
            Description = description?.Trim(),
            IsDefault = false
        };
    }

    /// <summary>
    /// Runs the same checks as Create. The resulting IsDefault of true is what makes Delete throw
    /// for this policy.
    /// </summary>
    public static AlertPolicy CreateDefault(long organizationId, long projectId, string name, string? description = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Policy name is required.", nameof(name));

        return new AlertPolicy
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            Name = name.Trim(),
            Description = description?.Trim(),
            IsDefault = true
        };
    }

    /// <summary>
    /// Changes only the name, the description and the enabled flag. The ids and IsDefault keep
    /// their values.
    /// </summary>
    public void Update(string name, string? description, bool isEnabled)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Policy name is required.", nameof(name));

        Name = name.Trim();
        Description = description?.Trim();
        IsEnabled = isEnabled;
    }

    /// <summary>
    /// Does not compare the rule's AlertPolicyId with this policy and does not check for
    /// duplicates. It returns the same rule instance it was given.
    /// </summary>
    public AlertPolicyRule AddRule(AlertPolicyRule rule)
    {
        Rules.Add(rule);
        return rule;
    }

    /// <summary>
    /// The bool result of Remove is dropped, so removing a rule that is not in the collection fails
    /// silently.
    /// </summary>
    public void RemoveRule(AlertPolicyRule rule)
    {
        Rules.Remove(rule);
    }

    public void ClearRules()
    {
        Rules.Clear();
    }

    public void Delete(long? deletedBy = null)
    {
        // The check runs before any field is set, so a default policy is left completely
        // unchanged. A later call on a deleted policy overwrites DeletedAt and DeletedBy.
        if (IsDefault)
            throw new InvalidOperationException("Default policies cannot be deleted.");

        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
