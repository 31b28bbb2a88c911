/*
 * Private context classes for the global search handler. Each one bundles the values a single
 * search needs, such as the query, the paging values, the lookups and the cancellation token, so
 * that its methods can pass them on or map rows without extra arguments. The mock rule and API
 * spec contexts join each row to its parent mock server or spec, and then to a project, to fill
 * the project columns of the result. GlobalSearchContext forwards the shared values to the
 * handler's static search methods. ApiDesignSearchContext runs the selected API design searches
 * one after another and appends their results.
 */
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Dashboard.Application.Queries.GlobalSearch;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers;

public partial class GlobalSearchQueryHandler : IQueryHandler<GlobalSearchQuery, SearchResultsDto>
{
	/// <summary>
	/// Holds the mock server and project lookups so that MapMockRule can resolve the project of
	/// each row.
	/// </summary>
	private sealed class MockRuleSearchContext
	{
		public List<long> mockServerIds;
		public string pattern;
		public Dictionary<long, MockServerInfo> mockServerLookup;
		public Dictionary<long, (Guid, string)> projectLookup;
		public string query;

		internal SearchResultDto MapMockRule(MockRuleRow<Guid, long, string, string, string, HttpMethodType?> r)
		{
			// An unknown mock server id gives null, which then makes projectInfo default:
			// Guid.Empty as the project id and a null project name, so there is no exception.
			MockServerInfo mockServer = mockServerLookup.TryGetValue(r.MockServerId, out MockServerInfo found) ? found : null;
			(Guid, string) projectInfo = mockServer != null
				? DictionaryExtensions.GetValueOrDefault(projectLookup, mockServer.ProjectId)
				: default;
			// The matched field is chosen from the name, path pattern and description. A null
			// Method gives a null method string. Otherwise the enum member's name is lower-cased.
			return new SearchResultDto(
				r.PublicId,
				SearchEntityType.MockRule,
				r.Name,
				r.PathPattern,
				r.Description,
				DetermineMatchedField(r.Name, r.PathPattern, r.Description, query),
				projectInfo.Item1,
				projectInfo.Item2,
				null,
				r.Method?.ToString().ToLowerInvariant(),
				null);
		}
	}

	private sealed class DocSearchFilter
	{
		public long orgId;
		public string pattern;
		public string query;

		internal SearchResultDto MapOrgDoc(OrgDocRow<Guid, string, string, OrganizationDocType, string> d)
		{
			// The document type name fills the fourth argument. The content is cut to 100
			// characters around the query. The match is checked against the title, slug and
			// content.
			return new SearchResultDto(
				d.PublicId,
				SearchEntityType.OrganizationDoc,
				d.Title,
				d.Type.ToString(),
				TruncateContent(d.Content, query, 100),
				DetermineDocMatchedField(d.Title, d.Slug, d.Content, query),
				null,
				null,
				null,
				null,
				null);
		}
	}

	private sealed class ApiSpecSearchContext
	{
		public List<long> specIds;
		public string pattern;
		public Dictionary<long, SpecInfo> specLookup;
		public Dictionary<long, (Guid, string)> projectLookup;
		public string query;

		internal SearchResultDto MapApiSpec(ApiSpecRow<Guid, long, string, string> t)
		{
			// The row is looked up by its specification id. If that id is missing, spec is null
			// and the spec name, project columns and spec public id fall back to null or
			// Guid.Empty.
			SpecInfo spec = specLookup.TryGetValue(t.ApiSpecificationId, out SpecInfo found) ? found : null;
			(Guid, string) projectInfo = spec != null
				? DictionaryExtensions.GetValueOrDefault(projectLookup, spec.ProjectId)
				: default;
			// These rows are reported with the EndpointTag type. A null is passed in the second
			// field for the matched-field check.
			return new SearchResultDto(
				t.PublicId,
				SearchEntityType.EndpointTag,
				t.Name,
				spec?.Name,
				TruncateContent(t.Description, query, 100),
				DetermineMatchedField(t.Name, null, t.Description, query),
				projectInfo.Item1,
				projectInfo.Item2,
				spec?.PublicId ?? Guid.Empty,
				null,
				null);
		}
	}

