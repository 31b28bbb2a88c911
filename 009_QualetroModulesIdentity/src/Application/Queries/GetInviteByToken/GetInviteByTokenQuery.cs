/*
 * Query allowed without sign-in that carries only an invite token string and expects a public
 * invite view in return.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Identity.Contracts.Dtos;

namespace Qualetro.Modules.Identity.Application.Queries.GetInviteByToken;

[AllowAnonymousRequest("Invite landing page: access gated by unguessable invite token.")]
public record GetInviteByTokenQuery(string Token) : IQuery<InvitePublicDto>;
