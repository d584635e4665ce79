/*
 * Shows the owner's staff-access card, and renders nothing until the client says the signed-in
 * user may manage staff. Once a load has filled the people list, each row offers an invite, a
 * password reset or a removal. Open and Close pick the one row that shows an inline form. Every
 * action clears the old banners, sets _busy so the buttons disable during the call, and puts a
 * success text in _done or an error in _message. Reload then fetches the list again and raises
 * Changed. Embedded use (OnlyStaff or StartAdding) drops the heading and narrows the card to one
 * person or to the add form, and Added or Cancelled tells the host page how the add ended.
 */
using System.Windows.Forms;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

using Meltedex.Billing.Contracts;
using Meltedex.Billing.Services;

using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// The owner's page for the people who work their till, on Settings and on a staff
/// member's page.
///
/// Giving a staff member their own sign-in is what makes the Cloud named for who signed
/// in rather than for the person who unlocked the till - a cashier, an accountant, each
/// with a login of their own that the owner takes away at any time. Note it down before
/// pressing Add, because the password is not shown again.
/// </summary>
public class CloudStaffManagement : ComponentBase, IDisposable
{
    /// <summary>
    /// Set once in OnInitialized and null-forgiven until then. Every call to the service goes
    /// through it, so nothing may touch it before initialization.
    /// </summary>
    private ICloudStaffAdminClient _client = null!;
    /// <summary>
    /// Stays null until the first-render access check succeeds. BuildRenderTree draws nothing while
    /// it is null or MayManage is false, and its UserId marks which row is "you".
    /// </summary>
    private CloudStaffAdminAccess?  _access;
    /// <summary>
    /// Null means "not loaded yet" and is kept apart from an empty list. Null shows the Show staff
    /// prompt or a loading line, while an empty list shows the "No staff yet" note. Only a
    /// successful load replaces it, so a failed refresh keeps the last list on screen.
    /// </summary>
    private IReadOnlyList<CloudStaffSummary>? _people;
    /// <summary>
    /// _busy disables every action button while a call is in flight. _disposed is set only by
    /// Dispose and is checked after the access call returns, so a card torn down during that wait
    /// stores nothing and asks for no render.
    /// </summary>
    private bool _busy, _disposed;
    /// <summary>
    /// Error banner text. Each action clears it before starting, so only the latest failure shows.
    /// </summary>
    private string?  _message;
    /// <summary>
    /// Success banner text. For an add it is the value AddAsync returned, and the same string is
    /// handed to Added as the password.
    /// </summary>
    private string? _done;
    /// <summary>
    /// Which row has an inline form open, and which form (reset or remove). Only one row at a time
    /// can have one, because Open overwrites both values.
    /// </summary>
    private Guid?    _open;
    private Pending  _pending = Pending.None;
    /// <summary>
    /// At most one invite is shown on the whole card. Its StaffId decides which row it appears
    /// under.
    /// </summary>
    private ShownInvite? _invite;
    /// <summary>
    /// Switches the copy button's label to "Copied". Cleared when a new invite is made and when the
    /// invite is put away.
    /// </summary>
    private bool _copied;
    /// <summary>
    /// Set by StartAdd and cleared by NotNow or a successful Add. StartAdding shows the form
    /// regardless of this flag.
    /// </summary>
    private bool _adding;
    /// <summary>
    /// Add-form fields, bound to the inputs. ClearForm restores exactly these starting values, with
    /// the role back to Cashier.
    /// </summary>
    private string _name = "", _username = "", _role = CloudStaffWire.Roles.Cashier, _password = "";
    /// <summary>
    /// Kept apart from _password so that an open reset form and the add form never share or
    /// overwrite each other's value.
    /// </summary>
    private string _resetPassword = "";

    /// <summary>
    /// Used only when no Client parameter was given.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = null!;

    /// <summary>Where the call goes. Null asks the container; tests pass a stub.</summary>
    [Parameter]   public ICloudStaffAdminClient? Client     { get; set; }

    /// <summary>Load the list at once. A staff member's page does, because a blank card on a
    /// details page is nothing at all. Settings does not - it finds out on the first click.</summary>
    [Parameter]   public bool AutoLoad { get; set; }

    /// <summary>Show one person's page: their sign-ins, their invite, the reset and the
    /// removal around them - without the people list above it, which repeats a name they
    /// are there to act on.</summary>
    [Parameter]   public Guid? OnlyStaff { get; set; }

    /// <summary>Open the add form at once. A staff member's page does, because a card keeping
    /// its feature off until the owner finds its button reads as no button at all.</summary>
    [Parameter]   public bool StartAdding { get; set; }

    /// <summary>Raised after anything changed. The page that shows the staff list counts
    /// them there, so this goes upward instead.</summary>
    [Parameter]   public EventCallback Changed { get; set; }

