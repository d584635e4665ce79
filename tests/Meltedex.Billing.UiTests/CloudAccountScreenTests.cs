/*
 * Drives the CloudAccount component through bUnit against a cloud that CloudRig starts for each
 * test, and checks both the rendered markup and what reached the services or the cloud's book.
 * Each test builds a rig, starts its cloud, builds a UI context over the rig's books with
 * ShellTests.Ui, and registers the staff admin client before rendering. Some tests link the firm
 * beforehand through CloudRig.LinkAsync, so the screen opens signed in. Others sign in and link on
 * the screen itself. Assertions on the cloud's devices, staff, sessions and reset codes confirm
 * that an action took effect at the server and not only on the page.
 */
using Bunit;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.Tests;

/// <summary>
/// The Cloud Account screen as CloudAccountBlazorForm hosts it, against the cloud stand-in: the
/// window's callbacks are left out, as no step here reaches them.
/// </summary>
[Collection("LicenseRuntime")]
public class CloudAccountScreenTests
{
    [Fact]
    public async Task A_firm_linked_on_the_screen_is_offered_its_cloud_copy_and_starting_it_then_Check_now_takes_it_live()
    {
        // The rig is declared first so it is disposed last, after the cloud and the UI context
        // that use its books, because using declarations unwind in reverse order.
        using var pc = new CloudRig();
        await using var cloud = await pc.StartCloudAsync();
        using var ui = ShellTests.Ui(pc.Books);
        // The staff card takes its client from the IServiceProvider it is handed, here bUnit's own.
        ui.Services.AddSingleton(pc.Books.Get<ICloudStaffAdminClient>());
        var page = ui.Render<CloudAccount>();

        // The address is opened for editing and pointed at this test's cloud before any sign-in,
        // so the sign-in and link calls go to that cloud.
        page.Find("#cloudAddressChange").Click();
        page.Find("#cloudAddress").Change(cloud.Address.ToString());
        page.Find("#cloudAccount").Input(CloudRig.OwnerLogin);
        page.Find("#cloudPassword").Input(CloudRig.OwnerPassword);
        await page.Find("#cloudSignIn").ClickAsync(new());
        // Sign-in completes asynchronously, so the test waits for the warning card before looking
        // for its "Link this firm" button.
        page.WaitForElement(".warncard");
        await page.FindAll(".warncard button").Single(b => b.TextContent == "Link this firm").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Contains("Not started", page.Find("#cloudOpeningChip").TextContent));

        // The copy is prepared first and then started; the button texts are trimmed because the
        // markup pads them with whitespace.
        await page.FindAll("#cloudOpeningCard button").Single(b => b.TextContent.Trim() == "Prepare cloud copy").ClickAsync(new());
        await page.FindAll("#cloudOpeningCard button").Single(b => b.TextContent.Trim() == "Start and pause book changes").ClickAsync(new());
        // Each Check now press moves the onboarding on, and the card disappears once it is done.
        // The loop stops at 20 presses, so a stalled onboarding ends the loop and fails the
        // assertion below instead of running forever.
        for (var press = 0; press < 20 && page.FindAll("#cloudOpeningCard").Count > 0; press++)
            await page.Find("#cloudSyncNow").ClickAsync(new());

