using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Queries.GetFindingRemediation;
using Qualetro.Modules.Security.Application.Services;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>
/// Remediation from the static guidance library: the entry the finding names, written for the
/// finding's operation. No AI model is used, so no budget is spent.
/// </summary>
public sealed class GetFindingRemediationQueryHandler(
    SecurityDbContext dbContext, ProjectsDbContext projectsDbContext, IGuidanceLibrary guidanceLibrary)
    : IQueryHandler<GetFindingRemediationQuery, FindingRemediationDto>
{
    public async Task<FindingRemediationDto> Handle(GetFindingRemediationQuery request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        var finding = await dbContext.Findings.AsNoTracking()
            .FirstOrDefaultAsync(f => f.PublicId == request.FindingPublicId && f.ProjectId == projectId, cancellationToken)
            ?? throw new NotFoundException("SecurityFinding", request.FindingPublicId);

        // A finding with no GuidanceId, or with an id the library does not return, falls back to
        // its own description and a note, still marked Static.
        var guidance = finding.GuidanceId is null ? null : guidanceLibrary.GetById(finding.GuidanceId);
        if (guidance is null)
            return new FindingRemediationDto(finding.PublicId, RemediationSource.Static, finding.Description,
                Note: "No guidance entry matches this finding.");

        // Each example becomes "key:" then its value, with blocks separated by a blank line. No
        // examples give an empty string, and the section is left out.
        var examples = string.Join("\n\n", guidance.CodeExamples.Select(e => $"{e.Key}:\n{e.Value}"));
        // The sections come in a fixed order: heading with method and path, description, fix,
        // examples, references. Empty examples or references add nothing, not even a blank line.
        var content = $"{guidance.Title} ({guidance.OwaspCategory}) on {finding.Method} {finding.Path}\n\n"
            + $"{guidance.Description}\n\nFix: {guidance.Remediation}"
            + (examples.Length > 0 ? $"\n\n{examples}" : "")
            + (guidance.References.Count > 0 ? $"\n\nReferences:\n{string.Join("\n", guidance.References)}" : "");
        return new FindingRemediationDto(finding.PublicId, RemediationSource.Static, content, guidance.Id);
    }
}