    /// <summary>Raised with the sign-in and the password handed out, so the page that asked
    /// to add someone can hand the credentials to the till and put the staff member in it.</summary>
    [Parameter] public EventCallback<(string Username, string Password)> Added { get; set; }

    /// <summary>Raised when the add is put away without creating anyone, so the page that
    /// asked moves on with nobody added.</summary>
    [Parameter] public EventCallback Cancelled { get; set; }

    /// <summary>True when the card is embedded into another page rather than shown as its
    /// own panel - so its heading, its open button and the nested card chrome can all give
    /// way.</summary>
    private bool Embedded => OnlyStaff is not null || StartAdding;

    // ---- layout ----

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // _access is filled only after the first render, so that first render is always empty. The
        // card appears on the StateHasChanged that follows the access check.
        if (_access is not { MayManage: true }) { return; }

        // Sequence numbers are fixed per position in this method, as Blazor's diffing expects. A
        // new element needs its own unused number rather than a reused one, or the renderer may
        // match the wrong nodes.
        builder.OpenElement(0, "div");
        // The "embedded" class switches on the style rules that remove the card border, hide each
        // row's heading line and drop the action indent.
        builder.AddAttribute(1, "class", "pplcard " + (Embedded ? "embedded" : ""));
        builder.AddAttribute(2, "id", "cloudStaffCard");
        if (!Embedded) { RenderHead(builder); }

