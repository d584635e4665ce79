/*
 * The staff screen's view of the linked firm's staff in the cloud: who may manage, the list,
 * and the add, reset, invite and deactivate actions. CloudStaffAdminClient does it over HTTPS.
 */
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public interface ICloudStaffAdminClient
{
    Task<Result<CloudStaffAdminAccess>> AccessAsync(CancellationToken cancellationToken);

    Task<Result<IReadOnlyList<CloudStaffSummary>>> ListAsync(CancellationToken cancellationToken);

    Task<Result<string>> AddAsync(CloudAddStaffRequest request, CancellationToken cancellationToken);

    Task<Result<string>> ResetPasswordAsync(Guid staffId, string password, CancellationToken cancellationToken);

    Task<Result<CloudStaffInviteResponse>> CreateInviteAsync(Guid staffId, CancellationToken cancellationToken);

    Task<Result<string>> DeactivateAsync(Guid staffId, CancellationToken cancellationToken);
}
