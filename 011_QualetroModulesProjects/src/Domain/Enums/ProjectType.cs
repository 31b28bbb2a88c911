namespace Qualetro.Modules.Projects.Domain.Enums;

/// <summary>
/// Kind of project. Every project created through CreateProject is Standard; Studio projects are
/// left out of the organization-wide search.
/// </summary>
public enum ProjectType
{
    Standard,
    Studio
}
