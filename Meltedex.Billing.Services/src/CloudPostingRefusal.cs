/*
 * Why a cloud command could not be stored in these books. The inbound applier sorts the reasons:
 * a reference not yet here (MasterUnknown, BatchUnknown, NotStored) is retried later; a clash with
 * what the books already hold (numbers, identities, stock, settlements, openings) is a conflict;
 * anything else is rejected. CutoverNotActive answers an uploaded command when these books have no
 * active cutover for its cloud firm, FirmNotLinked a replicated one when they hold no live link to
 * that firm.
 */
namespace Meltedex.Billing.Services;

public enum CloudPostingRefusal
{
    None,
    Malformed,
    MasterUnknown,
    BatchUnknown,
    NotStored,
    CutoverNotActive,
    FirmNotLinked,
    FirmMismatch,
    DeviceUnknown,
    OutsideFinancialYear,
    SeriesMismatch,
    NumberNotOwnedByDevice,
    NumberAlreadyUsed,
    DocumentIdentityAlreadyUsed,
    RevisionConflict,
    TotalsDisagree,
    BatchInsufficient,
    SettlementExceedsDocument,
    OpeningAlreadyEstablished,
    OpeningBalanceChangedElsewhere
}
