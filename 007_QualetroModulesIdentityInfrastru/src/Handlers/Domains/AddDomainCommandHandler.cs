/*
 * Registers a new domain for an organization and returns it as a DTO with the DNS record the owner
 * must publish. Handle looks up the organization by public id, normalizes and validates the
 * requested name, rejects names already stored, then saves the new VerifiedDomain. It writes a
 * "domain.added" audit entry and maps the result through DomainMapper. Each failed step throws a
 * NotFound, Validation or Conflict exception with a code string, and nothing is saved or audited.
 */
using System.Text.RegularExpressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.AddDomain;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Domains
{
    // Practical RFC 1123 domain check: at least 2 labels, TLD letters-only.
    public partial class AddDomainCommandHandler
        : ICommandHandler<AddDomainCommand, VerifiedDomainDto>
    {
        private readonly IdentityDbContext _dbContext;
        private readonly ISecurityAuditService _auditService;

        /// <summary>
        /// The lookahead caps the whole name at 1–253 characters, and each label is 1–63 lowercase
        /// letters, digits or inner hyphens. The last label must be two or more letters. So
        /// "mail.example.com" matches, while "example", "-a.com" and "a.c0m" do not.
        /// </summary>
        [GeneratedRegex(@"^(?=.{1,253}$)([a-z0-9]([a-z0-9\-]{0,61}[a-z0-9])?\.)+[a-z]{2,}$", RegexOptions.CultureInvariant)]
        private static partial Regex DomainRegex();

        public AddDomainCommandHandler(
            IdentityDbContext dbContext,
            ISecurityAuditService auditService)
        {
            _dbContext = dbContext;
            _auditService = auditService;
        }

        public async Task<VerifiedDomainDto> Handle(
            AddDomainCommand request,
            CancellationToken cancellationToken)
        {
            var organization = await _dbContext.Organizations
                .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken);

            if (organization is null)
            {
                throw new NotFoundException(
                    $"Organization with Id {request.OrganizationPublicId} not found.",
                    "ORGANIZATION_NOT_FOUND");
            }

            // A null Domain becomes empty text, which the pattern cannot match, so it ends in
            // INVALID_DOMAIN.
            var normalized = VerifiedDomain.NormalizeDomain(request.Domain ?? "");
            if (!DomainRegex().IsMatch(normalized))
            {
                throw new ValidationException(
                    $"'{request.Domain}' is not a valid domain name.",
                    "INVALID_DOMAIN");
            }

            // There is no organization filter, so a name held by any organization counts as taken.
            // It is compared in its normalized form.
            var duplicate = await _dbContext.VerifiedDomains
                .AnyAsync(d => d.Domain == normalized, cancellationToken);

            if (duplicate)
            {
                throw new ConflictException(
                    $"Domain '{normalized}' is already registered.",
                    "DOMAIN_ALREADY_REGISTERED");
            }

            var domain = VerifiedDomain.Create(organization.Id, normalized);
            domain.SetCreated(request.UserId);

            _dbContext.VerifiedDomains.Add(domain);
            // The audit entry is written only after the save succeeds, so a failed save leaves no
            // "domain.added" record.
            await _dbContext.SaveChangesAsync(cancellationToken);

            await _auditService.LogAsync(
                eventType: "domain.added",
                action: "success",
                actor: request.UserId.ToString(),
                organizationId: organization.Id,
                targetEntityType: "VerifiedDomain",
                targetEntityId: domain.PublicId.ToString(),
                details: domain.Domain,
                cancellationToken: cancellationToken);

            return DomainMapper.ToDto(domain);
        }
    }
}
