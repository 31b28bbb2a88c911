namespace Qualetro.Shared.Authorization;

/// <summary>
/// Minimal project facts the authorization engine needs: the internal id (access-row join key), the
/// public id (claim comparison), and the lock flag. Decoupled from Qualetro.Domain/Application;
/// the shell-side project source maps its Project aggregate onto this.
/// </summary>
public sealed record ProjectAuthInfo(long Id, Guid PublicId, bool IsLocked);
