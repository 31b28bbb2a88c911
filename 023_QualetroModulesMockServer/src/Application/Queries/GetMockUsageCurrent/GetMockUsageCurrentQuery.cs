/*
 * Request for an organization's current mock usage; OrganizationId is its only input, and it
 * carries an org membership attribute.
 */
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Queries.GetMockUsageCurrent;

[RequireOrgMembership]
public record GetMockUsageCurrentQuery(long OrganizationId) : IQuery<MockUsageCurrentDto>;
