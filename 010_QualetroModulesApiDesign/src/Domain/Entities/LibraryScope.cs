/*
 * Two library scopes: organization-wide or a single project.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Entities;

public enum LibraryScope
{
    Organization,
    Project,
}
