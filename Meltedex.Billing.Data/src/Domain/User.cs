/*
 * The people who sign in on this PC, the roles they hold and each role's rights per module, plus
 * the audit log of what they did.
 */
namespace Meltedex.Billing.Domain;

public class User
{
    public int Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string? FullName { get; set; }
    public string? PasswordHash { get; set; }
    public string? QuickPinHash { get; set; }
    public int QuickPinFailedAttempts { get; set; }
    public bool IsActive { get; set; } = true;
    public int RoleId { get; set; }
    public Role? Role { get; set; }
    /// <summary>The cloud account this local login is tied to, when it is.</summary>
    public Guid? CloudUserAccountId { get; set; }
    public Guid? CloudOwnerAccountId { get; set; }
    public Guid? CloudOwnerFirmId { get; set; }
    public string? CloudOwnerOrigin { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}

public class Role
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsSystem { get; set; }
    public List<RolePermission> Permissions { get; set; } = new();
    public List<User> Users { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public DateTime? ModifiedAt { get; set; }
}

/// <summary>What one role may do in one module.</summary>
public class RolePermission
{
    public int Id { get; set; }
    public int RoleId { get; set; }
    public Role? Role { get; set; }
    public string ModuleKey { get; set; } = string.Empty;
    public bool CanView { get; set; }
    public bool CanCreate { get; set; }
    public bool CanEdit { get; set; }
    public bool CanDelete { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ModifiedAt { get; set; }
}

/// <summary>One line of the audit log.</summary>
public class AuditLog
{
    public int Id { get; set; }
    public DateTime At { get; set; }
    public string? Username { get; set; }
    public string? Machine { get; set; }
    public string Action { get; set; } = string.Empty;
    public string Entity { get; set; } = string.Empty;
    public string? Reference { get; set; }
    public string? Detail { get; set; }
    public DateTime CreatedAt { get; set; }
}
