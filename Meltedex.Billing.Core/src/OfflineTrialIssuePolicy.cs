/*
 * Decides whether a machine has already received a trial by reading the trial ledger, which holds
 * one JSON record per line.
 */
using System.IO;
using System.Text.Json;

namespace Meltedex.Billing.Core;

/// <summary>
/// The issuer guard over the offline trial's once-only terms, kept apart
/// from the signer so that it runs — and is tested — on a machine that
/// holds no signing certificate at all.
/// </summary>
public static class OfflineTrialIssuePolicy
{
    /// <summary>True when any line of the ledger already matches the
    /// machine, in any form. A line about a different machine passes;
    /// a line that will not read as a record is damage to be reported.</summary>
    public static bool HasPriorIssue(IEnumerable<string> auditLines, string machineId)
    {
        // The target and every recorded id go through the same machine id normalisation, so ids
        // written in different forms still match.
        var target = OfflineLicense.NormalizeMachineId(machineId);
        var prior = false;

        // Blank lines are skipped, so an empty ledger yields false.
        foreach (var line in auditLines.Where(line => !string.IsNullOrWhiteSpace(line)))
        {
            OfflineTrialIssueRecord? record;
            try
            {
                record = JsonSerializer.Deserialize<OfflineTrialIssueRecord>(line);
            }
            catch (JsonException ex)
            {
                // A line that is not valid JSON stops the check with InvalidDataException instead
                // of being skipped.
                throw new InvalidDataException("The trial audit has an invalid entry.", ex);
            }

            if (record?.Audit?.MachineId is null)
            {
                throw new InvalidDataException("The trial audit has an incomplete entry.");
            }

            if (OfflineLicense.NormalizeMachineId(record.Audit.MachineId) == target)
            {
                // The loop does not stop at a match, so a damaged line anywhere in the ledger is
                // still reported.
                prior = true;
            }
        }

        return prior;
    }
}
