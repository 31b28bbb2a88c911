/*
 * Defines a read query for the OAuth2 tokens of one environment, returning a mutable List of
 * OAuth2TokenDto.
 */
using Qualetro.Modules.Testing.Application.Services;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Persistence;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetOAuth2Tokens;

/// <summary>
/// ProjectPublicId with IProjectScoped drives the Viewer access check, and EnvironmentPublicId
/// names the environment whose tokens are wanted.
/// </summary>
[RequirePermission(Permissions.TestsRead)]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetOAuth2TokensQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid EnvironmentPublicId) : IQuery<List<OAuth2TokenDto>>, IProjectScoped;
