/*
 * Tests offline licence checking with a P-256 key pair generated for the test run. Issue signs a
 * payload for a machine and an expiry day, and LicenseAccessPolicy.Evaluate turns the key, a
 * machine code, a public key PEM and a clock into an access status. Password recovery keys go
 * through OfflinePasswordReset.Sign and Validate the same way. LicenseClockVault keeps a
 * per-machine time anchor on disk so that a clock moved back can be caught, and ClockCheck weighs
 * the clock against the last activity and the financial year end.
 */
using System.Security.Cryptography;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Tests;

/// The offline licence, the recovery key and the licence clock, with a key pair made here: the
/// product's own keys are only ever used to verify.
public class CoreLicenceTests
{
    const string Machine = "AB12CD34EF56AB78CD90";
    /// <summary>
    /// A fixed UTC instant used as the clock in every check, so day counts and expiry do not depend
    /// on when the tests run.
    /// </summary>
    static readonly DateTime Now = new(2026, 5, 21, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Generated once for the class; every key issued here is signed with it and verified against
    /// its public half as PEM.
    /// </summary>
    static readonly ECDsa TestKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly string TestPublicPem = TestKey.ExportSubjectPublicKeyInfoPem();

    /// <summary>
    /// The payload is dated a day before Now and the signer carries key id "test", which the first
    /// test reads back from the licence; only the activation key string is returned.
    /// </summary>
    static string Issue(string machine = Machine, string expiresOn = "2026-05-31") =>
        LicenseIssuer.Issue(
            new LicensePayload(2, "L-1", machine, "Shop", "Standard", Now.AddDays(-1), expiresOn),
            new PemLicensePayloadSigner(TestKey, "test")).ActivationKey;

    [Fact]
    public void An_issued_key_opens_the_books_on_its_own_machine()
    {
        // The machine code is given in lower case with dashes and still matches. The default
        // expiry day falls ten days after Now, so DaysRemaining comes out as 10.
        var status = LicenseAccessPolicy.Evaluate(Issue(), "ab12-cd34-ef56-ab78-cd90", TestPublicPem, Now);

        Assert.Equal(LicenseAccessMode.Active, status.Mode);
        Assert.Equal(10, status.DaysRemaining);
        Assert.Equal("test", status.License!.KeyId);
    }

    [Fact]
    public void A_key_that_is_tampered_for_another_machine_or_not_product_signed_is_blocked()
    {
        var key = Issue();
        var parts = key.Split('.');
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // This payload is signed with a throwaway key, but only its middle part is used.
        var laterPayload = OfflineLicense.Sign(
            new LicensePayload(2, "L-1", Machine, "Shop", "Standard", Now, "2099-12-31", "test"), otherKey).Split('.')[1];
        // The key has three dot-separated parts; swapping the middle one for a payload with a far
        // later expiry leaves the original header and signature, which no longer match it.
        var tampered = $"{parts[0]}.{laterPayload}.{parts[2]}";

        Assert.Equal("The activation key signature is invalid.",
            LicenseAccessPolicy.Evaluate(tampered, Machine, TestPublicPem, Now).Error);
        // The signature is good here, and only the machine code differs, which gives its own
        // message.
        Assert.Equal("This activation key belongs to a different computer.",
            LicenseAccessPolicy.Evaluate(key, "FFFF0000FFFF0000FFFF", TestPublicPem, Now).Error);
        // Checked against the product's own trusted and trial key lists, a key signed by the test
        // key is blocked, with no licence, and cannot start.
        var productCheck = LicenseAccessPolicy.Evaluate(
            key, Machine, LicenseProduct.TrustedPublicKeys, LicenseProduct.TrialPublicKeys, Now);
        Assert.Equal(LicenseAccessMode.Blocked, productCheck.Mode);
        Assert.Null(productCheck.License);
        Assert.False(productCheck.CanStart);
    }

    [Fact]
    public void A_key_lasts_through_its_expiry_day_then_turns_read_only_and_fails_validation()
    {
        var key = Issue(expiresOn: "2026-05-31");
        // The last minute of the expiry day in UTC is still Active; the next minute starts the
        // read-only grace, in which the program starts, only reads and keeps reminding.
        var lastDay = new DateTime(2026, 5, 31, 23, 59, 0, DateTimeKind.Utc);

        Assert.Equal(LicenseAccessMode.Active, LicenseAccessPolicy.Evaluate(key, Machine, TestPublicPem, lastDay).Mode);
        var expired = LicenseAccessPolicy.Evaluate(key, Machine, TestPublicPem, lastDay.AddMinutes(1));
        Assert.Equal(LicenseAccessMode.ReadOnlyGrace, expired.Mode);
        Assert.True(expired.CanStart && expired.IsReadOnly && expired.ShouldRemind);
        // Validate on its own reports the same moment as an error and writes the date day first.
        Assert.Equal("This activation expired on 31-05-2026.",
            OfflineLicense.Validate(key, Machine, TestPublicPem, lastDay.AddMinutes(1)).Error);
    }

    [Fact]
    public void A_recovery_key_resets_only_its_own_admin_request_and_machine_for_at_most_a_week()
    {
        // Tokens are issued an hour before Now, so the issue-time and week-length checks are
        // measured from there.
        var issued = Now.AddHours(-1);
        string Token(string machine = Machine, string user = "admin", string expires = "2026-05-25", DateTime? at = null) =>
            OfflinePasswordReset.Sign(new PasswordResetPayload(1, machine, user, "REQ-42", at ?? issued, expires), TestKey);
        // The machine code is lower case without dashes, the user name has a leading space and a
        // capital, and the request id is lower case without its dash; the first assert shows all
        // three still match the token.
        PasswordResetValidation Check(string token, string request = "req42") =>
            OfflinePasswordReset.Validate(token, "ab9aeb721dd053441d08", " Admin", request, TestPublicPem, Now);

        Assert.Equal("admin", Check(Token()).Reset!.Username);
        var parts = Token().Split('.');
        // Re-signed by the same test key with another expiry, this payload is valid on its own but
        // not between the original header and signature.
        var forged = Token(expires: "2026-05-28").Split('.')[1];
        Assert.Equal("The recovery key signature is invalid.", Check($"{parts[0]}.{forged}.{parts[2]}").Error);
        Assert.Equal("This recovery key belongs to a different computer.", Check(Token(machine: "FFFF0000FFFF0000FFFF")).Error);
        Assert.Equal("This recovery key belongs to a different administrator.", Check(Token(user: "clerk")).Error);
        // Same token, but the request id the program holds has moved on, so the key counts as used
        // or stale.
        Assert.Equal("This recovery key is old or has already been used. Request a new key.", Check(Token(), "REQ-43").Error);
        Assert.Equal("The recovery key has an invalid issue time.", Check(Token(at: Now.AddMinutes(6))).Error);
        // Four days from issue passes in the first assert; eight days is refused.
        Assert.Equal("Recovery keys cannot be valid for more than 7 days.", Check(Token(expires: "2026-05-29")).Error);
        Assert.Equal("This recovery key expired on 20-05-2026.", Check(Token(expires: "2026-05-20")).Error);
    }

    [Fact]
    public void A_clock_rolled_back_behind_the_vault_anchor_blocks_the_licence()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            // The two byte functions pass data through unchanged, so the vault's bytes go to disk
            // as they are.
            var vault = new LicenseClockVault(Path.Combine(dir.FullName, "clock.dat"), b => b, b => b);
            // The first reading is stored. A step of thirty minutes and a step two days back both
            // return false, and the read below shows the anchor is still the first reading.
            Assert.True(vault.Advance(Machine, Now));
            Assert.False(vault.Advance(Machine, Now.AddMinutes(30)));
            Assert.False(vault.Advance(Machine, Now.AddDays(-2)));

            var anchor = vault.Read(Machine).LastSeenUtc;
            Assert.Equal(Now, anchor);
            // At the rolled-back time, with that anchor, an otherwise valid key is blocked and the
            // rollback is flagged.
            var rolledBack = LicenseAccessPolicy.Evaluate(Issue(), Machine, TestPublicPem, Now.AddDays(-2), anchor);
            Assert.Equal(LicenseAccessMode.Blocked, rolledBack.Mode);
            Assert.True(rolledBack.ClockRollbackDetected);
        }
        finally { dir.Delete(recursive: true); }
    }

    [Fact]
    public void A_rotten_vault_copy_falls_back_to_the_previous_one_and_another_machines_vault_is_damaged()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var vault = new LicenseClockVault(Path.Combine(dir.FullName, "clock.dat"), b => b, b => b);
            vault.Advance(Machine, Now);
            // Two readings two hours apart; after junk bytes overwrite the primary copy, Read
            // falls back to the earlier time.
            vault.Advance(Machine, Now.AddHours(2));
            Assert.Equal(Now.AddHours(2), vault.Read(Machine).LastSeenUtc);
            File.WriteAllBytes(vault.PrimaryPath, [1, 2, 3]);

            Assert.Equal(Now, vault.Read(Machine).LastSeenUtc);
            // The same file read for another machine code is reported damaged with no time.
            var foreign = vault.Read("FFFF0000FFFF0000FFFF");
            Assert.True(foreign.Damaged);
            Assert.Null(foreign.LastSeenUtc);
        }
        finally { dir.Delete(recursive: true); }
    }

    [Fact]
    public void A_clock_far_behind_the_last_activity_outranks_a_passed_year_end()
    {
        // Local times with no kind; the year end lies two days before the last activity.
        var last = new DateTime(2026, 4, 2, 12, 0, 0);
        var yearEnd = new DateTime(2026, 3, 31);

        // Seven hours behind the last activity gives Behind even with the year end passed, while
        // five hours behind falls through to the year-end result, so the backward check comes
        // first and its limit lies between five and seven hours.
        Assert.Equal(ClockStatus.Behind, ClockCheck.Evaluate(last.AddHours(-7), last, yearEnd));
        Assert.Equal(ClockStatus.AfterFinancialYear, ClockCheck.Evaluate(last.AddHours(-5), last, yearEnd));
        // No gap and a year end still ahead give Ok.
        Assert.Equal(ClockStatus.Ok, ClockCheck.Evaluate(last, last, new DateTime(2027, 3, 31)));
    }
}
