/*
 * Kinds of secret-variable events recorded through the audit service's LogAsync.
 */
namespace Qualetro.Modules.Projects.Domain.Enums;

public enum SecretAuditAction
{
    Revealed,
    Created,
    Updated,
    Deleted,
    Exported,
    Unsecured
}
