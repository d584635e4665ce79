/*
 * A hand-built Blazor screen that lists the people who sign in on this PC beside the cloud staff,
 * and edits the local ones in a form. OnInitialized loads users and roles through Auth, opens the
 * signed-in person and reads the cloud status. The first OnAfterRenderAsync then focuses the root
 * and fetches the cloud people and device seats. _view picks what the right pane shows, while
 * _mode and _state drive the local editor, which works on a clone so _all keeps the stored values
 * the admin checks read. Every move that could drop edits goes through GuardExit, which parks the
 * move in _confirmNext until the dialog is answered, and SyncDirty reports unsaved work to Host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// Who can sign in and with which role: the people kept on this PC and, when the shop is on
/// Meltedex Cloud, the people who sign in with it on a phone or other computers.
///
/// <para>Keyboard-first: Enter opens a row, Ctrl+N adds, Ctrl+S saves, Ctrl+F finds, Esc closes.
/// Passwords and PINs are typed into password boxes and never shown.</para>
/// </summary>
public class UserManagement : ComponentBase
{
    /// <summary>
    /// List means no editor is open, because SetMode(List) drops _editing. Form means an editor is
    /// open and its fieldsets are enabled.
    /// </summary>
    private enum FormMode { List, Form }
    /// <summary>
    /// Any Set call or typing a new password marks the record Edited. Opening a row, saving and
    /// discarding return it to Clean. Typing a PIN or the current password leaves it unchanged.
    /// </summary>
    private enum RecState { Clean, Edited }

    // Where the person on screen signs in: on this PC only, or with Meltedex Cloud on a phone or
    // other computers - and the step that asks which one.
    private enum View { Local, Choose, CloudAdd, Cloud }

    /// <summary>
    /// Every use goes through ?., so without a host the dirty flag and the Manage link do nothing.
    /// </summary>
    [Parameter] public BlazorHostBridge? Host { get; set; }

    /// <summary>
    /// Used for the theme toggle and for moving focus to the find box, both by the JavaScript
    /// function names passed in.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private CloudDevicesClient Devices { get; set; } = default!;
    [Inject] private ICloudStaffAdminClient StaffAdmin { get; set; } = default!;
    [Inject] private CloudAccountService CloudAccounts { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;

    /// <summary>
    /// Captured on each render. The first render focuses it so the root onkeydown receives keys at
    /// once.
    /// </summary>
    private ElementReference _root;

    /// <summary>
    /// Local users in the order Auth.ListUsers returns them, reloaded after every save and PIN
    /// change. IsOnlyAdministrator and Stored therefore treat it as what is stored.
    /// </summary>
    private List<User> _all = new();
    private List<Role> _roles = new();
    private List<CloudStaffSummary> _cloud = new();
    /// <summary>
    /// An index into Filtered, not into _all, so it points at a different person when the query
    /// changes. Every reader checks it against Filtered.Count before use.
    /// </summary>
    private int _cur;
    /// <summary>
    /// Matched case-insensitively against login and full name for local users, and against display
    /// name and login for cloud people.
    /// </summary>
    private string _query = "";

    // Local (SQLite) or Cloud?
    private View _view = View.Local;
    /// <summary>
    /// Set once in OnInitialized: any cloud state other than NotLinked counts as linked.
    /// </summary>
    private bool _cloudLinked;     // signed in, or known before but not right now
    private bool _cloudReady;      // signed in
    /// <summary>
    /// Comes from the access check in ReloadCloud. It enables the cloud card in the Choose step and
    /// decides whether cloud people are listed at all.
    /// </summary>
    private bool _cloudManage;     // may manage the people under it
    private string? _cloudNote;    // why there are none
    /// <summary>
    /// Compared with each row's UserId. ReloadCloud resets it to null when that person is no longer
    /// in _cloud.
    /// </summary>
    private Guid? _cloudOpen;      // the cloud person on screen, for Changed
    private string? _addedNote;    // shown once, after someone was added
    private CloudDeviceListResponse? _places;   // the seats this shop has bought, and what it has used

    // The editor
    private User? _editing;
    private string _newPassword = "";   // filled -> the password is replaced; empty -> kept
    private string _passwordAgain = "";
    /// <summary>
    /// Sent to SaveUser only when it is non-empty. Its box is shown only while ChangingOwnPassword
    /// is true.
    /// </summary>
    private string _currentPassword = ""; // needed only to change your own password
    private string _newPin = "";        // a second sign-in, beside the password
    private string _pinAgain = "";
    /// <summary>
    /// SetPin and ClearPin write it. Typing in either PIN box or opening a row clears it.
    /// </summary>
    private string? _pinNote;           // what the PIN did, said where the PIN went

    // Recording and leaving. Save covers adding and updating; an Id of 0 is a new user.
    private FormMode _mode = FormMode.List;
    private RecState _state = RecState.Clean;
    /// <summary>
    /// The message at the top of the local pane: a failed check, a refused right or a load error.
    /// Most edits clear it.
    /// </summary>
    private string? _notify;

    /// <summary>
    /// Non-null while the unsaved-changes dialog is open. OnKey then ignores every key except
    /// Escape.
    /// </summary>
    private string? _confirm;
    /// <summary>
    /// The move that GuardExit held back. The dialog either runs it or drops it.
    /// </summary>
    private Action? _confirmNext;

    // ---- layout ------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Sequence numbers are literal per call site so the diff can match elements across
        // renders. The helpers keep separate ranges (5-27 bar, 31-100 people list, 101 onward
        // detail), and a changed number must not collide with another.
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "app usersapp");
        // A tabindex of 0 makes the div focusable, which lets FocusAsync land on it and lets its
        // keydown handler run.
        b.AddAttribute(2, "tabindex", "0");
        b.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        b.AddElementReferenceCapture(4, r => _root = r);
        RenderBar(b);
        b.AddMarkupContent(28, " ");
        b.OpenElement(29, "div");
        b.AddAttribute(30, "class", "mbody");
        RenderPeople(b);
        b.AddMarkupContent(100, " ");
        RenderDetail(b);
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderBar(RenderTreeBuilder b)
    {
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "bar");
        b.AddMarkupContent(7, "<h1>Users <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">उपयोगकर्ता</span></h1>");
        // _places is only set when ReloadCloud could read the device list, so without cloud
        // management the pill is not drawn.
        if (_places is { } places)
        {
            // For example, 3 of 3 used counts as full and gets the remove-or-add tooltip, while 2
            // of 3 gets the plain one.
            bool full = places.SlotsUsed >= places.MaximumDevices;
            b.OpenElement(8, "button");
            b.AddAttribute(9, "type", "button");
            b.AddAttribute(10, "class", "placespill " + (full ? "full" : ""));
            b.AddAttribute(11, "id", "peoplePlaces");
            b.AddAttribute(12, "title", full
                ? "Every place on the plan is used. To add another PC or phone, remove one you no longer use, or add a place to your plan."
                : "PCs and phones on this shop's plan");
            // Asks the host to open the cloud account screen. Nothing happens when there is no
            // host.
            b.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Host?.RequestNavigate("cloudaccount"); }));
            b.AddMarkupContent(14, "<span>PCs &amp; phones</span> ");
            b.OpenElement(15, "b");
            b.AddContent(16, places.SlotsUsed);
            b.AddContent(17, " of ");
            b.AddContent(18, places.MaximumDevices);
            b.AddContent(19, " used");
            b.CloseElement();
            b.AddMarkupContent(20, " ");
            b.AddMarkupContent(21, "<span class=\"placesmanage\">Manage ›</span>");
            b.CloseElement();
        }
        // The chip follows _state alone.
        if (_state == RecState.Edited)
            b.AddMarkupContent(22, "<span class=\"chip dirty\">● Unsaved</span>");
        b.AddMarkupContent(23, "<span class=\"sp\"></span> ");
        b.OpenElement(24, "button");
        b.AddAttribute(25, "class", "tbtn");
        b.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        b.AddMarkupContent(27, "◐");
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderPeople(RenderTreeBuilder b)
    {
        b.OpenElement(31, "div");
        b.AddAttribute(32, "class", "pane");

        b.OpenElement(33, "div");
        b.AddAttribute(34, "class", "find peoplefind");
        b.OpenElement(35, "input");
        b.AddAttribute(36, "id", "findBox");
        b.AddAttribute(37, "placeholder", "Find a person (Ctrl+F)");
        b.AddAttribute(38, "value", _query);
        // Only updates the text. The lists re-filter on the next render because Filtered and
        // CloudShown are recomputed on each read.
        b.AddAttribute(39, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _query = e.Value?.ToString() ?? ""; }));
        b.CloseElement();
        b.AddMarkupContent(40, " ");
        b.OpenElement(41, "button");
        b.AddAttribute(42, "type", "button");
        b.AddAttribute(43, "id", "peopleAdd");
        b.AddAttribute(44, "class", "abtn primary");
        // A person without the Create right sees the button disabled. StartAdd checks the same
        // right again for the keyboard path.
        b.AddAttribute(45, "disabled", !Session.Can("Users", PermissionAction.Create));
        b.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartAdd));
        b.AddContent(47, "+ Add person");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(48, " ");

        b.OpenElement(49, "div");
        b.AddAttribute(50, "class", "list2");
        var shown = Filtered;
        for (int i = 0; i < shown.Count; i++)
        {
            var user = shown[i];
            // The loop variable i is shared by every iteration of a C# for loop, so each closure
            // below captures its own copy instead. Otherwise every row would open the index i held
            // when the loop ended.
            int idx = i;
            // The cursor highlight is only drawn in the local view, so it disappears while a cloud
            // person or the add step is on screen.
            bool isCur = idx == _cur && _view == View.Local;
            bool isOpen = _view == View.Local && _editing?.Id == user.Id;
            // Rows without a full name fall back to the login name, for both the label and the
            // initials.
            string name = string.IsNullOrWhiteSpace(user.FullName) ? user.Username : user.FullName;

            b.OpenElement(51, "div");
            b.AddAttribute(52, "class", $"li person {(isCur ? "cur" : "")} {(isOpen ? "open" : "")} {(user.IsActive ? "" : "inactive")}");
            b.AddAttribute(53, "role", "button");
            b.AddAttribute(54, "tabindex", "0");
            b.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OpenRow(idx); }));
            b.AddAttribute(56, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => { RowKey(e, () => OpenRow(idx)); }));
            b.OpenElement(57, "span");
            b.AddAttribute(58, "class", "pav");
            b.AddContent(59, Initials(name));
            b.CloseElement();
            b.AddMarkupContent(60, " ");
            b.OpenElement(61, "span");
            b.AddAttribute(62, "class", "n");
            b.AddContent(63, name);
            b.AddMarkupContent(64, " ");
            b.OpenElement(65, "span");
            b.AddAttribute(66, "class", "hint");
            b.AddAttribute(67, "style", "font-weight:400");
            b.AddContent(68, RoleName(user.RoleId));
            // Inactive users stay listed, marked as unable to sign in.
            b.AddContent(69, user.IsActive ? "" : " · can't sign in");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(70, " ");
            b.AddMarkupContent(71, "<span class=\"where\" title=\"Signs in on this computer only\">This PC</span>");
            b.CloseElement();
        }
        // A foreach variable is fresh in each iteration, so each click handler opens its own
        // person.
        foreach (var person in CloudShown)
        {
            bool isOpen = _view == View.Cloud && _cloudOpen == person.UserId;

            b.OpenElement(72, "div");
            b.AddAttribute(73, "class", "li person " + (isOpen ? "open cur" : ""));
            b.AddAttribute(74, "data-cloud", person.Username);
            b.AddAttribute(75, "role", "button");
            b.AddAttribute(76, "tabindex", "0");
            b.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OpenCloud(person.UserId); }));
            b.AddAttribute(78, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => { RowKey(e, () => OpenCloud(person.UserId)); }));
            b.OpenElement(79, "span");
            b.AddAttribute(80, "class", "pav cloud");
            b.AddContent(81, Initials(person.DisplayName));
            b.CloseElement();
            b.AddMarkupContent(82, " ");
            b.OpenElement(83, "span");
            b.AddAttribute(84, "class", "n");
            b.AddContent(85, person.DisplayName);
            b.AddContent(86, " ");
            b.OpenElement(87, "span");
            b.AddAttribute(88, "class", "hint");
            b.AddAttribute(89, "style", "font-weight:400");
            b.AddContent(90, person.Role);
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(91, " ");
            b.AddMarkupContent(92, "<span class=\"where cloud\" title=\"Signs in with Meltedex Cloud on a phone or any linked PC\">Phone &amp; PCs</span>");
            b.CloseElement();
        }
        // Once linked, _cloudNote explains loading, a missing sign-in or a failed fetch. It stays
        // hidden on a shop that was never linked.
        if (_cloudLinked && _cloudNote is not null)
        {
            b.OpenElement(93, "div");
            b.AddAttribute(94, "class", "peoplenote");
            b.AddContent(95, _cloudNote);
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(96, " ");

        b.OpenElement(97, "div");
        b.AddAttribute(98, "class", "listfoot");
        // Counts both lists after the query, so the footer matches what is drawn.
        b.AddContent(99, Plural.People(Filtered.Count + CloudShown.Count));
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderDetail(RenderTreeBuilder b)
    {
        b.OpenElement(101, "div");
        b.AddAttribute(102, "class", "pane");
        // The right pane has four faces chosen by _view. Choose and CloudAdd are the two add
        // steps, Cloud is one cloud person, and everything else is the local editor.
        if (_view == View.Choose)
        {
            b.OpenElement(103, "div");
            b.AddAttribute(104, "class", "formwrap");
            b.AddMarkupContent(105, "<h2 class=\"peopleh\">Where will they work?</h2> ");
            b.OpenElement(106, "div");
            b.AddAttribute(107, "class", "wherechoice");
            b.OpenElement(108, "button");
            b.AddAttribute(109, "type", "button");
            b.AddAttribute(110, "id", "addHere");
            b.AddAttribute(111, "class", "wherecard");
            b.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddHere));
            b.AddMarkupContent(113, "<b>Only on this computer</b> ");
            b.AddMarkupContent(114, "<span>A name and password kept on this PC.</span>");
            b.CloseElement();
            b.AddMarkupContent(115, " ");
            b.OpenElement(116, "button");
            b.AddAttribute(117, "type", "button");
            b.AddAttribute(118, "id", "addCloud");
            b.AddAttribute(119, "class", "wherecard");
            // Without the right to manage cloud people the card stays disabled, and its text says
            // what is needed.
            b.AddAttribute(120, "disabled", !_cloudManage);
            // No GuardExit here: StartAdd already guarded and closed the editor before showing
            // this step.
            b.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _view = View.CloudAdd; }));
            b.AddMarkupContent(122, "<b>On a phone or other computers too</b> ");
            b.OpenElement(123, "span");
            b.AddContent(124, _cloudManage
                ? "They sign in with Meltedex Cloud, on the phone app or any linked PC."
                : "Needs this shop on Meltedex Cloud, signed in as the owner (Cloud Account).");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(125, " ");
            b.OpenElement(126, "button");
            b.AddAttribute(127, "type", "button");
            b.AddAttribute(128, "class", "abtn");
            b.AddAttribute(129, "style", "margin-top:14px");
            b.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _view = View.Local; }));
            b.AddMarkupContent(131, "<kbd>Esc</kbd> Back");
            b.CloseElement();
            b.CloseElement();
        }
        else if (_view == View.CloudAdd)
        {
            b.OpenElement(132, "div");
            b.AddAttribute(133, "class", "formwrap");
            b.AddMarkupContent(134, "<h2 class=\"peopleh\">Add a person who works on a phone or other computers</h2> ");
            // The child does the adding. Added hands back login and name so OnCloudAdded can open
            // the new person, and Cancelled returns to the local view.
            b.OpenComponent<CloudStaffManagement>(135);
            b.AddComponentParameter(136, "AutoLoad", true);
            b.AddComponentParameter(137, "StartAdding", true);
            b.AddComponentParameter(138, "Added", EventCallback.Factory.Create<(string, string)>(this, OnCloudAdded));
            b.AddComponentParameter(139, "Cancelled", EventCallback.Factory.Create(this, () => { _view = View.Local; }));
            b.CloseComponent();
            b.CloseElement();
        }
        else if (_view == View.Cloud && CloudPerson is { } person)
        {
            b.OpenElement(140, "div");
            b.AddAttribute(141, "class", "formwrap");
            b.OpenElement(142, "div");
            b.AddAttribute(143, "class", "personhead");
            b.OpenElement(144, "span");
            b.AddAttribute(145, "class", "pav cloud big");
            b.AddContent(146, Initials(person.DisplayName));
            b.CloseElement();
            b.AddMarkupContent(147, " ");
            b.OpenElement(148, "div");
            b.OpenElement(149, "b");
            b.AddContent(150, person.DisplayName);
            b.CloseElement();
            b.OpenElement(151, "span");
            b.AddAttribute(152, "class", "hint");
            b.AddContent(153, person.Username);
            b.AddMarkupContent(154, " · ");
            b.AddContent(155, person.Role);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(156, " ");
            b.AddMarkupContent(157, "<p class=\"hint\" style=\"margin:0 0 12px\">Signs in with Meltedex Cloud, on the phone app or any linked PC. Changes here apply everywhere at once.</p>");
            // Set only by OnCloudAdded and cleared by OpenCloud, so it shows once for the person
            // just added.
            if (_addedNote is not null)
            {
                b.OpenElement(158, "p");
                b.AddAttribute(159, "class", "pplok");
                b.AddAttribute(160, "id", "peopleAdded");
                b.AddAttribute(161, "style", "margin:0 0 12px");
                b.AddContent(162, _addedNote);
                b.CloseElement();
            }
            b.OpenComponent<CloudStaffManagement>(163);
            b.AddComponentParameter(164, "AutoLoad", true);
            // OnlyStaff narrows the child to this one person. Changed reloads the list, which
            // closes this view if the person is gone.
            b.AddComponentParameter(165, "OnlyStaff", (Guid?)person.UserId);
            b.AddComponentParameter(166, "Changed", EventCallback.Factory.Create(this, ReloadCloud));
            b.CloseComponent();
            b.CloseElement();
        }
        else
        {
            RenderLocal(b);
        }
        b.CloseElement();
    }

    private void RenderLocal(RenderTreeBuilder b)
    {
        if (_notify is not null)
        {
            b.OpenElement(167, "div");
            b.AddAttribute(168, "class", "notify");
            b.AddContent(169, _notify);
            b.CloseElement();
        }
        if (_confirm is not null)
        {
            // A click on the scrim means keep editing. The dialog box stops propagation so clicks
            // inside it do not reach the scrim.
            b.OpenElement(170, "div");
            b.AddAttribute(171, "class", "scrim");
            b.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmKeep));
            b.OpenElement(173, "div");
            b.AddAttribute(174, "class", "dlg");
            b.AddEventStopPropagationAttribute(175, "onclick", true);
            b.OpenElement(176, "p");
            b.AddContent(177, _confirm);
            b.CloseElement();
            b.AddMarkupContent(178, " ");
            b.OpenElement(179, "div");
            b.AddAttribute(180, "class", "dlgrow");
            b.OpenElement(181, "button");
            b.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmKeep));
            b.AddMarkupContent(183, "Keep editing · वापस");
            b.CloseElement();
            b.AddMarkupContent(184, " ");
            b.OpenElement(185, "button");
            b.AddAttribute(186, "class", "save");
            // ConfirmSave runs the parked move only if Save succeeds, so a failed save keeps the
            // form and its message on screen.
            b.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmSave));
            b.AddContent(188, "Save");
            b.CloseElement();
            b.AddMarkupContent(189, " ");
            b.OpenElement(190, "button");
            b.AddAttribute(191, "class", "go");
            b.AddAttribute(192, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDiscard));
            b.AddMarkupContent(193, "Discard · छोड़ें");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(194, "div");
        b.AddAttribute(195, "class", "formwrap");
        if (_editing is not null)
            RenderEditor(b, _editing);
        else
            b.AddMarkupContent(369, "<div class=\"empty\" style=\"padding:44px 16px;text-align:center;color:var(--dim)\"><div class=\"big\" style=\"font-size:17px;font-weight:600;color:var(--ink)\">Pick a person</div> <div>Or <kbd>Ctrl+N</kbd> to add someone.</div></div>");
        b.CloseElement();

        if (_mode == FormMode.Form)
        {
            b.OpenElement(370, "div");
            b.AddAttribute(371, "class", "actions2");
            b.OpenElement(372, "button");
            b.AddAttribute(373, "id", "userSave");
            b.AddAttribute(374, "class", "abtn primary");
            // This only reflects the user's rights. The field checks happen inside Save, which
            // sets _notify when one fails.
            b.AddAttribute(375, "disabled", !CanSave);
            b.AddAttribute(376, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Save(); }));
            b.AddMarkupContent(377, "<kbd>Ctrl+S</kbd> Save");
            b.CloseElement();
            b.AddMarkupContent(378, " <span class=\"sp\"></span> ");
            b.OpenElement(379, "button");
            b.AddAttribute(380, "class", "abtn");
            // Close goes through GuardExit, so unsaved work raises the dialog first.
            b.AddAttribute(381, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { GuardExit(() => SetMode(FormMode.List)); }));
            b.AddMarkupContent(382, "<kbd>Esc</kbd> Close");
            b.CloseElement();
            b.CloseElement();
        }
    }

    private void RenderEditor(RenderTreeBuilder b, User editing)
    {
        // An Id of 0 means a new user: the login is editable, a password is required and the PIN
        // section is hidden.
        bool isNew = editing.Id == 0;
        bool locked = _mode == FormMode.List;
        // The title is the full name, else the login, else "New person" for a new user. For
        // example, a new blank user shows "New person" with initials NP.
        string title = string.IsNullOrWhiteSpace(editing.FullName)
            ? (isNew ? "New person" : editing.Username)
            : editing.FullName;

        b.OpenElement(196, "div");
        b.AddAttribute(197, "class", "personhead");
        b.OpenElement(198, "span");
        b.AddAttribute(199, "class", "pav big");
        b.AddContent(200, Initials(title));
        b.CloseElement();
        b.AddMarkupContent(201, " ");
        b.OpenElement(202, "div");
        b.OpenElement(203, "b");
        b.AddContent(204, title);
        b.CloseElement();
        b.OpenElement(205, "span");
        b.AddAttribute(206, "class", "hint");
        b.AddContent(207, isNew ? "Signs in on this PC only" : editing.Username + " · signs in on this PC only");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(208, " ");

        // Login
        b.OpenElement(209, "fieldset");
        b.AddAttribute(210, "class", "fset");
        b.AddAttribute(211, "disabled", locked);
        b.AddMarkupContent(212, "<legend class=\"fleg\">Login</legend> ");
        b.OpenElement(213, "div");
        b.AddAttribute(214, "class", "fgrid");
        b.OpenElement(215, "div");
        b.AddAttribute(216, "class", "f");
        b.AddMarkupContent(217, "<label>Username <span class=\"req\">*</span></label> ");
        b.OpenElement(218, "input");
        b.AddAttribute(219, "id", "userName");
        b.AddAttribute(220, "value", editing.Username);
        // The login can only be typed for a new user.
        b.AddAttribute(221, "disabled", !isNew);
        b.AddAttribute(222, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(v => _editing!.Username = v, e); }));
        b.CloseElement();
        if (!isNew)
            b.AddMarkupContent(223, "<span class=\"hint\">Login name can't be changed.</span>");
        b.CloseElement();
        b.AddMarkupContent(224, " ");
        b.OpenElement(225, "div");
        b.AddAttribute(226, "class", "f");
        b.AddMarkupContent(227, "<label>Full name</label> ");
        b.OpenElement(228, "input");
        b.AddAttribute(229, "id", "userFullName");
        b.AddAttribute(230, "value", editing.FullName);
        b.AddAttribute(231, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(v => _editing!.FullName = v, e); }));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(232, " ");
        b.OpenElement(233, "div");
        b.AddAttribute(234, "class", "f");
        b.AddMarkupContent(235, "<label>Role <span class=\"req\">*</span></label> ");
        b.OpenElement(236, "select");
        b.AddAttribute(237, "id", "userRole");
        b.AddAttribute(238, "value", editing.RoleId);
        // The last active administrator cannot have their role changed here. The check reads the
        // stored row, not this form.
        b.AddAttribute(239, "disabled", IsOnlyAdministrator);
        // The option values are role ids, and "0" is the placeholder, which Save rejects with
        // "Choose a role".
        b.AddAttribute(240, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(() => _editing!.RoleId = int.Parse(e.Value!.ToString()!)); }));
        b.OpenElement(241, "option");
        b.AddAttribute(242, "value", "0");
        b.AddMarkupContent(243, "— select —");
        b.CloseElement();
        foreach (var role in _roles)
        {
            b.OpenElement(244, "option");
            b.AddAttribute(245, "value", role.Id);
            b.AddContent(246, role.Name);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // Password
        b.OpenElement(247, "fieldset");
        b.AddAttribute(248, "class", "fset");
        b.AddAttribute(249, "disabled", locked);
        b.AddMarkupContent(250, "<legend class=\"fleg\">Password</legend> ");
        b.OpenElement(251, "div");
        b.AddAttribute(252, "class", "fgrid");
        // Editing your own account and typing a new password adds this box. Its value goes to
        // SaveUser as the current password.
        if (ChangingOwnPassword)
        {
            b.OpenElement(253, "div");
            b.AddAttribute(254, "class", "f");
            b.AddMarkupContent(255, "<label for=\"userCurrentPassword\">Your current password</label> ");
            b.OpenElement(256, "input");
            b.AddAttribute(257, "id", "userCurrentPassword");
            b.AddAttribute(258, "type", "password");
            b.AddAttribute(259, "autocomplete", "current-password");
            b.AddAttribute(260, "value", _currentPassword);
            b.AddAttribute(261, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                _currentPassword = e.Value?.ToString() ?? "";
                _notify = null;
            }));
            b.CloseElement();
            b.CloseElement();
        }
        b.OpenElement(262, "div");
        b.AddAttribute(263, "class", "f");
        b.OpenElement(264, "label");
        b.AddAttribute(265, "for", "userPassword");
        b.AddContent(266, isNew ? "Password" : "New password");
        if (isNew)
            b.AddMarkupContent(267, "<span class=\"req\"> *</span>");
        b.CloseElement();
        b.AddMarkupContent(268, " ");
        b.OpenElement(269, "input");
        b.AddAttribute(270, "id", "userPassword");
        b.AddAttribute(271, "type", "password");
        b.AddAttribute(272, "autocomplete", "new-password");
        b.AddAttribute(273, "value", _newPassword);
        b.AddAttribute(274, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _newPassword = e.Value?.ToString() ?? "";
            // Only this password box marks the record Edited. The repeat and current-password
            // boxes just clear the message.
            _state = RecState.Edited;
            _notify = null;
            SyncDirty();
        }));
        b.CloseElement();
        b.AddMarkupContent(275, " ");
        b.OpenElement(276, "span");
        b.AddAttribute(277, "class", "hint");
        b.AddContent(278, isNew ? "At least 6 characters." : "Leave blank to keep the current one.");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(279, " ");
        b.OpenElement(280, "div");
        b.AddAttribute(281, "class", "f");
        b.AddMarkupContent(282, "<label for=\"userPasswordAgain\">Type it again</label> ");
        b.OpenElement(283, "input");
        b.AddAttribute(284, "id", "userPasswordAgain");
        b.AddAttribute(285, "type", "password");
        b.AddAttribute(286, "autocomplete", "new-password");
        b.AddAttribute(287, "value", _passwordAgain);
        // The repeat box stays disabled until a new password has been typed.
        b.AddAttribute(288, "disabled", _newPassword.Length == 0);
        b.AddAttribute(289, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _passwordAgain = e.Value?.ToString() ?? "";
            _notify = null;
        }));
        b.CloseElement();
        // The mismatch is shown only once both boxes hold text. A missing repeat is reported by
        // Save instead.
        if (PasswordsDiffer)
            b.AddMarkupContent(290, "<span class=\"hint bad\" role=\"alert\">Doesn't match.</span>");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // Quick PIN - only for a saved account
        if (!isNew)
        {
            b.OpenElement(291, "fieldset");
            b.AddAttribute(292, "class", "fset");
            b.AddAttribute(293, "disabled", locked);
            b.AddMarkupContent(294, "<legend class=\"fleg\">Quick PIN</legend> ");
            b.OpenElement(295, "div");
            b.AddAttribute(296, "class", "pinrow");
            b.OpenElement(297, "div");
            b.AddAttribute(298, "class", "f");
            b.OpenElement(299, "label");
            b.AddAttribute(300, "for", "userPin");
            b.AddContent(301, HasPin ? "New PIN" : "PIN");
            b.CloseElement();
            b.AddMarkupContent(302, " ");
            b.OpenElement(303, "input");
            b.AddAttribute(304, "id", "userPin");
            // Red only once four characters are typed and ValidateQuickPin refuses them.
            b.AddAttribute(305, "class", "pinbox " + (PinTooEasy ? "bad" : ""));
            b.AddAttribute(306, "type", "password");
            b.AddAttribute(307, "inputmode", "numeric");
            b.AddAttribute(308, "maxlength", "4");
            b.AddAttribute(309, "autocomplete", "off");
            b.AddAttribute(310, "value", _newPin);
            b.AddAttribute(311, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                _newPin = e.Value?.ToString() ?? "";
                _pinNote = null;
            }));
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(312, " ");
            b.OpenElement(313, "div");
            b.AddAttribute(314, "class", "f");
            b.AddMarkupContent(315, "<label for=\"userPinAgain\">Type it again</label> ");
            b.OpenElement(316, "input");
            b.AddAttribute(317, "id", "userPinAgain");
            b.AddAttribute(318, "class", "pinbox");
            b.AddAttribute(319, "type", "password");
            b.AddAttribute(320, "inputmode", "numeric");
            b.AddAttribute(321, "maxlength", "4");
            b.AddAttribute(322, "autocomplete", "off");
            b.AddAttribute(323, "value", _pinAgain);
            // The repeat box opens only for four characters that pass validation, so a refused PIN
            // cannot be confirmed.
            b.AddAttribute(324, "disabled", _newPin.Length != 4 || PinTooEasy);
            b.AddAttribute(325, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                _pinAgain = e.Value?.ToString() ?? "";
                _pinNote = null;
            }));
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(326, " ");
            b.OpenElement(327, "button");
            b.AddAttribute(328, "type", "button");
            b.AddAttribute(329, "class", "abtn");
            // Set PIN needs PinReady (four accepted characters, repeated exactly) and the same
            // save right as the form.
            b.AddAttribute(330, "disabled", !PinReady || !CanSave);
            b.AddAttribute(331, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetPin));
            b.AddContent(332, "Set PIN");
            b.CloseElement();
            if (HasPin)
            {
                b.OpenElement(333, "button");
                b.AddAttribute(334, "type", "button");
                b.AddAttribute(335, "class", "abtn");
                b.AddAttribute(336, "disabled", !CanSave);
                b.AddAttribute(337, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearPin));
                b.AddContent(338, "Remove PIN");
                b.CloseElement();
            }
            b.CloseElement();
            // One message at a time, in this order: too easy, mismatch, the last PIN result, then
            // the default hint.
            if (PinTooEasy)
            {
                b.OpenElement(339, "span");
                b.AddAttribute(340, "class", "hint bad");
                b.AddAttribute(341, "role", "alert");
                b.AddContent(342, _newPin);
                b.AddContent(343, " is too easy to guess. Choose another.");
                b.CloseElement();
            }
            else if (PinsDiffer)
            {
                b.AddMarkupContent(344, "<span class=\"hint bad\" role=\"alert\">Doesn't match.</span>");
            }
            else if (_pinNote is not null)
            {
                b.OpenElement(345, "span");
                b.AddAttribute(346, "class", "hint");
                b.AddAttribute(347, "role", "status");
                b.AddContent(348, _pinNote);
                b.CloseElement();
            }
            else
            {
                b.OpenElement(349, "span");
                b.AddAttribute(350, "class", "hint");
                b.AddContent(351, HasPin ? "A PIN is set." : "4 digits to sign in quickly on this PC.");
                b.CloseElement();
            }
            b.CloseElement();
        }

        // Can sign in
        b.OpenElement(352, "fieldset");
        b.AddAttribute(353, "class", "fset");
        b.AddAttribute(354, "disabled", locked);
        b.OpenElement(355, "div");
        b.AddAttribute(356, "class", "chkrow");
        b.OpenElement(357, "input");
        b.AddAttribute(358, "type", "checkbox");
        b.AddAttribute(359, "checked", editing.IsActive);
        b.AddAttribute(360, "disabled", IsOnlyAdministrator);
        // The checkbox change carries a bool value, which is cast straight into IsActive.
        b.AddAttribute(361, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Set(() => _editing!.IsActive = (bool)e.Value!); }));
        b.CloseElement();
        b.AddMarkupContent(362, " ");
        b.AddMarkupContent(363, "<label style=\"margin:0;font-weight:600\">Can sign in <span class=\"hint\">— untick to stop this login. Nothing is deleted.</span></label>");
        b.CloseElement();
        // The last-administrator note takes precedence, because its checkbox is disabled anyway.
        // Otherwise unticking your own login warns that you will be shut out.
        if (IsOnlyAdministrator)
        {
            b.OpenElement(364, "div");
            b.AddAttribute(365, "class", "hint");
            b.AddAttribute(366, "style", "margin-top:4px");
            b.AddContent(367, OnlyAdministratorReason);
            b.CloseElement();
        }
        else if (LocksSelfOut)
        {
            b.AddMarkupContent(368, "<div class=\"hint\" role=\"alert\" style=\"margin-top:4px;color:var(--danger);font-weight:600\">This is the login you are signed in with. Saving it inactive means you cannot sign in again. · इसी लॉगिन से आप साइन इन हैं — इसे बंद करने पर दोबारा साइन इन नहीं कर पाएंगे।</div>");
        }
        b.CloseElement();
    }

    // ---- view models -------------------------------------------------------

    /// <summary>The cloud person on screen, if they are still in the list.</summary>
    private CloudStaffSummary? CloudPerson
        => _cloud.FirstOrDefault(x => x.UserId == _cloudOpen);

    /// <summary>
    /// Returns the whole list when the query is blank, otherwise a new filtered list on each read.
    /// </summary>
    private List<CloudStaffSummary> CloudShown
        => string.IsNullOrWhiteSpace(_query) ? _cloud
            : _cloud.Where(x => x.DisplayName.Contains(_query, StringComparison.OrdinalIgnoreCase)
                || x.Username.Contains(_query, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Two letters per name. "Front Desk" gives FD, "admin" gives AD, "x" gives X, and a blank name
    /// gives ?. For three or more words, the first and last words are used. Math.Min keeps a
    /// one-letter word from overrunning the range.
    /// </summary>
    private static string Initials(string name)
    {
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length switch
        {
            0 => "?",
            1 => words[0][..Math.Min(2, words[0].Length)].ToUpperInvariant(),
            _ => char.ToUpperInvariant(words[0][0]) + "" + char.ToUpperInvariant(words[^1][0]),
        };
    }

    /// <summary>
    /// The people who sign in with Meltedex Cloud, listed beside the local ones. Only an account that
    /// may manage them sees them; the devices on the plan are read on the same pass.</summary>
    private async Task ReloadCloud()
    {
        // A never-linked shop does nothing and shows no note. A linked shop that is not signed in
        // gets a note and no network call.
        if (!_cloudLinked) return;
        if (!_cloudReady) { _cloudNote = "Sign in on Cloud Account to see the people who use the phone app."; StateHasChanged(); return; }
        _cloudNote = "Loading people who use the phone app…";
        // Renders the loading note before the awaits below, which can take a while.
        StateHasChanged();
        try
        {
            var access = await StaffAdmin.AccessAsync(CancellationToken.None);
            // MayManage is read only when the call succeeded. A failed check counts as no right,
            // and the list is emptied without a note.
            _cloudManage = access.Success && access.Value!.MayManage;
            if (!_cloudManage)
            {
                _cloudNote = null; _cloud = new();
                if (_cloudOpen is not null) { _cloudOpen = null; _view = View.Local; }
                StateHasChanged();
                return;
            }

            var places = await Devices.ListAsync(CancellationToken.None);
            // A failed device read clears _places, so the seats pill disappears instead of showing
            // stale counts.
            _places = places.Success ? places.Value! : null;
            var r = await StaffAdmin.ListAsync(CancellationToken.None);
            if (r.Success)
            {
                // Only active cloud staff are listed, sorted by display name.
                _cloud = r.Value!.Where(x => x.IsActive).OrderBy(x => x.DisplayName).ToList();
                _cloudNote = null;
            }
            else _cloudNote = "Could not reach Meltedex Cloud for the people who use the phone app.";
        }
        catch (Exception ex) { _cloudNote = "Could not reach Meltedex Cloud for the people who use the phone app."; UiErrorReporter.Report(ex, "Could not list cloud staff"); }
        // If the opened cloud person dropped out of the list, the pane goes back to the local
        // view.
        if (_cloudOpen is not null && CloudPerson is null) { _cloudOpen = null; _view = View.Local; }
        StateHasChanged();
    }

    /// <summary>
    /// Closes the local editor through GuardExit first. SetMode(List) also empties the password and
    /// PIN boxes.
    /// </summary>
    private void OpenCloud(Guid id)
        => GuardExit(() => { SetMode(FormMode.List); _cloudOpen = id; _view = View.Cloud; _addedNote = null; });

    /// <summary>
    /// Matches the new person by login, ignoring case. If the reloaded list does not contain them,
    /// the pane returns to the local view.
    /// </summary>
    private async Task OnCloudAdded((string Username, string Name) added)
    {
        await ReloadCloud();
        var row = _cloud.FirstOrDefault(x => string.Equals(x.Username, added.Username, StringComparison.OrdinalIgnoreCase));
        if (row is null) { _view = View.Local; return; }
        _cloudOpen = row.UserId; _view = View.Cloud; _addedNote = added.Name;
    }

    /// <summary>A people row is a real row: Enter or Space opens it, same as a click, and Tab
    /// reaches it like every other row.</summary>
    private static void RowKey(KeyboardEventArgs e, Action open)
    {
        // Key values for Enter and the space bar.
        if (e.Key is "Enter" or " ") open();
    }

    /// <summary>The form's apply-then-dirty convention. Operates on what is on screen - Save then
    /// acts on <c>_editing</c>.</summary>
    private void Set(Action apply) { apply(); _state = RecState.Edited; _notify = null; SyncDirty(); }
    /// <summary>
    /// Both overloads apply the value, mark the record Edited, clear the message and tell the host.
    /// The string form turns a null event value into "".
    /// </summary>
    private void Set(Action<string> apply, ChangeEventArgs e) { apply(e.Value?.ToString() ?? ""); _state = RecState.Edited; _notify = null; SyncDirty(); }

    /// <summary>Shell hook: whether anything is unsaved.</summary>
    private void SyncDirty() => Host?.SetDirty(_mode == FormMode.Form && _state == RecState.Edited);

    private void StartAdd()
    {
        // No right to add here is the most basic case, and it has nothing to do with whether a
        // Cloud people list is reachable: say that, rather than offering a choice the person
        // cannot act on.
        if (!Session.Can("Users", PermissionAction.Create)) { NewUser(); return; }
        // No cloud account: the single local form.
        if (!_cloudLinked) { AddHere(); return; }
        // With cloud people possible, the editor is closed and the Choose step asks where the new
        // person will sign in.
        GuardExit(() => { SetMode(FormMode.List); _view = View.Choose; });
    }

    /// <summary>"This computer only": the local form.</summary>
    private void AddHere() { _view = View.Local; NewUser(); }

    /// <summary>
    /// Compared ordinally, so case matters. An empty box on either side is not a mismatch here.
    /// </summary>
    private bool PasswordsDiffer
        => _newPassword.Length > 0 && _passwordAgain.Length > 0
            && !string.Equals(_newPassword, _passwordAgain, StringComparison.Ordinal);

    /// <summary>
    /// Only two complete four-character entries can differ.
    /// </summary>
    private bool PinsDiffer
        => _newPin.Length == 4 && _pinAgain.Length == 4 && _newPin != _pinAgain;

    /// <summary>A four-digit PIN is legal and says nothing, so it has to be judged for
    /// obviousness as well - and while the verdict says no, "Set PIN" stays off.</summary>
    private bool PinReady => _newPin.Length == 4 && !PinTooEasy && _pinAgain == _newPin;
    /// <summary>
    /// Shorter input is never flagged. Only a full four characters is sent to ValidateQuickPin.
    /// </summary>
    private bool PinTooEasy
        => _newPin.Length == 4 && !AuthService.ValidateQuickPin(_newPin).Success;

    /// <summary>
    /// Needs a saved account that is the signed-in user and a new password being typed. That is
    /// when the current-password box appears.
    /// </summary>
    private bool ChangingOwnPassword
        => _editing is { Id: not 0 } e && Session.CurrentUser?.Id == e.Id && _newPassword.Length > 0;

    /// <summary>
    /// Read from the clone. SetPin writes a non-empty value there and ClearPin nulls it, so the
    /// labels change without waiting for a reload.
    /// </summary>
    private bool HasPin => !string.IsNullOrEmpty(_editing?.QuickPinHash);

    private List<User> Filtered
    {
        get
        {
            // With no query this returns _all itself, so _cur then indexes _all directly.
            if (string.IsNullOrWhiteSpace(_query)) return _all;
            return _all.Where(u => u.Username.Contains(_query, StringComparison.OrdinalIgnoreCase)
                || u.FullName.Contains(_query, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }

    /// <summary>Role name by id.</summary>
    private string RoleName(int id) => _roles.FirstOrDefault(r => r.Id == id)?.Name ?? "";

    // ---- the predicates the save path enforces ------------------------------

    /// <summary>The id of the role named "Admin", 0 if there is none. Held so the predicates
    /// below stay readable and cannot disagree with each other.</summary>
    private int AdminRoleId => _roles.FirstOrDefault(r => r.Name == "Admin")?.Id ?? 0;

    /// <summary>The stored row for the account being edited - what is ON DISK, which is what the
    /// save path reads ("the user as it is stored"). Null for a new account.</summary>
    private User? Stored => _editing is { Id: not 0 } e
        ? _all.FirstOrDefault(u => u.Id == e.Id) : null;

    /// <summary>The last active administrator, so the administration cannot be taken away: its
    /// role and its sign-in are locked. Runs against what is stored, not against what the
    /// controls show.</summary>
    private bool IsOnlyAdministrator
    {
        get
        {
            // False for a new account, a stored row that is inactive or not an admin, or a system
            // with no Admin role.
            if (AdminRoleId == 0 || Stored is not { IsActive: true } s || s.RoleId != AdminRoleId) return false;
            // Counts active admins in the stored list. With two, unticking one is allowed; with
            // one, it is locked.
            return _all.Count(u => u.IsActive && u.RoleId == AdminRoleId) <= 1;
        }
    }

    private static string OnlyAdministratorReason =>
        "The only Administrator - add another one before turning this off."
        + " · इकलौता Administrator - बंद करने से पहले दूसरा बनाएँ।";

    /// <summary>Untick your own login and you cannot sign in again in this organisation.</summary>
    private bool LocksSelfOut => _editing is { Id: not 0 } e
        && Session.CurrentUser?.Id == e.Id && !e.IsActive;

    // ---- load --------------------------------------------------------------

    protected override void OnInitialized()
    {
        ReloadList();
        // The person signed in here is opened first. Anyone else starts with nothing opened.
        int me = Filtered.FindIndex(u => u.Id == Session.CurrentUser?.Id);
        if (me >= 0) { _cur = me; OpenCurrent(); }

        try
        {
            // If the status read throws, it is reported and both flags stay false, so the screen
            // acts as if no cloud is linked.
            var state = CloudAccounts.Status().State;
            _cloudLinked = state != Meltedex.Billing.Services.CloudConnectionState.NotLinked;
            // Only these two states count as signed in. Any other linked state shows the sign-in
            // note instead of fetching.
            _cloudReady = state is Meltedex.Billing.Services.CloudConnectionState.LinkedSessionReady
                or Meltedex.Billing.Services.CloudConnectionState.LinkedNotChecked;
        }
        catch (Exception ex) { UiErrorReporter.Report(ex, "Could not read the cloud account"); }
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Runs once, after the first paint, so the local list is visible before the cloud calls go
        // out.
        if (!first) return;
        await _root.FocusAsync();
        await ReloadCloud();
    }

    private void ReloadList()
    {
        // Clamps the cursor when the list shrinks. For example, with 5 rows and _cur at 4, a
        // reload to 3 rows moves it to 2, and an empty list gives 0.
        try { _all = Auth.ListUsers(); _roles = Auth.ListRoles(); if (_cur >= Filtered.Count) _cur = Math.Max(0, Filtered.Count - 1); }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load users"); }
    }

    // ---- editing -----------------------------------------------------------

    private void SetMode(FormMode m)
    {
        _mode = m;
        // Leaving the form drops the clone, the message and every typed secret. Entering Form
        // changes only the mode.
        if (m == FormMode.List) { _editing = null; _notify = null; ClearSecrets(); }
    }

    /// <summary>
    /// _pinNote survives this, so a PIN result stays on screen after the boxes are emptied.
    /// </summary>
    private void ClearSecrets()
    {
        _newPassword = ""; _passwordAgain = "";
        _currentPassword = "";
        _newPin = ""; _pinAgain = "";
    }

    private void OpenRow(int i)
    {
        // The guarded move reads _cur when it runs, which may be later, after the dialog.
        _cur = i;
        GuardExit(() => { _view = View.Local; OpenCurrent(); });
    }

    private void OpenCurrent()
    {
        if (_cur < 0 || _cur >= Filtered.Count) return;
        // The editor works on a copy, so typing never changes _all and the stored checks keep
        // reading saved values.
        _editing = Clone(Filtered[_cur]);
        ClearSecrets();
        _pinNote = null;
        _state = RecState.Clean;
        _notify = null;
        // Form mode is set after the fields are reset, then the host hears clean.
        SetMode(FormMode.Form);
        SyncDirty();
    }

    /// <summary>
    /// A new user needs the Create right and an existing one needs Update.
    /// </summary>
    private bool CanSave => _editing is not null
        && Session.Can("Users", _editing.Id == 0 ? PermissionAction.Create : PermissionAction.Edit);

    private void NewUser()
    {
        // Without the right to add, say so before the form is filled in, not only on save.
        if (!Session.Can("Users", PermissionAction.Create))
        {
            _notify = "You do not have permission to add users. · नया उपयोगकर्ता जोड़ने की अनुमति नहीं है।";
            return;
        }
        GuardExit(() =>
        {
            // Starts active, and its RoleId of 0 shows the placeholder, which Save will refuse.
            _editing = new User { IsActive = true };
            ClearSecrets();
            _state = RecState.Clean; _notify = null;
            SetMode(FormMode.Form);
            SyncDirty();
        });
    }

    /// <summary>
    /// The checks run in order: right, login, role, password pair. The first failure sets _notify
    /// and returns false, which also keeps a parked move from running.
    /// </summary>
    private bool Save()
    {
        if (_editing is null) return false;
        // The button a keystroke reaches is not the only door in - Ctrl+S comes here too.
        if (!CanSave)
        {
            _notify = "You do not have permission to save this user. · इस उपयोगकर्ता को सेव करने की अनुमति नहीं है।";
            return false;
        }
        if (string.IsNullOrWhiteSpace(_editing.Username)) { _notify = "Username is required."; return false; }
        if (_editing.RoleId == 0) { _notify = "Choose a role for this user."; return false; }

        // Say which step is missing, not only that the two boxes differ.
        if (_newPassword.Length > 0 && _passwordAgain != _newPassword)
        {
            // With a new password "abc123" and an empty repeat, the user is asked to type it
            // again. With a repeat of "abc124", they are told the two don't match.
            _notify = _passwordAgain.Length == 0
                ? "Type the new password again."
                : "The two passwords don't match.";
            return false;
        }

        try
        {
            // Replacing your own password needs the one you have; an administrator reset does not.
            var r = Auth.SaveUser(_editing, string.IsNullOrWhiteSpace(_newPassword) ? null : _newPassword,
                _currentPassword.Length > 0 ? _currentPassword : null);
            if (!r.Success) { _notify = r.Error; return false; }
            // On success the form stays open on the same object, now clean, and the list reloads
            // from storage.
            _state = RecState.Clean; _notify = null;
            ClearSecrets();
            SyncDirty();
            ReloadList();
            return true;
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not save"); return false; }
    }

    /// <summary>Set the account's four-digit PIN. Needs a saved account; the PIN boxes are
    /// emptied afterwards whatever the outcome.</summary>
    private void SetPin()
    {
        // Needs a saved account, the save right and a ready PIN. Otherwise it returns with no
        // message.
        if (_editing is not { Id: > 0 } || !CanSave || !PinReady) return;
        var r = Auth.SetQuickPin(_editing.Id, _newPin);
        // Both boxes are emptied before the result is checked, so a refused PIN must be typed
        // again.
        _newPin = ""; _pinAgain = "";
        if (!r.Success) { _pinNote = null; _notify = r.Error; return; }
        _editing.QuickPinHash = "set";
        _pinNote = "Quick PIN set. It works on this PC's login screen.";
        // Reloads so the stored row in _all carries the new PIN state.
        ReloadList();
    }

    private void ClearPin()
    {
        if (_editing is not { Id: > 0 } || !CanSave) return;
        var r = Auth.ClearQuickPin(_editing.Id);
        // On failure the error goes to _notify and the clone keeps its PIN value.
        if (!r.Success) { _notify = r.Error; return; }
        _editing.QuickPinHash = null;
        _pinNote = "Quick PIN removed.";
        ReloadList();
    }

    // ---- leaving -----------------------------------------------------------

    private void GuardExit(Action next)
    {
        // Runs at once when no form is open or nothing changed. Otherwise only one move is held,
        // and a later call replaces it.
        if (_mode != FormMode.Form || _state == RecState.Clean) { next(); return; }
        // Names the login when there is one, else "this user", for example for a new form with an
        // empty login.
        _confirm = $"Unsaved changes to {(string.IsNullOrEmpty(_editing?.Username) ? "this user" : _editing!.Username)}.";
        _confirmNext = next;
    }

    private void ConfirmKeep() { _confirm = null; _confirmNext = null; }
    private void ConfirmSave() { var next = _confirmNext; _confirm = null; _confirmNext = null; if (Save()) next?.Invoke(); }
    /// <summary>
    /// Marks the record clean before running the move, so the move is not guarded again and the
    /// host hears clean first.
    /// </summary>
    private void ConfirmDiscard() { var next = _confirmNext; _confirm = null; _confirmNext = null; _state = RecState.Clean; SyncDirty(); next?.Invoke(); }

    private static User Clone(User u) => new()
    {
        Id = u.Id, Username = u.Username, FullName = u.FullName,
        IsActive = u.IsActive, RoleId = u.RoleId, PasswordHash = u.PasswordHash,
        QuickPinHash = u.QuickPinHash,
    };

    // ---- theme toggle ------------------------------------------------------

    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    // ---- keyboard ----------------------------------------------------------

    /// <summary>The usual table nav plus the form's own keys: Ctrl+N new, Ctrl+S save, Ctrl+F find.</summary>
    private async Task OnKey(KeyboardEventArgs e)
    {
        // While the dialog is open, Escape means keep editing and every other key is ignored.
        if (_confirm is not null) { if (e.Key == "Escape") ConfirmKeep(); return; }
        // Ctrl+S and Ctrl+N work in every view. Save refuses with a message when no editor is
        // open.
        if (e.CtrlKey && (e.Key == "s" || e.Key == "S")) { Save(); return; }
        if (e.CtrlKey && (e.Key == "n" || e.Key == "N")) { StartAdd(); return; }
        // Outside the local view only Escape is handled: it goes back.
        if (_view != View.Local) { if (e.Key == "Escape") _view = View.Local; return; }
        // Ctrl+F: jump to the find box, handled before the list keys.
        if (e.CtrlKey && (e.Key == "f" || e.Key == "F"))
        {
            await JS.InvokeVoidAsync("dalrovioFocus", "findBox");
            return;
        }
        if (_mode == FormMode.List)
        {
            switch (e.Key)
            {
                // With 3 rows and _cur at 2, ArrowDown stays at 2. With no rows it sets -1, which
                // OpenCurrent's bounds check ignores.
                case "ArrowDown": _cur = Math.Min(Filtered.Count - 1, _cur + 1); break;
                case "ArrowUp": _cur = Math.Max(0, _cur - 1); break;
                case "Home": _cur = 0; break;
                case "End": _cur = Filtered.Count - 1; break;
                case "Enter": OpenCurrent(); break;
                // In the list, Escape clears the find box when it holds text.
                case "Escape": if (!string.IsNullOrEmpty(_query)) _query = ""; break;
            }
        }
        else if (e.Key == "Escape") GuardExit(() => SetMode(FormMode.List));
    }
}
