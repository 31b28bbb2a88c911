/*
 * Query keyed by organization id alone, answered by a single SharedResponseListDto and marked with
 * the spec-read permission.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetOrgSharedResponses;

[RequirePermission(Permissions.SpecsRead)]
public record GetOrgSharedResponsesQuery(long OrganizationId) : IQuery<SharedResponseListDto>;
