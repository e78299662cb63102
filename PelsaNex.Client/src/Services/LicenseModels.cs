/*
 * Plain data classes describing the cloud service's JSON responses for sign-in, profiles,
 * verification codes, feedback, announcements, redeem cards, shared game presets, optimisation
 * status and in-app payments. Nearly every response pairs an Ok flag with an optional Msg and adds
 * the payload for its own endpoint. The classes hold no logic, and every property has a public
 * getter and setter so a deserializer can fill them. Value-type fields such as int, bool and
 * decimal read as their defaults when a field is absent, and a few strings are given explicit
 * defaults.
 */
using System;

namespace PelsaNex.Client.Services;

// ===== 登录/API =====

public class LoginResponse
{
    /// <summary>
    /// Token, Msg and User are nullable and stay null when the response omits them, so callers must
    /// check them even when Ok is true.
    /// </summary>
    public bool Ok { get; set; }
    public string? Token { get; set; }
    public string? Msg { get; set; }
    public UserInfo? User { get; set; }
}

public class UserInfo
{
    public int Id { get; set; }
    public string? Username { get; set; }
    public string? Nickname { get; set; }
    public bool IsAdmin { get; set; }
}

public class UserProfileDto
{
    public int Id { get; set; }
    public string? Username { get; set; }
    public string? Nickname { get; set; }
    public string? Email { get; set; }
    public string? Avatar { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastLoginAt { get; set; }
}

public class UserProfileResponse
{
    public bool Ok { get; set; }
    public string? Msg { get; set; }
    public UserProfileDto? User { get; set; }
}

public class UpdateProfileResponse
{
    public bool Ok { get; set; }
    public string? Msg { get; set; }
    public string? Nickname { get; set; }
}

public class UploadAvatarResponse
{
    public bool Ok { get; set; }
    public string? Msg { get; set; }
    public string? Avatar { get; set; }
}

public class SendCodeResponse
{
    public bool Ok { get; set; }
    public string? DevCode { get; set; }
    public string? Msg { get; set; }
}

public class FeedbackSubmitResponse
{
    public bool Ok { get; set; }
    public string? Msg { get; set; }
    /// <summary>
    /// Id is a plain int, so a response without it reads as 0 rather than null.
    /// </summary>
    public int Id { get; set; }
}

/// <summary>/api/v1/announcement/get 单条返回</summary>
public class AnnouncementItemDto
{
    public int Id { get; set; }
    /// <summary>
    /// Title and Content start as empty strings, so a response that omits them leaves them empty
    /// instead of null.
    /// </summary>
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    /// <summary>
    /// Type falls back to "info" when the announcement carries no type.
    /// </summary>
    public string Type { get; set; } = "info";
    public DateTime CreatedAt { get; set; }
}

public class AnnouncementListResponse
{
    public bool Ok { get; set; }
    public string? Msg { get; set; }
    public int Count { get; set; }
    public System.Collections.Generic.List<AnnouncementItemDto>? List { get; set; }
}

public class SimpleResponse
{
    public bool Ok { get; set; }
    public string? Msg { get; set; }
}

// ===== 卡密/权限 =====

public class GiftCardDto
{
    public int Id { get; set; }
    public string? Tier { get; set; }
    public string? TierName { get; set; }
    public int DurationHours { get; set; }
    public string? Status { get; set; } // Unused | Active | Expired | Revoked
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ActivatedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    /// <summary>
    /// RemainHours is a double while DurationHours is an int, so a card can report part of an hour
    /// left, for example 1.5 of 24.
    /// </summary>
    public double RemainHours { get; set; }
    public bool IsActive { get; set; }
}

// ===== 后台服务 =====

/// <summary>云端全局游戏预设条目（服务端数据，只读）</summary>
public class GlobalGamePresetDto
{
    public int Id { get; set; }
    public string ExeName { get; set; } = string.Empty;
    public string GameName { get; set; } = string.Empty;
    /// <summary>
    /// CoreMask is kept as text and CcdIndex may be null, so a preset can carry either one, both or
    /// neither.
    /// </summary>
    public string? CoreMask { get; set; }
    public int? CcdIndex { get; set; }
    /// <summary>
    /// SchedulerMode reads as 4 whenever the server leaves the field out.
    /// </summary>
    public int SchedulerMode { get; set; } = 4;
    public string? IconUrl { get; set; }
}

/// <summary>/api/v1/game-preset/list 返回</summary>
public class GlobalGamePresetListResponse
{
    public bool Ok { get; set; }
    public string? Msg { get; set; }
    public System.Collections.Generic.List<GlobalGamePresetDto>? Data { get; set; }
}

// ===== 优化状态（Opt 行持久化） =====

public class OptStatusDto
{
    /// <summary>
    /// Each timestamp is nullable, so a level with no recorded time holds null rather than a
    /// default date.
    /// </summary>
    public DateTime? NormalLastOpt { get; set; }
    public DateTime? AdvancedLastOpt { get; set; }
    public DateTime? ExtremeLastOpt { get; set; }
    public DateTime? LastRestore { get; set; }
    public string? CurrentTier { get; set; } // 服务端追踪的当前已应用级别
}

public class OptStatusResponse
{
    public bool Ok { get; set; }
    public string? Msg { get; set; }
    public OptStatusDto? Status { get; set; }
}

// ===== 站内支付 =====

public class PayCheckResponse
{
    public bool Ok { get; set; }
    public string? Msg { get; set; }
    public bool HasPrivilege { get; set; }
    public bool HasPaid { get; set; }
    /// <summary>
    /// Money fields use decimal, so a price such as 9.9 keeps its exact value instead of a binary
    /// floating-point approximation.
    /// </summary>
    public decimal Price { get; set; }
    public string? TierName { get; set; }
    public double RemainHours { get; set; }
}

public class PayCreateResponse
{
    public bool Ok { get; set; }
    public string? Msg { get; set; }
    /// <summary>
    /// Error and Msg are separate nullable fields, so a caller reporting a failure may need to read
    /// both.
    /// </summary>
    public string? Error { get; set; }
    public string? OrderNo { get; set; }
    public decimal Amount { get; set; }
    public string? TierName { get; set; }
    public string? QrCode { get; set; }  // 支付宝二维码URL（真实模式）
    /// <summary>
    /// ExpireMinutes reads as 0 when absent.
    /// </summary>
    public int ExpireMinutes { get; set; }
}

public class PayStatusResponse
{
    public bool Ok { get; set; }
    public string? Msg { get; set; }
    public string? OrderNo { get; set; }
    public string? Status { get; set; }
    public decimal Amount { get; set; }
    public string? Tier { get; set; }
    public bool Paid { get; set; }
    /// <summary>
    /// ExpireAt is nullable, unlike Amount, so a status without an expiry leaves it null.
    /// </summary>
    public DateTime? ExpireAt { get; set; }
}
