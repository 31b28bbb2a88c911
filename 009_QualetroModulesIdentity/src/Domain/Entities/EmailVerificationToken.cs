using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

public class EmailVerificationToken : AuditableEntity
{
    private EmailVerificationToken() { }
}
