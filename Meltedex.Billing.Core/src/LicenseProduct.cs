/*
 * Holds the PEM public keys that licence checks trust and the ids that select them. Ordinary keys
 * and trial keys sit in two separate ordinal maps, so an id from one set never resolves in the
 * other. PublicKeyFor maps an absent id to the original key and a known id to its PEM, and returns
 * null otherwise. TrustedPublicKeys and TrialPublicKeys expose each map's values.
 */
namespace Meltedex.Billing.Core;

/// <summary>
/// The public keys baked into each build are the product's licensing trust
/// root, and every piece of Meltedex will verify only licence files signed with
/// the matching private keys.
/// </summary>
public static class LicenseProduct
{
    /// <summary>
    /// The same value is registered under OriginalKeyId, so a lookup with no id and a lookup of
    /// "k1" return the same key.
    /// </summary>
    public const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEP09a5tyX3eAz34lz9oLku7vSab13
        nSHrZXhH5IBOC6Q2igM56J17+MB/lncfv/R8ybMiBOdvB+S1TWQF/9Q9XQ==
        -----END PUBLIC KEY-----
        """;

    /// <summary>The id of the key that signs keys carrying no key id.</summary>
    public const string OriginalKeyId = "k1";

    // A public key is not a secret, and a build performed elsewhere has to
    // reproduce the same trust decisions for activation keys signed here.

    /// <summary>The signing key added for rotation.</summary>
    public const string SecondKeyId = "k2";

    private const string SecondPublicKeyPem =
        """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEIdNCgoK4BiB3Iz1RBA182Sse6dvD
        v3X19aiuuozmsKdbOUQqPNf0nJ+D6YhjQh+yo0cBlCQlgq5Mf1ZxqOWqAQ==
        -----END PUBLIC KEY-----
        """;

    /// <summary>
    /// Every key a version 2 activation key may be verified against.
    /// </summary>
    public static IEnumerable<string> TrustedPublicKeys => SigningKeys.Values;

    /// <summary>
    /// The key a named version 2 activation key is verified against, or none.
    /// </summary>
    /// <remarks>
    /// No id is the key this build has always verified against; an id that
    /// names no bound key is refused rather than falling back to one, so a
    /// wrong id fails closed.
    /// </remarks>
    public static string? PublicKeyFor(string? keyId)
        => string.IsNullOrWhiteSpace(keyId) ? PublicKeyPem
         : SigningKeys.TryGetValue(keyId, out var pem) ? pem
         : null;

    /// <summary>
    /// The keys trial activation keys are verified against, kept apart from
    /// the signing keys of every other activation key.
    /// </summary>
    public static IEnumerable<string> TrialPublicKeys => TrialSigningKeys.Values;

    private const string FirstTrialPublicKeyPem =
        """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAERQuGHHkVqr7UL3YSW5tbC12RsfGy
        JVyUvGWS5Ij70SZq3b44S7A8uX+bqG6ra3xa6pxLkqEBeQQ5RYtQU1El5Q==
        -----END PUBLIC KEY-----
        """;

    /// <summary>The desktop-offline trial key's id.</summary>
    public const string FirstTrialKeyId = "trial-k1";

    /// <summary>
    /// Ordinal comparison: ids match only with exact case, so PublicKeyFor("K2") finds nothing and
    /// returns null.
    /// </summary>
    public static IReadOnlyDictionary<string, string> SigningKeys { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [OriginalKeyId] = PublicKeyPem,
        [SecondKeyId] = SecondPublicKeyPem,
    };

    /// <summary>
    /// Only the trial key lives here; it is absent from SigningKeys, so PublicKeyFor("trial-k1")
    /// returns null.
    /// </summary>
    public static IReadOnlyDictionary<string, string> TrialSigningKeys { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [FirstTrialKeyId] = FirstTrialPublicKeyPem,
    };
}
