/*
 * Runs the style guide validator over one API specification of a project and returns its
 * violations as a DTO report. The specification is looked up within the project resolved from the
 * request's project and organization ids. When the report has any error or warning, a violations
 * event naming the current user is published before mapping. Each violation's rule name and
 * category come from the shared rule registry, or else from the custom rules the validator
 * returned.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Queries.ValidateSpecStyleGuide;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class ValidateSpecStyleGuideQueryHandler
    : IQueryHandler<ValidateSpecStyleGuideQuery, StyleGuideValidationReportDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly SpecStyleGuideValidator _validator;
    private readonly StyleGuideRuleRegistry _registry;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<ValidateSpecStyleGuideQueryHandler> _logger;

    public ValidateSpecStyleGuideQueryHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        SpecStyleGuideValidator validator,
        StyleGuideRuleRegistry registry,
        IPublisher publisher,
        ICurrentUserService currentUser,
        ILogger<ValidateSpecStyleGuideQueryHandler> logger
    )
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _validator = validator;
        _registry = registry;
        _publisher = publisher;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task<StyleGuideValidationReportDto> Handle(
        ValidateSpecStyleGuideQuery request,
        CancellationToken cancellationToken
    )
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken
        );

        // Read without tracking because the handler never changes the specification; a spec that
        // belongs to another project is reported as not found.
        var spec = await _dbContext
            .ApiSpecifications.AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .FirstOrDefaultAsync(cancellationToken);

        if (spec is null)
            throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        // The result carries both the report and the custom rules used to build it, which MapToDto
        // needs for rules the registry does not know.
        var result = await _validator.ValidateAsync(
            spec,
            projectId,
            request.OrganizationId,
            cancellationToken
        );

        var report = result.Report;

        // Reports that contain only info-level findings publish nothing.
        if (report.ErrorCount > 0 || report.WarningCount > 0)
        {
            // Any exception from publishing is logged and swallowed, so a failed notification does
            // not fail the validation request or hide the report.
            try
            {
                // Name falls back to email and then to "Unknown", and a missing user id becomes 0,
                // so the event is given non-null values.
                var triggeredByName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
                var triggeredByUserId = _currentUser.UserId ?? 0;

                await _publisher.Publish(
                    ApiDesignLifecycleEvent.StyleGuideViolationsFound(
                        request.OrganizationId,
                        projectId,
                        request.ProjectPublicId,
                        triggeredByUserId,
                        triggeredByName,
                        spec.PublicId,
                        spec.Name,
                        report.ErrorCount,
                        report.WarningCount
                    ),
                    cancellationToken
                );
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Failed to publish style guide violations found event"
                );
            }
        }

        return MapToDto(report, result.CustomRules);
    }

    private StyleGuideValidationReportDto MapToDto(
        ValidationReport report,
        IReadOnlyList<IStyleGuideRule> customRules
    )
    {
        var violations = report
            .Violations.Select(v =>
            {
                // The shared registry is searched before the custom rules, so it wins when both
                // hold the same id; an id found in neither gives a RuleName equal to the rule id
                // and the category "unknown".
                var rule =
                    _registry.GetRuleById(v.RuleId)
                    ?? customRules.FirstOrDefault(r => r.Id == v.RuleId);

                // Enum names are lowercased with the invariant culture, so a severity named Error
                // would be sent as "error" regardless of server locale.
                return new StyleGuideViolationDto(
                    RuleId: v.RuleId,
                    RuleName: rule?.Name ?? v.RuleId,
                    Category: rule?.Category.ToString().ToLowerInvariant() ?? "unknown",
                    Severity: v.Severity.ToString().ToLowerInvariant(),
                    Message: v.Message,
                    Path: v.Path,
                    EntityPublicId: v.EntityPublicId
                );
            })
            .ToList();

        // Counts and HasErrors are copied from the report itself, not recomputed from the mapped
        // violations list.
        return new StyleGuideValidationReportDto(
            Violations: violations,
            ErrorCount: report.ErrorCount,
            WarningCount: report.WarningCount,
            InfoCount: report.InfoCount,
            HasErrors: report.HasErrors
        );
    }
}
