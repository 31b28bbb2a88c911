/*
 * Builds the list of style guide rules for one project, giving each rule's default and effective
 * severity. It first resolves the project's internal id from the public id and organization. It
 * then loads the organization and project style guide configs with their rule overrides,
 * untracked. Every registry rule is mapped through ProjectStyleGuideRuleMapping.ToDto against both
 * configs. The organization's custom rules are appended after them in creation order, with
 * severity resolved inline from the same overrides.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetProjectStyleGuideRules;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetProjectStyleGuideRulesQueryHandler
    : IQueryHandler<GetProjectStyleGuideRulesQuery, IReadOnlyList<ProjectStyleGuideRuleDto>>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly StyleGuideRuleRegistry _registry;

    public GetProjectStyleGuideRulesQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext, StyleGuideRuleRegistry registry)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _registry = registry;
    }

    public async Task<IReadOnlyList<ProjectStyleGuideRuleDto>> Handle(
        GetProjectStyleGuideRulesQuery request, CancellationToken cancellationToken)
    {
        // The project config below is keyed by this internal id, so it has to be resolved before
        // that query.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Either config may be missing; a null config is handed to the mapping as is, and the
        // custom-rule loop guards it with ?. so no override applies.
        var orgConfig = await _dbContext.OrgStyleGuideConfigs
            .AsNoTracking()
            .Include(c => c.RuleOverrides)
            .FirstOrDefaultAsync(c => c.OrganizationId == request.OrganizationId, cancellationToken);

        var projectConfig = await _dbContext.ProjectStyleGuideConfigs
            .AsNoTracking()
            .Include(c => c.RuleOverrides)
            .FirstOrDefaultAsync(c => c.ProjectId == projectId, cancellationToken);

        var rules = _registry.GetAllRules()
            .Select(rule => ProjectStyleGuideRuleMapping.ToDto(rule, orgConfig, projectConfig))
            .ToList();

        // Append the org's custom rules — overridable at organization and project level.
        var customRules = await _dbContext.OrgCustomStyleGuideRules
            .AsNoTracking()
            .Where(r => r.OrganizationId == request.OrganizationId)
            .OrderBy(r => r.CreatedAt)
            .ToListAsync(cancellationToken);

        foreach (var custom in customRules)
        {
            // If a rule id appears more than once in a config's overrides, FirstOrDefault takes
            // the first one found.
            var projectOverride = projectConfig?.RuleOverrides.FirstOrDefault(o => o.RuleId == custom.RuleId)?.Severity;
            var orgOverride = orgConfig?.RuleOverrides.FirstOrDefault(o => o.RuleId == custom.RuleId)?.Severity;
            // The project override wins over the org override, which wins over the rule's own
            // severity. For example, no project override and an org override of Error give
            // effective error with IsInherited true.
            var effective = projectOverride ?? orgOverride ?? custom.Severity;

            rules.Add(new ProjectStyleGuideRuleDto(
                RuleId: custom.RuleId,
                Name: custom.Name,
                Description: custom.Description ?? string.Empty,
                Category: custom.Category.ToString().ToLowerInvariant(),
                DefaultSeverity: custom.Severity.ToString().ToLowerInvariant(),
                EffectiveSeverity: effective.ToString().ToLowerInvariant(),
                ProjectOverride: projectOverride?.ToString().ToLowerInvariant(),
                OrgOverride: orgOverride?.ToString().ToLowerInvariant(),
                IsInherited: projectOverride is null,
                Target: custom.Target.ToString().ToLowerInvariant(),
                ApplicableVersions: new[] { "v3.0", "v3.1" },
                IsCustom: true));
        }

        return rules;
    }
}
