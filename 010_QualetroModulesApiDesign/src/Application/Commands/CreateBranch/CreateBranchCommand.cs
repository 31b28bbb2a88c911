/*
 * Defines the request for creating a branch from an existing spec version; the attributes require
 * Editor project access and the "specs:branch" permission, and the command returns a BranchDto.
 */
using FluentValidation;
using MediatR;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateBranch;

/// <summary>
/// Cria um branch a partir de uma versão existente.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("specs:branch")]
public record CreateBranchCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    string Name,
    string Description,
    long CreatorUserId
) : ICommand<BranchDto>, IProjectScoped;

/// <summary>
/// The shape returned by CreateBranchCommand; Status is carried as a plain string and CreatedBy may
/// be null.
/// </summary>
public record BranchDto(
    Guid Id,
    string Name,
    string Description,
    string Status,
    DateTime CreatedAt,
    Guid? CreatedBy);
