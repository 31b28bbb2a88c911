/*
 * Query pairing an organization id with a shared response's public Guid, answered by one
 * SharedResponseDetailDto; it is marked only with the spec-read permission.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetOrgSharedResponseById;

[RequirePermission(Permissions.SpecsRead)]
public record GetOrgSharedResponseByIdQuery(long OrganizationId, Guid SharedResponsePublicId) : IQuery<SharedResponseDetailDto>;
