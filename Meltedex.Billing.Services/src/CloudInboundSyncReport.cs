using System.Linq;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services
{
    /// <summary>What one inbound sweep accomplished — the operator's answer to "what did sync just do".</summary>
    /// <param name="Received">Rows the server returned this sweep.</param>
    /// <param name="Applied">Rows actually written into the local store.</param>
    /// <param name="AlreadyPresent">Rows whose key was already here (id or natural key) — nothing written.</param>
    /// <param name="Cursor">The position now held locally after the sweep.</param>
    /// <param name="HasMore">The server said more rows were waiting (the host drains again at once).</param>
    /// <param name="Failure">Why the sweep stopped, if it did.</param>
    /// <param name="ErrorCode">Detail code from the response body, when one was present.</param>
    public sealed record CloudInboundSyncReport(
        int Received = 0,
        int Applied = 0,
        int AlreadyPresent = 0,
        long Cursor = 0,
        bool HasMore = false,
        CloudApiFailure Failure = CloudApiFailure.None,
        string ErrorCode = null,
        int Deferred = 0,
        // Rows already applied in an earlier sweep, skipped this time.
        int Replayed = 0)
    {
        /// <summary>True when the sweep was cut short by a failure or an unimportable response.</summary>
        public bool Stopped => Failure != CloudApiFailure.None || ErrorCode != null;
    }
}
