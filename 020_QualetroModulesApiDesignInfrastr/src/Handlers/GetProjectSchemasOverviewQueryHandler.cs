/*
 * Answers the project schemas overview query. It resolves the project's internal id from its
 * public id and organization, and asks a shared helper for the specifications and latest versions
 * in scope. It then reads schemas belonging to those latest versions, sorted by name, and caps
 * them at the requested maximum. The kept rows are grouped by structure hash into duplicate groups
 * and mapped to DTOs carrying spec and version public ids.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetProjectSchemasOverview;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetProjectSchemasOverviewQueryHandler : IQueryHandler<GetProjectSchemasOverviewQuery, ProjectSchemasOverviewDto>
{
	private readonly ApiDesignDbContext _dbContext;
	private readonly ProjectsDbContext _projectsDbContext;

	public GetProjectSchemasOverviewQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
	{
		_dbContext = dbContext;
		_projectsDbContext = projectsDbContext;
	}

	public async Task<ProjectSchemasOverviewDto> Handle(GetProjectSchemasOverviewQuery request, CancellationToken cancellationToken)
	{
		var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

		var scope = await ProjectComponentsOverview.ResolveAsync(_dbContext, projectId, cancellationToken);
		// A null scope gives an empty overview that is not marked truncated, rather than an error.
		if (scope is null)
			return Empty(request.MaxRows);

		var rows = await _dbContext.Schemas
			.AsNoTracking()
			.Where(s => scope.SpecIds.Contains(s.ApiSpecificationId) && s.SpecVersionId.HasValue && scope.LatestVersionIds.Contains(s.SpecVersionId.Value))
			.OrderBy(s => s.Name)
			.ThenBy(s => s.Id)
			.Take(request.MaxRows + 1)
			.Select(s => new SchemaOverviewRow(s.PublicId, s.ApiSpecificationId, s.SpecVersionId, s.Name, s.Description,
				s.RefPath, s.StructureHash, s.PropertyCount, s.Kind))
			.ToListAsync(cancellationToken);

		var truncated = rows.Count > request.MaxRows;
		if (truncated)
			rows.RemoveRange(request.MaxRows, rows.Count - request.MaxRows);

		// Grouping runs only on the kept rows, so rows past the cap never count toward duplicates.
		var (duplicateGroups, groupIdByRowId) = ProjectComponentsOverview.BuildDuplicateGroups(rows, r => r.StructureHash, r => r.PublicId);

		var items = rows.Select(row =>
		{
			var spec = scope.SpecsById[row.ApiSpecificationId];
			var version = row.SpecVersionId is { } versionId ? scope.VersionsById.GetValueOrDefault(versionId) : null;
			// Rows with no duplicate group get a null group id.
			var duplicateGroupId = groupIdByRowId.TryGetValue(row.PublicId, out var groupId) ? groupId : (int?)null;
			return new ProjectSchemaOverviewRowDto(row.PublicId, spec.PublicId, spec.Name, version?.PublicId, version?.VersionNumber,
				row.Name, row.Description, row.RefPath, row.Kind, row.PropertyCount, duplicateGroupId);
		}).ToList();

		return new ProjectSchemasOverviewDto(items, items.Count, truncated, request.MaxRows, duplicateGroups);
	}

	private static ProjectSchemasOverviewDto Empty(int maxRows)
		=> new(Array.Empty<ProjectSchemaOverviewRowDto>(), 0, false, maxRows, Array.Empty<DuplicateGroupDto>());
}

/// <summary>
/// Projection of schema columns, so the handler does not load full entities.
/// </summary>
internal sealed record SchemaOverviewRow(Guid PublicId, long ApiSpecificationId, long? SpecVersionId, string Name,
	string? Description, string? RefPath, string? StructureHash, int PropertyCount, Domain.Enums.SchemaKind Kind);
