/*
 * Records a reader's positive or negative feedback on a documentation portal page. The page is
 * resolved to a target that is either a regular doc page or an API reference endpoint, and the
 * owning documentation is checked: it must exist, not be soft-deleted, and have feedback enabled.
 * The client IP is stored only as a hash, and the feedback row is saved in one SaveChanges call.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.SubmitPageFeedback;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class SubmitPageFeedbackCommandHandler : ICommandHandler<SubmitPageFeedbackCommand>
{
    private readonly DocumentationDbContext _dbContext;

    public SubmitPageFeedbackCommandHandler(DocumentationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(SubmitPageFeedbackCommand request, CancellationToken cancellationToken)
    {
        // A null result from the resolver means the page id matched nothing, so it surfaces as
        // PAGE_NOT_FOUND before any other lookup runs.
        PortalPageTarget target = await PortalPageTargetResolver.ResolveAsync(
            _dbContext, request.PageId, cancellationToken)
            ?? throw new NotFoundException("Documentation page not found.", "PAGE_NOT_FOUND");

        // Global query filters are bypassed here, so the explicit IsDeleted check is what keeps
        // soft-deleted documentation out; only the three fields used below are loaded.
        var documentation = await _dbContext.Documentations
            .IgnoreQueryFilters()
            .Where(d => d.Id == target.DocumentationId && !d.IsDeleted)
            .Select(d => new { d.Id, d.EnableFeedback, d.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation is null)
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // Disabled feedback is reported as a conflict, not as not-found, because the documentation
        // does exist.
        if (!documentation.EnableFeedback)
            throw new ConflictException("Feedback is not enabled for this documentation.", "FEEDBACK_DISABLED");

        string ipHash = HashIpAddress(request.IpAddress);

        // A target without a DocPageId is treated as an API reference endpoint, which relies on
        // the resolver filling the snapshot id, method and path in that case.
        PageFeedback feedback = target.DocPageId.HasValue
            ? PageFeedback.Create(target.DocPageId.Value, documentation.Id, request.IsPositive, request.Comment,
                ipHash, documentation.OrganizationId)
            : PageFeedback.CreateForApiReference(target.ApiSpecSnapshotId!.Value, documentation.Id,
                target.EndpointMethod!, target.EndpointPath!, request.IsPositive, request.Comment,
                ipHash, documentation.OrganizationId);

        _dbContext.PageFeedbacks.Add(feedback);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Produces a lowercase hex SHA-256 digest of the raw address string.
    /// </summary>
    internal static string HashIpAddress(string ipAddress) => Hashing.Sha256HexLower(ipAddress);
}