	/// <summary>
	/// Holds the shared state for one global search. The results list is what IsTypeLimitReached
	/// counts.
	/// </summary>
	private sealed class GlobalSearchContext
	{
		public GlobalSearchQuery request;
		public List<long> projectIds;
		public string query;
		public int skip;
		public int limit;
		public CancellationToken cancellationToken;
		public Dictionary<long, (Guid, string)> projectLookup;
		public Dictionary<long, SpecInfo> specLookup;
		public Dictionary<long, MockServerInfo> mockServerLookup;
		public List<SearchResultDto> results;

		internal Task<List<SearchResultDto>> SearchProjects(ProjectsDbContext db)
		{
			// Projects and organization documents are scoped by the request's organization id.
			// Test suites are scoped by projectIds, and mock rules by the mock server lookup.
			return SearchProjectsAsync(db, request.OrganizationId, query, skip, limit, cancellationToken);
		}

		internal Task<List<SearchResultDto>> SearchTestSuites(TestingDbContext db)
		{
			return SearchTestSuitesAsync(db, projectIds, projectLookup, query, skip, limit, cancellationToken);
		}

		internal Task<List<SearchResultDto>> SearchMockRules(MockServerDbContext db)
		{
			return SearchMockRulesAsync(db, mockServerLookup, projectLookup, query, skip, limit, cancellationToken);
		}

		internal Task<List<SearchResultDto>> SearchOrgDocs(IdentityDbContext db)
		{
			return SearchOrganizationDocsAsync(db, request.OrganizationId, query, skip, limit, cancellationToken);
		}

		/// <summary>
		/// Counts the results already collected with the same type as r, so each call scans the
		/// whole list. With limit 10, nine matches give false and ten give true.
		/// </summary>
		internal bool IsTypeLimitReached(SearchResultDto r)
		{
			return results.Count(x => x.Type == r.Type) >= limit;
		}
	}

	private sealed class ApiDesignSearchContext
	{
		public List<SearchEntityType> apiDesignTypes;
		public GlobalSearchContext globalContext;

		/// <summary>
		/// The checks run in a fixed order: specifications, endpoints, schemas, then tags. Each
		/// search is awaited before the next one starts. An empty apiDesignTypes list returns an
		/// empty list without querying.
		/// </summary>
		internal async Task<List<SearchResultDto>> SearchApiDesign(ApiDesignDbContext db)
		{
			List<SearchResultDto> results = new List<SearchResultDto>();
			if (apiDesignTypes.Contains(SearchEntityType.ApiSpecification))
			{
				results.AddRange(await SearchApiSpecsAsync(db, globalContext.projectIds, globalContext.projectLookup, globalContext.query, globalContext.skip, globalContext.limit, globalContext.cancellationToken));
			}
			if (apiDesignTypes.Contains(SearchEntityType.Endpoint))
			{
				results.AddRange(await SearchEndpointsAsync(db, globalContext.specLookup, globalContext.projectLookup, globalContext.query, globalContext.skip, globalContext.limit, globalContext.cancellationToken));
			}
			if (apiDesignTypes.Contains(SearchEntityType.Schema))
			{
				results.AddRange(await SearchSchemasAsync(db, globalContext.specLookup, globalContext.projectLookup, globalContext.query, globalContext.skip, globalContext.limit, globalContext.cancellationToken));
			}
			if (apiDesignTypes.Contains(SearchEntityType.EndpointTag))
			{
				results.AddRange(await SearchEndpointTagsAsync(db, globalContext.specLookup, globalContext.projectLookup, globalContext.query, globalContext.skip, globalContext.limit, globalContext.cancellationToken));
			}
			return results;
		}
	}

	/// <summary>
	/// Carries only the organization id, the pattern and the query, and has no methods.
	/// </summary>
	private sealed class OrgSearchContext
	{
		public long orgId;
		public string pattern;
		public string query;
	}
}
