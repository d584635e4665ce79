/*
 * The one link between these books and a cloud firm: which firm, at which origin, who linked it
 * and when, and whether the link is still being set up or in force.
 */
namespace Meltedex.Billing.Domain;

public class CloudFirmLink : TransactionalEntity
{
    public int Id { get; set; }
    /// <summary>Always 1; its unique index allows one link row.</summary>
    public int SingletonKey { get; set; } = 1;
    public Guid CloudFirmId { get; set; }
    public string CloudOrigin { get; set; } = string.Empty;
    public string CloudDisplayName { get; set; } = string.Empty;
    public int LinkedCompanyId { get; set; }
    public CloudFirmLinkState LinkState { get; set; }
    public DateTime LinkedAtUtc { get; set; }
    public DateTime? ActivatedAtUtc { get; set; }
    public string LinkedByUsername { get; set; } = string.Empty;
    public DateTime? LastContactServerUtc { get; set; }
    /// <summary>Whether a bill may name the firm account it is paid into.</summary>
    public bool BillAccountChoiceEnabled { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}
