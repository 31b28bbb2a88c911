/*
 * Positional record holding the new values for one endpoint parameter, addressed by project, spec,
 * endpoint and parameter public ids, and answered with a ConcurrencyResult.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateParameter;

/// <summary>
/// SortOrder and SchemaPublicId default to null so callers may omit them, while ExpectedRowVersion
/// must always be supplied with the new values.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateParameterCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid EndpointPublicId,
    Guid ParameterPublicId,
    string Name,
    ParameterLocation In,
    SchemaType SchemaType,
    bool Required,
    string? Description,
    string? SchemaFormat,
    string? Example,
    string? DefaultValue,
    bool IsDeprecated,
    long ModifierUserId,
    byte[] ExpectedRowVersion,
    int? SortOrder = null,
    Guid? SchemaPublicId = null) : ICommand<ConcurrencyResult>, IProjectScoped;
