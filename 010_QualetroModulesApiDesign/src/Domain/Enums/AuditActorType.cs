/*
 * Kinds of actor an audit record can name: User, ApiKey or Mcp.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

public enum AuditActorType
{
    User,
    ApiKey,
    Mcp,
}