        // An embedded card offers no Show staff button. Its list arrives only through the AutoLoad
        // call in OnAfterRenderAsync, and meanwhile it shows "Loading…" while busy or an empty
        // line.
        if (_people is null && Embedded)
        {
            builder.OpenElement(23, "p");
            builder.AddAttribute(24, "class", "ppldim");
            builder.AddAttribute(25, "style", "margin:0");
            builder.AddContent(26, _busy ? "Loading…" : "");
            builder.CloseElement();
        }
        else if (_people is null)
        {
            // Standalone and not yet loaded: a short explanation plus a button that runs Load.
            // Nothing is fetched until that button is clicked.
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "ppllazy");
            builder.AddMarkupContent(29, "<span class=\"ppldim\">Give staff their own Meltedex Cloud sign-in - a cashier, an accountant or a manager - and take it away at any time.</span> ");
            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "class", "pplbtn");
            builder.AddAttribute(32, "id", "cloudStaffShow");
            builder.AddAttribute(33, "disabled", _busy);
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
            builder.AddContent(35, _busy ? "Loading…" : "Show staff");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Only a standalone card explains an empty list. An embedded one shows just its form
            // or nothing.
            if (_people.Count == 0 && !Embedded)
            {
                builder.AddMarkupContent(36, "<p class=\"ppldim\" style=\"margin:0\">No staff yet. Use + Add staff to give someone their own sign-in.</p>");
            }
            // The add page shows no list at all, only the add form.
            if (!StartAdding)
            {
                builder.OpenElement(37, "ul");
                builder.AddAttribute(38, "class", "ppllist");
                builder.AddAttribute(39, "id", "cloudStaffList");
                // OnlyStaff narrows the list to one id. Active people sort first because false
                // orders before true, then by display name. For example, with A removed and B and
                // C active, the order is B, C, A.
                var shown = _people
                    .Where(x => OnlyStaff is null || x.UserId == OnlyStaff)
                    .OrderBy(x => !x.IsActive)
                    .ThenBy(x => x.DisplayName);
                foreach (var person in shown) { RenderPerson(builder, person); }
                builder.CloseElement();
            }
            // StartAdding keeps the form up even after a successful add clears _adding.
            if (_adding || StartAdding) { RenderAddForm(builder); }
        }

        // Both banners can appear together. Each action clears both at its start, so they normally
        // reflect the latest action only.
        if (_done is not null)
        {
            builder.OpenElement(240, "p");
            builder.AddAttribute(241, "class", "pplok");
            builder.AddAttribute(242, "id", "cloudStaffDone");
            builder.AddContent(243, _done);
            builder.CloseElement();
        }
        if (_message is not null)
        {
            builder.OpenElement(244, "p");
            builder.AddAttribute(245, "class", "pplwarn");
            builder.AddAttribute(246, "id", "cloudStaffMessage");
            builder.AddContent(247, _message);
            builder.CloseElement();
        }
        builder.CloseElement();
        // The style block is emitted after the card's closing tag on every render, so the rules
        // travel with the component wherever it is placed.
        builder.AddMarkupContent(248, Styles);
    }

    /// <summary>
    /// Only a standalone card has this heading. The count and the buttons appear only once a list
    /// has loaded.
    /// </summary>
    private void RenderHead(RenderTreeBuilder builder)
    {
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "pplhead");
        builder.AddMarkupContent(5, "<strong>People &amp; Access</strong> <span class=\"pplsp\"></span>");
        if (_people is not null)
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "ppldim");
            builder.AddAttribute(8, "id", "cloudStaffCount");
            // Counts active people only, so removed staff are listed (dimmed) but not counted.
            builder.AddContent(9, _people.Count(x => x.IsActive));
            builder.AddContent(10, " with access");
            builder.CloseElement();
            builder.AddMarkupContent(11, " <span class=\"pplsp\"></span>");
            // The Add button is hidden while the add form is open, so StartAdd cannot run twice
            // over a half-filled form.
            if (!_adding)
            {
                builder.OpenElement(12, "button");
                builder.AddAttribute(13, "class", "pplbtn primary");
                builder.AddAttribute(14, "id", "cloudStaffAdd");
                builder.AddAttribute(15, "disabled", _busy);
                builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartAdd));
                builder.AddContent(17, "+ Add staff");
                builder.CloseElement();
            }
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "pplbtn");
            builder.AddAttribute(20, "disabled", _busy);
            // Refresh calls Load directly rather than Reload, so Changed is not raised. Load
            // clears the error and any shown invite but leaves the success banner as it was.
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
            builder.AddMarkupContent(22, "↻ Refresh");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderPerson(RenderTreeBuilder builder, CloudStaffSummary person)
    {
        // _access is non-null here because BuildRenderTree returns before rendering rows when it
        // is null. isYou compares the row's id with the signed-in user's id.
        var isYou  = person.UserId == _access!.UserId;
        var isOpen = _open == person.UserId;

        builder.OpenElement(40, "li");
        // Removed people get the dimmed "gone" style and, by the check below, no action buttons.
        builder.AddAttribute(41, "class", person.IsActive ? "" : "gone");

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "pplrow");
        builder.OpenElement(44, "span");
        builder.AddAttribute(45, "class", "pplmark " + (person.IsActive ? "ok" : ""));
        builder.AddMarkupContent(46, "●");
        builder.CloseElement();
        builder.AddMarkupContent(47, " ");
        builder.OpenElement(48, "span");
        builder.AddAttribute(49, "class", "pplwho");
        builder.AddContent(50, person.DisplayName);
        builder.AddContent(51, " ");
        builder.OpenElement(52, "span");
        builder.AddAttribute(53, "class", "ppldim");
        builder.AddContent(54, "(");
        builder.AddContent(55, person.Username);
        builder.AddMarkupContent(56, " · ");
        builder.AddContent(57, person.Role);
        builder.AddContent(58, isYou ? " · you" : "");
        builder.AddContent(59, ")");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(60, " ");
        builder.OpenElement(61, "span");
        builder.AddAttribute(62, "class", "ppldim");
        // The state text for the row comes from CloudStaffAdminClient.StateOf, not from this
        // component.
        builder.AddContent(63, CloudStaffAdminClient.StateOf(person));
        builder.CloseElement();
        builder.CloseElement();

        // Actions show only for active people with no form open. Opening a reset or remove form
        // puts the form in place of these buttons until Close.
        if (person.IsActive && !isOpen)
        {
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "pplacts");
            builder.OpenElement(66, "button");
            builder.AddAttribute(67, "class", "pplbtn");
            builder.AddAttribute(68, "disabled", _busy);
            // Each lambda captures this row's person, so a click always acts on the row it was
            // drawn in.
            builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Invite(person)));
            builder.AddContent(70, "Invite a new PC or phone");
            builder.CloseElement();
            builder.AddMarkupContent(71, " ");
            builder.OpenElement(72, "button");
            builder.AddAttribute(73, "class", "pplbtn");
            builder.AddAttribute(74, "disabled", _busy);
            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(person.UserId, Pending.Reset)));
            builder.AddMarkupContent(76, "Reset password…");
            builder.CloseElement();
            // The signed-in user's own row never offers Remove access, so this card cannot take
            // away the owner's own sign-in.
            if (!isYou)
            {
                builder.OpenElement(77, "button");
                builder.AddAttribute(78, "class", "pplbtn");
                builder.AddAttribute(79, "disabled", _busy);
                builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(person.UserId, Pending.Remove)));
                builder.AddMarkupContent(81, "Remove access…");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The invite shows under its own row whether or not a form is open. Open clears _invite,
        // so the two normally do not appear together.
        if (_invite is { } invite && invite.StaffId == person.UserId) { RenderInvite(builder, person, invite); }
        if (isOpen && _pending == Pending.Reset)  { RenderResetForm(builder, person); }
        if (isOpen && _pending == Pending.Remove) { RenderRemoveForm(builder, person); }

        builder.CloseElement();
    }

    private void RenderInvite(RenderTreeBuilder builder, CloudStaffSummary person, ShownInvite invite)
    {
        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "pplinvite");
        builder.AddAttribute(84, "id", "cloudStaffInvite");
        builder.OpenElement(85, "p");
        builder.AddAttribute(86, "style", "margin:0");
        builder.AddMarkupContent(87, " Give ");
        builder.AddContent(88, person.DisplayName);
        builder.AddMarkupContent(89, " this invite code. On the new PC they choose ");
        builder.AddMarkupContent(90, "<b>Sign in to Meltedex Cloud → Set up with a staff invite</b>; on a phone, ");
        builder.AddMarkupContent(91, "<b>Join as staff</b>. It works once, until ");
        // The expiry is stored in UTC and converted to local time only for display. The custom
        // format uses the current culture's month name and AM/PM designator.
        builder.AddContent(92, invite.ExpiresAt.ToLocalTime().ToString("d MMM, h:mm tt"));
        builder.AddMarkupContent(93, ", and is not shown again. ");
        builder.CloseElement();
        builder.AddMarkupContent(94, " ");
        builder.OpenElement(95, "code");
        builder.AddAttribute(96, "id", "cloudStaffInviteCode");
        // Shown in a code block styled with user-select:all, so a single click selects the whole
        // code for typing up by hand.
        builder.AddContent(97, invite.Code);
        builder.CloseElement();
        builder.AddMarkupContent(98, " ");
        builder.OpenElement(99, "div");
        builder.OpenElement(100, "button");
        builder.AddAttribute(101, "class", "pplbtn primary");
        // The copy and done buttons ignore _busy, so the invite can still be copied or put away
        // while another call runs.
        builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyInvite));
        builder.AddContent(103, _copied ? "Copied" : "Copy code");
        builder.CloseElement();
        builder.AddMarkupContent(104, " ");
        builder.OpenElement(105, "button");
        builder.AddAttribute(106, "class", "pplbtn");
        builder.AddAttribute(107, "id", "cloudStaffInviteDone");
        builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissInvite));
        builder.AddContent(109, "Done - I have given it");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shown when this row is open with Pending.Reset. Open has already filled the field with a
    /// suggested password.
    /// </summary>
    private void RenderResetForm(RenderTreeBuilder builder, CloudStaffSummary person)
    {
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "pplform");
        builder.OpenElement(112, "p");
        builder.AddAttribute(113, "class", "pplnote");
        builder.AddAttribute(114, "style", "margin-top:0");
        builder.AddMarkupContent(115, " A new first password for ");
        builder.AddContent(116, person.DisplayName);
        builder.AddMarkupContent(117, ". They are signed out everywhere at once, and choose their own password the next time they sign in. Note it down first - it is not shown again. ");
        builder.CloseElement();
        builder.AddMarkupContent(118, " ");
        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "pplfrow");
        builder.AddMarkupContent(121, "<label for=\"cloudStaffResetPassword\">New password</label> ");
        builder.OpenElement(122, "input");
        builder.AddAttribute(123, "id", "cloudStaffResetPassword");
        builder.AddAttribute(124, "class", "pplin");
        // A plain text field, not a password field, so the owner can read and note down what they
        // hand out.
        builder.AddAttribute(125, "type", "text");
        builder.AddAttribute(126, "autocomplete", "off");
        builder.AddAttribute(127, "spellcheck", "false");
        // Standard Blazor two-way binding: value comes from the field, the onchange binder writes
        // it back, and SetUpdatesAttributeName tells the renderer the browser may change "value"
        // itself. It updates on change (when the field loses focus), not on every keystroke.
        builder.AddAttribute(128, "value", BindConverter.FormatValue(_resetPassword));
        builder.AddAttribute(129, "onchange", EventCallback.Factory.CreateBinder(this, value => _resetPassword = value, _resetPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(130, " ");
        builder.OpenElement(131, "button");
        builder.AddAttribute(132, "class", "pplbtn");
        builder.AddAttribute(133, "disabled", _busy);
        // Replaces whatever was typed with a fresh suggestion. The next render shows it in the
        // field.
        builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _resetPassword = CloudStaffAdminClient.SuggestPassword()));
        builder.AddContent(135, "Suggest one");
        builder.CloseElement();
        builder.AddMarkupContent(136, " ");
        builder.OpenElement(137, "button");
        builder.AddAttribute(138, "class", "pplbtn primary");
        builder.AddAttribute(139, "id", "cloudStaffConfirmReset");
        builder.AddAttribute(140, "disabled", _busy);
        // Passes this row's id. The password is taken from _resetPassword inside Reset, not
        // captured here.
        builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reset(person.UserId)));
        builder.AddContent(142, _busy ? "Resetting…" : "Reset password");
        builder.CloseElement();
        builder.AddMarkupContent(143, " ");
        builder.OpenElement(144, "button");
        builder.AddAttribute(145, "class", "pplbtn");
        builder.AddAttribute(146, "disabled", _busy);
        builder.AddAttribute(147, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(148, "Not now");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Only a confirmation with no inputs. The consequences are spelled out in the text before the
    /// confirm button.
    /// </summary>
    private void RenderRemoveForm(RenderTreeBuilder builder, CloudStaffSummary person)
    {
        builder.OpenElement(149, "div");
        builder.AddAttribute(150, "class", "pplform");
        builder.OpenElement(151, "p");
        builder.AddAttribute(152, "class", "pplwarn");
        builder.AddAttribute(153, "style", "margin:0");
        builder.AddMarkupContent(154, " Remove ");
        builder.AddContent(155, person.DisplayName);
        builder.AddMarkupContent(156, "'s access? They are signed out at once and cannot sign in again. Nothing is deleted: the bills they made keep their name. Their PC or phone keeps its place until you remove it under PCs and phones. ");
        builder.CloseElement();
        builder.AddMarkupContent(157, " ");
        builder.OpenElement(158, "button");
        builder.AddAttribute(159, "class", "pplbtn primary");
        builder.AddAttribute(160, "id", "cloudStaffConfirmRemove");
        builder.AddAttribute(161, "disabled", _busy);
        // Passes this row's id to Remove. This form cannot open for the user's own row, because
        // the button that opens it is hidden there.
        builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(person.UserId)));
        builder.AddContent(163, _busy ? "Removing…" : "Remove access");
        builder.CloseElement();
        builder.AddMarkupContent(164, " ");
        builder.OpenElement(165, "button");
        builder.AddAttribute(166, "class", "pplbtn");
        builder.AddAttribute(167, "disabled", _busy);
        builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(169, "Not now");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// All four fields write straight into the component's fields. Nothing is sent until Add
    /// validates them together.
    /// </summary>
    private void RenderAddForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(170, "div");
        builder.AddAttribute(171, "class", "pplform");
        builder.AddAttribute(172, "id", "cloudStaffAddForm");

        builder.OpenElement(173, "div");
        builder.AddAttribute(174, "class", "pplfrow");
        builder.AddMarkupContent(175, "<label for=\"cloudStaffAddName\">Their name</label>");
        builder.OpenElement(176, "input");
        builder.AddAttribute(177, "id", "cloudStaffAddName");
        builder.AddAttribute(178, "class", "pplin");
        builder.AddAttribute(179, "type", "text");
        builder.AddAttribute(180, "autocomplete", "off");
        builder.AddAttribute(181, "value", BindConverter.FormatValue(_name));
        builder.AddAttribute(182, "onchange", EventCallback.Factory.CreateBinder(this, value => _name = value, _name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(183, " ");

        builder.OpenElement(184, "div");
        builder.AddAttribute(185, "class", "pplfrow");
        builder.AddMarkupContent(186, "<label for=\"cloudStaffAddUser\">Sign-in name</label>");
        builder.OpenElement(187, "input");
        builder.AddAttribute(188, "id", "cloudStaffAddUser");
        builder.AddAttribute(189, "class", "pplin");
        builder.AddAttribute(190, "type", "text");
        builder.AddAttribute(191, "autocomplete", "off");
        builder.AddAttribute(192, "spellcheck", "false");
        builder.AddAttribute(193, "placeholder", "e.g. ravi.cashier");
        builder.AddAttribute(194, "value", BindConverter.FormatValue(_username));
        builder.AddAttribute(195, "onchange", EventCallback.Factory.CreateBinder(this, value => _username = value, _username));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(196, " ");

        builder.OpenElement(197, "div");
        builder.AddAttribute(198, "class", "pplfrow");
        builder.AddMarkupContent(199, "<label for=\"cloudStaffAddRole\">Can work as</label> ");
        builder.OpenElement(200, "select");
        builder.AddAttribute(201, "id", "cloudStaffAddRole");
        builder.AddAttribute(202, "class", "pplin");
        // The select is bound like the inputs. Its options are the assignable roles, each labelled
        // by RoleLabel, and the bound value starts as Cashier.
        builder.AddAttribute(203, "value", BindConverter.FormatValue(_role));
        builder.AddAttribute(204, "onchange", EventCallback.Factory.CreateBinder(this, value => _role = value, _role));
        builder.SetUpdatesAttributeName("value");
        foreach (var role in CloudStaffWire.AssignableRoles)
        {
            builder.OpenElement(205, "option");
            builder.AddAttribute(206, "value", role);
            builder.AddContent(207, RoleLabel(role));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(208, " ");

        builder.OpenElement(209, "div");
        builder.AddAttribute(210, "class", "pplfrow");
        builder.AddMarkupContent(211, "<label for=\"cloudStaffAddPassword\">First password</label>");
        builder.OpenElement(212, "input");
        builder.AddAttribute(213, "id", "cloudStaffAddPassword");
        builder.AddAttribute(214, "class", "pplin");
        builder.AddAttribute(215, "type", "text");
        builder.AddAttribute(216, "autocomplete", "off");
        builder.AddAttribute(217, "spellcheck", "false");
        builder.AddAttribute(218, "value", BindConverter.FormatValue(_password));
        builder.AddAttribute(219, "onchange", EventCallback.Factory.CreateBinder(this, value => _password = value, _password));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(220, " ");

        builder.AddMarkupContent(221, "<p class=\"pplnote\">Note the sign-in name and first password down before you press Add - the password is not shown again. Tell them yourself; they choose their own password the first time they sign in.</p> ");
        builder.OpenElement(222, "button");
        builder.AddAttribute(223, "class", "pplbtn");
        builder.AddAttribute(224, "disabled", _busy);
        // Overwrites the first-password field with a fresh suggestion, leaving the other fields as
        // typed.
        builder.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _password = CloudStaffAdminClient.SuggestPassword()));
        builder.AddContent(226, "Suggest a password");
        builder.CloseElement();
        builder.AddMarkupContent(227, " ");
        builder.OpenElement(228, "button");
        builder.AddAttribute(229, "class", "pplbtn primary");
        builder.AddAttribute(230, "id", "cloudStaffAddGo");
        builder.AddAttribute(231, "disabled", _busy);
        // Add validates first and sends nothing if the form is incomplete.
        builder.AddAttribute(232, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
        builder.AddContent(233, _busy ? "Adding…" : "Add");
        builder.CloseElement();
        builder.AddMarkupContent(234, " ");
        builder.OpenElement(235, "button");
        builder.AddAttribute(236, "class", "pplbtn");
        builder.AddAttribute(237, "disabled", _busy);
        // NotNow clears the form. On the add page it also raises Cancelled.
        builder.AddAttribute(238, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NotNow));
        builder.AddContent(239, "Not now");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// A raw string literal holding the card's own rules. Colours and sizes come from CSS custom
    /// properties such as --panel and --focus, so the card follows whatever values are in effect
    /// where it is shown.
    /// </summary>
    private const string Styles = """
<style>
.pplcard{background:var(--panel);border:1px solid var(--edge-2);border-radius:12px;padding:10px 16px;color:var(--ink);font-family:var(--ui)}
.pplcard.embedded{border:0;padding:0;background:transparent}
.pplcard.embedded .ppllist li{border:0;padding:0}.pplcard.embedded .ppllist li>.pplrow{display:none}.pplcard.embedded .pplacts{padding-left:0}
.pplhead{display:flex;align-items:center;gap:8px;padding-bottom:7px;margin-bottom:7px;border-bottom:1px solid var(--edge)}.pplhead strong{font-size:14.5px}.pplhead .pplbtn{margin:0}.pplsp{flex:1}.ppllazy{display:flex;align-items:center;gap:12px;flex-wrap:wrap}
.pplchip{border:1px solid var(--edge-2);border-radius:999px;padding:4px 10px;background:var(--row);font-size:12px;font-weight:750}
.ppllist{list-style:none;margin:0;padding:0;display:flex;flex-direction:column}
.ppllist li{padding:6px 0;border-bottom:1px solid var(--edge)}.ppllist li:last-child{border-bottom:0}.ppllist li.gone{opacity:.7}
.pplrow{display:flex;gap:8px;align-items:baseline;flex-wrap:wrap;font-weight:650}.pplwho{min-width:0;overflow-wrap:anywhere}
.pplmark{width:14px;flex:none;font-weight:900;color:var(--dim)}.pplmark.ok{color:var(--ok)}
.ppldim{color:var(--dim);font-size:12px;font-weight:600}
.pplacts{display:flex;flex-wrap:wrap;gap:4px;margin-top:3px;padding-left:22px}
.pplform{margin-top:9px;padding-top:9px;border-top:1px dashed var(--edge)}
.pplfrow{display:grid;grid-template-columns:125px minmax(0,1fr);align-items:center;gap:10px;margin-bottom:9px}.pplfrow label{font-size:12.5px;font-weight:750}
.pplin{width:100%;min-height:var(--field-h);border:var(--field-border);border-radius:var(--field-radius);background:var(--panel);color:var(--ink);padding:6px 10px;font:600 14px var(--ui);outline:none}.pplin:focus{border-color:var(--focus);box-shadow:var(--field-ring)}
.pplbtn{min-height:30px;padding:0 11px;border:1px solid var(--edge-2);border-radius:8px;background:var(--row);color:var(--ink);font:750 12.5px var(--ui);cursor:pointer;margin:2px 6px 0 0}
.ppllist li .pplbtn:not(.primary){background:var(--panel)}.pplbtn:hover:not(:disabled){border-color:var(--focus)}.pplbtn:focus-visible{outline:2px solid var(--focus);outline-offset:2px}.pplbtn.primary{border-color:var(--focus);background:var(--focus);color:#fff}.pplbtn:disabled{opacity:.55;cursor:wait}
.pplnote{margin:10px 0 0;color:var(--dim);font-size:12.5px;line-height:1.45}
.pplinvite{margin-top:9px;padding:11px 12px;border:1px solid var(--focus);border-radius:9px;background:var(--focus-bg);line-height:1.45;font-size:12.5px}
.pplinvite code{display:block;margin:8px 0;padding:8px 10px;background:var(--panel);border:1px solid var(--edge-2);border-radius:7px;font:600 13px var(--mono);overflow-wrap:anywhere;user-select:all}
.pplwarn,.pplok{padding:10px 12px;border-radius:9px;font-weight:700;line-height:1.4;margin:10px 0 0}
.pplwarn{color:var(--danger);background:var(--danger-bg);border:1px solid var(--danger)}.pplok{color:var(--ok);background:var(--ok-bg);border:1px solid var(--ok)}
@media(max-width:850px){.pplfrow{grid-template-columns:1fr;gap:4px}.pplacts{padding-left:0}}
</style>
""";

    /// <summary>
    /// Puts the add form away. On a staff member's page it was the way IN - the button had
    /// to be found first - so going back has to land somewhere, and that is where the page
    /// that asked goes back to, with the field behind unchanged.
    /// </summary>
    private async Task NotNow()
    {
        // Clears every field, so reopening the form starts from defaults with a new suggested
        // password.
        _adding = false;
        ClearForm();
        // Only the add page is told. A standalone card just hides the form.
        if (StartAdding) { await Cancelled.InvokeAsync(); }
    }

    protected override void OnInitialized()
    {
        // A Client passed in wins. Otherwise GetRequiredService throws if no
        // ICloudStaffAdminClient is registered.
        _client = Client ?? Services.GetRequiredService<ICloudStaffAdminClient>();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The access check and any auto-load happen once, after the first (empty) render.
        if (!firstRender) { return; }
        var access = await _client.AccessAsync(CancellationToken.None);
        // A failed access check leaves _access null, so the card stays empty for the rest of its
        // life. A card disposed while waiting stores nothing.
        if (_disposed || !access.Success) { return; }
        _access = access.Value;
        // The add page never goes through StartAdd, so its first password is suggested here
        // instead, unless one was already typed.
        if (StartAdding && _password.Length == 0) { _password = CloudStaffAdminClient.SuggestPassword(); }
        // Rendering does not follow OnAfterRenderAsync on its own, so each change made here needs
        // its own StateHasChanged.
        StateHasChanged();
        // Only loads when allowed to manage staff. The second StateHasChanged shows the list once
        // Load finishes.
        if (AutoLoad && _access.MayManage) { await Load(); StateHasChanged(); }
    }

    /// <summary>What each role may do, as the add form offers it.</summary>
    private static string RoleLabel(string role) => role switch
    {
        CloudStaffWire.Roles.Administrator => "Administrator - everything, including staff",
        CloudStaffWire.Roles.Accountant    => "Accountant - books, GST and reports",
        CloudStaffWire.Roles.Cashier       => "Cashier - billing and receipts",
        CloudStaffWire.Roles.Viewer        => "Viewer - can look, cannot change",
        _ => role,
    };

    // ---- actions ----

    private async Task Load()
    {
        // Clears the error and the shown invite but not _done, so a success banner survives a
        // refresh.
        _busy = true;
        _message = null;
        _invite = null;
        try
        {
            var people = await _client.ListAsync(CancellationToken.None);
            // On failure the previous list, or null, is kept and the error is shown instead.
            if (people.Success) { _people = people.Value; }
            else { _message = people.Error; }
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Opening a form on one row closes any form on another, because _open and _pending hold only
    /// one row. A reset starts with a suggested password and a remove with an empty one.
    /// </summary>
    private void Open(Guid staffId, Pending pending)
    {
        _open        = staffId;
        _pending     = pending;
        _resetPassword = pending == Pending.Reset ? CloudStaffAdminClient.SuggestPassword() : "";
        _invite      = null;
        _message = null;
        _done = null;
    }

    /// <summary>
    /// Leaves the banners in place, so a success message written after Close stays visible.
    /// </summary>
    private void Close()
    {
        _open        = null;
        _pending     = Pending.None;
        _resetPassword = "";
    }

    /// <summary>
    /// Each opening of the form gets a fresh suggested password. The name, sign-in and role keep
    /// whatever ClearForm last left.
    /// </summary>
    private void StartAdd()
    {
        _adding = true;
        _password = CloudStaffAdminClient.SuggestPassword();
        _invite = null;
        _message = null;
        _done = null;
    }

    private void ClearForm()
    {
        _name = "";
        _username = "";
        _role = CloudStaffWire.Roles.Cashier;
        _password = "";
    }

    /// <summary>
    /// Reads the four fields into one request. Validate returns a complaint string or null.
    /// </summary>
    private async Task Add()
    {
        _message = null;
        _done = null;
        var request = new CloudAddStaffRequest(_username, _name, _role, _password);
        var complaint = CloudStaffAdminClient.Validate(request);
        // An invalid form sends nothing and keeps every field as typed, so the owner can correct
        // it.
        if (complaint is not null) { _message = complaint; return; }
        // Out of the box before the call, whatever it answers: a second click while the
        // first is still on its way must not add the person twice.
        _password = "";

        _busy = true;
        try
        {
            var added = await _client.AddAsync(request, CancellationToken.None);
            // On failure the form stays open, but its password field is now empty, since it was
            // cleared before the call.
            if (!added.Success) { _message = added.Error; return; }
            _adding = false;
            ClearForm();
            // The returned text becomes the success banner. It is also what Added receives as the
            // password.
            _done = added.Value;
        }
        finally { _busy = false; }
        // Reached only on success, because a return inside the try skips past here once finally
        // has run.
        await Reload();
        // On the add page this is what moves the flow on - the till prefills with the name
        // and signs this person in in place of the owner, so nobody has to be found on a
        // list afterwards or have their password written down twice.
        if (_done is not null && StartAdding) { await Added.InvokeAsync((request.Username, _done)); }
    }

    private async Task Reset(Guid staffId)
    {
        _message = null;
        _done = null;
        // The field is copied and emptied before the call, so a failed reset leaves the form open
        // with an empty field.
        var password = _resetPassword;
        _resetPassword = "";
        _busy = true;
        try
        {
            var reset = await _client.ResetPasswordAsync(staffId, password, CancellationToken.None);
            if (!reset.Success) { _message = reset.Error; return; }
            Close();
            // The success banner is whatever ResetPasswordAsync returned, and it stays because
            // Close does not clear banners.
            _done = reset.Value;
        }
        finally { _busy = false; }
        // Reached only on success, for the same reason as in Add.
        await Reload();
    }

    private async Task Remove(Guid staffId)
    {
        _message = null;
        _done = null;
        _busy = true;
        try
        {
            // The result text becomes the banner. The list is then reloaded so the row shows as
            // removed and loses its buttons.
            var removed = await _client.DeactivateAsync(staffId, CancellationToken.None);
            if (!removed.Success) { _message = removed.Error; return; }
            Close();
            _done = removed.Value;
        }
        finally { _busy = false; }
        await Reload();
    }

    // ---- invite codes -------------------------------------------------------------

    /// <summary>Gives a staff member a code to join this till, so their PC or phone signs
    /// in as them.</summary>
    private async Task Invite(CloudStaffSummary person)
    {
        _message = null;
        _done = null;
        // Any earlier invite, on any row, is dropped first, so at most one code is ever on screen.
        _invite = null;
        _copied = false;
        _busy = true;
        try
        {
            var made = await _client.CreateInviteAsync(person.UserId, CancellationToken.None);
            // Both a success flag and a value are needed before the code is shown. The expiry is
            // kept in UTC and converted only when rendered.
            if (made.Success && made.Value is not null)
            {
                _invite = new ShownInvite(person.UserId, made.Value.Code, made.Value.ExpiresAtUtc);
                return;
            }
            // The error is shown only when no invite was made.
            _message = made.Error;
        }
        finally { _busy = false; }
    }

    /// <summary>The code is put on the clipboard because it is the whole point of making it:
    /// nobody has to read it out over the till.</summary>
    private void CopyInvite()
    {
        // The button exists only while an invite is shown, but the check keeps a stray call
        // harmless.
        if (_invite is null) { return; }
        // _copied is set only after SetText returns. If the clipboard throws, the label stays
        // "Copy code".
        try { Clipboard.SetText(_invite.Code); _copied = true; }
        catch { /* The code stays on the screen to be typed up, which also works. */ }
    }

    /// <summary>Putting it away says the owner has given it, which is what makes the card
    /// stop offering to make another in its place.</summary>
    private void DismissInvite()
    {
        // Also resets the copy label, so the next invite starts at "Copy code".
        _invite = null;
        _copied = false;
    }

    /// <summary>
    /// What has just been made, for which person and when it runs out - kept with the
    /// person, so it shows under the row of the one it was made for.
    /// </summary>
    private sealed record ShownInvite(Guid StaffId, string Code, DateTimeOffset ExpiresAt);

    /// <summary>
    /// Which inline form the open row shows. None goes with a null _open after Close.
    /// </summary>
    private enum Pending
    {
        /// <summary>
        /// The starting value and the value after Close, meaning no form is shown.
        /// </summary>
        None,
        Reset,
        Remove,
    }

    private async Task Reload()
    {
        // Keeps the success text from the action that just finished across the load.
        var wasSaying = _done;
        await Load();
        if (_done is null) { _done = wasSaying; }
        // Raised after every successful add, reset or remove, but not on a plain Refresh.
        await Changed.InvokeAsync();
    }

    public void Dispose()
    {
        // OnAfterRenderAsync checks this flag after its awaited access call, so a card gone
        // meanwhile sets no state.
        _disposed = true;
        // A code the owner has asked for, even one never read out, does not outlive the visit.
        _invite = null;
        // Typed or suggested passwords are not left in the component's fields after it is
        // disposed.
        _password = "";
        _resetPassword = "";
    }
}
