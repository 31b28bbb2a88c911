namespace Qualetro.Modules.Documentation.Infrastructure.Services;

/// <summary>
/// Reusable orchestrator for "ship this API spec as docs": project portal exists,
/// specific spec version is attached (cloned at a new subdomain on the org's first slot
/// or embedded under a path slug on a later slot), publish kicked off.
///
/// Matches the FE checklist Cmd+K flow and existing exact-slug command semantics —
/// one Docs per project, one DocVersion per spec Major (Minor/Patch are aliases), URL
/// formats as returned by <see cref="DocReleaseResult.DocsUrl"/>.
///
/// Lifted from PublicPortalController.ReleaseMyLatestApiToDocs so both surfaces
/// (today: controller; later: a checklist event handler) call the same code path.
/// </summary>
public interface IDocReleaseService
{
    /// <summary>
    /// Ensures the project portal exists, attaches the spec version (one DocVersion per major
    /// version) and starts a publish; actorUserId may be null when no user triggered it.
    /// </summary>
    Task<DocReleaseResult> ReleaseAsync(
        long organizationId,
        long projectId,
        Guid projectPublicId,
        Guid specPublicId,
        long? actorUserId,
        CancellationToken cancellationToken = default);
}
