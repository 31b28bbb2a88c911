/*
 * Authenticates a SCIM request by checking its bearer token against the organization slug in the
 * URL. The checks run in a fixed order: both inputs present, token found by hash, token valid,
 * organization found, and the token's organization matching it. Each failure returns an IsValid
 * false result with a message and code rather than throwing. On success the token's last use and
 * IP address are saved, and the organization and token ids are returned.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Queries.ValidateScimBearerToken;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Modules.Identity.Infrastructure.Services.Scim;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Scim;

public class ValidateScimBearerTokenQueryHandler
    : IQueryHandler<ValidateScimBearerTokenQuery, ValidateScimBearerTokenResult>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IScimTokenGenerator _tokenGenerator;

    public ValidateScimBearerTokenQueryHandler(
        IdentityDbContext dbContext,
        IScimTokenGenerator tokenGenerator)
    {
        _dbContext = dbContext;
        _tokenGenerator = tokenGenerator;
    }

    public async Task<ValidateScimBearerTokenResult> Handle(
        ValidateScimBearerTokenQuery request,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.PlaintextToken))
            return Invalid("Missing bearer token.", "missing_token");

        if (string.IsNullOrWhiteSpace(request.OrganizationSlug))
            return Invalid("Missing organization slug in URL.", "missing_slug");

        // Only the hash is used to find the token; the plaintext is never compared against stored
        // data.
        var hash = _tokenGenerator.Hash(request.PlaintextToken);

        // Query filters are bypassed; deleted tokens are excluded explicitly.
        var token = await _dbContext.ScimBearerTokens
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(t => t.TokenHash == hash && !t.IsDeleted, cancellationToken);

        if (token is null)
            return Invalid("Invalid bearer token.", "invalid_token");

        if (!token.IsValid())
            return Invalid("Token is revoked or expired.", "token_revoked_or_expired");

        var organization = await _dbContext.Organizations
            .AsNoTracking()
            .FirstOrDefaultAsync(o => o.Slug == request.OrganizationSlug && !o.IsDeleted, cancellationToken);

        if (organization is null)
            return Invalid("Organization not found.", "org_not_found");

        // A real, valid token for one organization is refused on another organization's URL.
        if (organization.Id != token.OrganizationId)
            return Invalid("Token does not belong to this organization.", "org_mismatch");

        // Usage is recorded only after every check passes, so this query also writes to the
        // database.
        token.UpdateLastUsed(request.IpAddress);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new ValidateScimBearerTokenResult(
            IsValid: true,
            OrganizationId: organization.Id,
            OrganizationPublicId: organization.PublicId,
            TokenId: token.Id,
            TokenPublicId: token.PublicId,
            ReasonDescription: null,
            ErrorCode: null);
    }

    /// <summary>
    /// Every id field is null on failure, and only the message and code are set.
    /// </summary>
    private static ValidateScimBearerTokenResult Invalid(string message, string code) =>
        new(false, null, null, null, null, message, code);
}
