/*
 * Immutable query for one schema's details: it carries the project, spec and schema public ids and
 * the caller's user id, and is answered with a SchemaDetailDto.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetSchemaById;

[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetSchemaByIdQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid SchemaPublicId,
    long UserId)
    : IQuery<SchemaDetailDto>, IProjectScoped;
