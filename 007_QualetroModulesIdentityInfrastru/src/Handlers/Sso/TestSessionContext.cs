using System;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Sso;

// Transient state a test login carries from TestSsoConnection (which mints the state
// and remembers who/where) across the browser round trip. Short-TTL cache entry.
public record TestSessionContext(long OrganizationId, long SsoConnectionId, long InitiatedByUserId, DateTime ExpiresAt);