        Assert.Empty(page.FindAll("#cloudOpeningCard"));
        // The stage is read from the service as well, so a card hidden for any other reason would
        // not pass.
        Assert.Equal(CloudOnboardingStage.Active, pc.Books.Get<CloudOnboardingService>().Status().Stage);
    }

    [Fact]
    public async Task Removing_another_PC_from_the_list_cuts_it_off_at_the_cloud_and_moves_it_to_the_old_devices()
    {
        using var pc = new CloudRig();
        await using var cloud = await pc.StartCloudAsync();
        // This PC and a copy of its books on another PC both link, so the chip should report 2
        // places used.
        Assert.True((await CloudRig.LinkAsync(pc.Books.Services, cloud)).Success);
        using (var other = pc.CopyToAnotherPc())
            Assert.True((await CloudRig.LinkAsync(other, cloud)).Success);
        using var ui = ShellTests.Ui(pc.Books);
        ui.Services.AddSingleton(pc.Books.Get<ICloudStaffAdminClient>());
        var page = ui.Render<CloudAccount>();
        page.WaitForAssertion(() => Assert.Equal("2 of 3 places used", page.Find("#cloudDevicesChip").TextContent));

        // Single proves that only one row offers "Remove…": the other PC has it and this PC does
        // not.
        await page.FindAll("#cloudDevicesList button").Single(b => b.TextContent == "Remove…").ClickAsync(new());
        await page.Find("#cloudDevicesConfirmRemove").ClickAsync(new());

        page.WaitForAssertion(() => Assert.Equal("1 of 3 places used", page.Find("#cloudDevicesChip").TextContent));
        // After removal, the only active row left is the one named "This PC".
        Assert.Equal("This PC", Assert.Single(page.FindAll("#cloudDevicesList li")).QuerySelector("b")!.TextContent);
        await page.Find("#cloudDevicesOld").ClickAsync(new());
        Assert.StartsWith("PC · Removed", page.FindAll("#cloudDevicesList li.gone .dim").Single().TextContent);
        // Exactly one device in the cloud's book has a revoke time, which shows the removal
        // reached the server.
        Assert.Equal("D102", Assert.Single(cloud.Book.Devices.Values, d => d.RevokedAtUtc is not null).Code);
    }

    [Fact]
    public async Task A_staff_member_added_and_invited_on_the_screen_enrols_another_PC_and_loses_access_when_removed()
    {
        using var pc = new CloudRig();
        await using var cloud = await pc.StartCloudAsync();
        Assert.True((await CloudRig.LinkAsync(pc.Books.Services, cloud)).Success);
        using var ui = ShellTests.Ui(pc.Books);
        ui.Services.AddSingleton(pc.Books.Get<ICloudStaffAdminClient>());
        var page = ui.Render<CloudAccount>();

        // The staff card loads after the first render, so its Add button is waited for.
        page.WaitForElement("#cloudStaffAdd").Click();
        page.Find("#cloudStaffAddName").Change("Counter One");
        page.Find("#cloudStaffAddUser").Change("cashier1");
        // The screen pre-fills a first password; it is read here so the other PC can enrol with
        // it.
        var password = page.Find("#cloudStaffAddPassword").GetAttribute("value")!;
        await page.Find("#cloudStaffAddGo").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Equal("1 with access", page.Find("#cloudStaffCount").TextContent));
        await page.FindAll("#cloudStaffList button").Single(b => b.TextContent == "Invite a new PC or phone").ClickAsync(new());
        var code = page.WaitForElement("#cloudStaffInviteCode").TextContent;

        // The new PC's staff set-up, with the code, sign-in and first password the owner handed over.
        using (var other = pc.NewFirmFileOnAnotherPc())
        {
            // Unlike CopyToAnotherPc, this is a new firm file, so the PC enrols through the staff
            // invite rather than as the owner. Enrolment takes two calls, and the second consumes
            // what the first prepared.
            var staff = other.GetRequiredService<DesktopCloudStaffService>();
            var prepared = await staff.PrepareEnrollmentAsync(cloud.Address.ToString(), code, "cashier1", password, "Counter PC");
            Assert.True(prepared.Success, prepared.Error);
            var enrolled = await staff.CompleteEnrollmentAsync(cloud.Address.ToString(), prepared.Value!);
            Assert.True(enrolled.Success, enrolled.Error);
        }
        // The device shows up in the cloud's book under the display name given during enrolment.
        Assert.Contains(cloud.Book.Devices.Values, d => d.DisplayName == "Counter PC");

        await page.FindAll("#cloudStaffList button").Single(b => b.TextContent == "Remove access…").ClickAsync(new());
        await page.Find("#cloudStaffConfirmRemove").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Equal("0 with access", page.Find("#cloudStaffCount").TextContent));
        // Removing access keeps the staff record and only marks it inactive.
        Assert.False(Assert.Single(cloud.Book.Staff.Values).IsActive);
    }

    [Fact]
    public async Task Signing_out_parks_sync_until_the_owner_signs_in_again_from_the_panel()
    {
        using var pc = new CloudRig();
        await using var cloud = await pc.StartCloudAsync();
        Assert.True((await CloudRig.LinkAsync(pc.Books.Services, cloud)).Success);
        using var ui = ShellTests.Ui(pc.Books);
        ui.Services.AddSingleton(pc.Books.Get<ICloudStaffAdminClient>());
        var page = ui.Render<CloudAccount>();
        // The device list is waited for so that the linked state has loaded before signing out.
        page.WaitForElement("#cloudDevicesList");

        await page.FindAll("#cloudAccountRow button").Single(b => b.TextContent == "Sign out of cloud").ClickAsync(new());
        Assert.Equal("Signed out", page.Find(".statepill").TextContent);
        Assert.Contains("paused until you sign in", page.Find("#cloudSyncCard").TextContent);
        // Signing out leaves no session on the cloud, yet the panel still offers a way to sign in
        // again.
        Assert.Empty(cloud.Book.Sessions);

        page.Find("#cloudPrimaryAction input[type=text]").Input(CloudRig.OwnerLogin);
        page.Find("#cloudPrimaryAction input[type=password]").Input(CloudRig.OwnerPassword);
        await page.FindAll("#cloudPrimaryAction button").Single(b => b.TextContent == "Sign in").ClickAsync(new());

        page.WaitForAssertion(() => Assert.Equal("Owner", page.Find("#cloudOverview .cell:nth-child(2) small").TextContent));
        Assert.NotNull(page.Find("#cloudSyncNow"));
        // The link survives the sign-out, so signing back in returns straight to a ready session
        // without linking again.
        Assert.Equal(CloudConnectionState.LinkedSessionReady, pc.Books.Get<CloudAccountService>().Status().State);
    }

    [Fact]
    public async Task A_forgotten_cloud_password_is_reset_with_the_texted_code_and_the_new_one_signs_in()
    {
        using var pc = new CloudRig();
        await using var cloud = await pc.StartCloudAsync();
        using var ui = ShellTests.Ui(pc.Books);
        ui.Services.AddSingleton(pc.Books.Get<ICloudStaffAdminClient>());
        var page = ui.Render<CloudAccount>();
        page.Find("#cloudAddressChange").Click();
        page.Find("#cloudAddress").Change(cloud.Address.ToString());

        // The firm is not linked here; only the address is set, and the reset flow runs from the
        // sign-in form.
        page.Find("#cloudForgotPassword").Click();
        page.Find("#cloudResetPhone").Change(CloudRig.OwnerLogin);
        await page.Find("#cloudResetRequest").ClickAsync(new());
        // The texted code is read from the cloud's book, and Single shows that the request issued
        // exactly one code.
        var code = Assert.Single(cloud.Book.ResetCodes.Values);
        page.Find("#cloudResetCode").Change(code);
        page.Find("#cloudResetPassword").Change("Fresh@2026pass");
        page.Find("#cloudResetConfirmation").Change("Fresh@2026pass");
        await page.Find("#cloudResetConfirm").ClickAsync(new());

        Assert.Equal("Cloud password changed. Sign in with the new password.", page.Find(".message").TextContent);
        Assert.Empty(page.FindAll(".resetdialog"));
        page.Find("#cloudAccount").Input(CloudRig.OwnerLogin);
        page.Find("#cloudPassword").Input("Fresh@2026pass");
        // Signing in with the new password reaches the same warning card as a first sign-in.
        await page.Find("#cloudSignIn").ClickAsync(new());
        page.WaitForElement(".warncard");
    }
}
