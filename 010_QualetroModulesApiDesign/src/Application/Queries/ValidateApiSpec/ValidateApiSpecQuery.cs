/*
 * Query that carries raw specification text to validate and is answered with a
 * ValidationResultDto; its Format is nullable, so callers may leave it unset.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.ValidateApiSpec;

[RequirePermission("specs:read")]
public record ValidateApiSpecQuery(
    string               Content,
    SpecificationFormat? Format
) : IQuery<ValidationResultDto>;
