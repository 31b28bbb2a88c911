namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>
/// Names stay fixed by documentation id, so changing the format orphans domain resources created
/// under the old names.
/// </summary>
public static class CdnResourceNaming
{
    /// <summary>
    /// Builds the Azure Front Door CustomDomain resource name from a documentation PublicId.
    /// GUID hex form contains only [0-9a-f] which satisfies the AFD DRS alphanumeric-with-dashes rule.
    /// Max length: 3 + 32 = 35 chars (limit 90).
    /// </summary>
    public static string BuildCustomDomainResourceName(Guid documentationPublicId)
        => $"rb-{documentationPublicId:N}";
}
