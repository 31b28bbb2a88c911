using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;

namespace Qualetro.Modules.Identity.Infrastructure.Services.Scim;

/// <summary>
/// Applies SCIM 2.0 PatchOp operations to a <see cref="User"/> aggregate.
/// </summary>
public interface IScimPatchApplier
{
    /// <summary>
    /// Applies the patch operations to the user and member and reports the result as a
    /// ScimPatchOutcome.
    /// </summary>
    ScimPatchOutcome ApplyUserPatch(ScimPatchRequest patch, User user, OrganizationMember member);
}
