/*
 * Three kinds of diff change: Added, Removed or Modified.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public enum DiffChangeType
{
    Added,
    Removed,
    Modified,
}
