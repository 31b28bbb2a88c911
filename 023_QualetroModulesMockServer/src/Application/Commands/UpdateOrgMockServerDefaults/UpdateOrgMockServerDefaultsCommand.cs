using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.UpdateOrgMockServerDefaults;

/// <summary>
/// <para>Updates the per-organization MockServer configuration.<br />
/// 更新指定组织级別的假服务器配置。</para>
/// </summary>
/// <param name="OrganizationId">
/// <para>Tenant organization id whose configuration is updated.<br />
/// 配置所属的组织 ID。</para>
/// </param>
/// <param name="FakerLocale">
/// <para>Bogus locale code or null to keep the current value.<br />
/// Bogus 语言代码，null 表示保持当前值。</para>
/// </param>
/// <param name="DefaultTimeFormat">
/// <para>Default time format snapshot, or null to keep the current value.<br />
/// 默认时间格式，null 表示保持当前值。</para>
/// </param>
/// <param name="DefaultTimeZone">
/// <para>Default time zone snapshot, or null to keep the current value.<br />
/// 默认时区，null 表示保持当前值。</para>
/// </param>
/// <param name="DefaultMockType">
/// <para>Default mock type snapshot, or null to keep the current value.<br />
/// 默认 MockType，null 表示保持当前值。</para>
/// </param>
/// <param name="BuiltInMatchingEnabled">
/// <para>Whether the global built-in matching layer is enabled, or null to keep the current value.<br />
/// 是否启用全局内置匹配层，null 表示保持当前值。</para>
/// </param>
/// <param name="ModifierUserId">
/// <para>Acting operator user id.<br />
/// 触发更新的操作人 ID。</para>
/// </param>
/// <param name="ExpectedRowVersion">
/// <para>Optional optimistic concurrency token captured by the caller.<br />
/// 调用方捕获的乐观并发令牌（可选）。</para>
/// </param>
[RequirePermission("org:manage-governance")]
public record UpdateOrgMockServerDefaultsCommand(
    long OrganizationId,
    string? FakerLocale,
    string? DefaultTimeFormat,
    string? DefaultTimeZone,
    string? DefaultMockType,
    bool? BuiltInMatchingEnabled,
    long ModifierUserId,
    byte[]? ExpectedRowVersion = null) : ICommand<OrgMockServerDefaultsDto>;
