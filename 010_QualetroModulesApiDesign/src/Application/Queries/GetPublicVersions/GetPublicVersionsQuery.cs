/*
 * Describes an anonymous request for the versions listed under one public slug.
 */
using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetPublicVersions;

/// <summary>
/// No permission attributes apply; this attribute records why anonymous access is allowed.
/// </summary>
[AllowAnonymousRequest("Public docs portal: published+public versions resolved by public slug.")]
public record GetPublicVersionsQuery(string PublicSlug) : IQuery<PublicVersionListDto>;
