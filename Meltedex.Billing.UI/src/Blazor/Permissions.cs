/*
 * Renders and edits a grid of permissions for each role and work area, building the markup by hand
 * in BuildRenderTree. OnInitialized lists the roles and picks a starting one. LoadRole turns that
 * role's stored grants into one Row per known module key, and the checkbox handlers edit those Row
 * objects in place and call MarkDirty. Save copies the rows into RolePermission objects and passes
 * them to AuthService in one call. The rows and the Admin lock both depend on _roleId, so LoadRole
 * must run after every change to it.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

public class Permissions : ComponentBase
{
    [Parameter] public BlazorHostBridge? Host { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private AuthService Auth { get; set; } = null!;

    private ElementReference _root;
    private List<Role> _roles = new();
    /// <summary>
    /// Stays 0 when no roles load; then no role matches and IsAdmin is false.
    /// </summary>
    private int _roleId;          // combo value = Role.Id — the data key
    private int _roleSelectKey;
    /// <summary>
    /// Set by any checkbox change and cleared only by LoadRole or a successful Save; it gates the
    /// role-switch confirm and the Unsaved chip.
    /// </summary>
    private bool _dirty;
    private string? _notify;
    private string? _okMsg;

    /// <summary>
    /// Editable copy of one module's four flags; the handlers write straight into these fields, so
    /// the grid state lives here until Save.
    /// </summary>
    private sealed class Row
    {
        public string ModuleKey = "";
        public bool CanView, CanCreate, CanEdit, CanDelete;
    }
    private readonly List<Row> _rows = new();

    /// <summary>
    /// Matches on the exact role name, not the Id; an unmatched _roleId yields null and counts as
    /// not Admin.
    /// </summary>
    private bool IsAdmin => _roles.FirstOrDefault(r => r.Id == _roleId)?.Name == "Admin";

    // 1-switch modules: one checkbox sets all four columns; the module's own
    // action decides which column the checkbox reads back.
    private static bool Allowed(Row row) => AuthService.OneSwitchModules[row.ModuleKey] switch
    {
        PermissionAction.View => row.CanView,
        PermissionAction.Create => row.CanCreate,
        PermissionAction.Edit => row.CanEdit,
        _ => row.CanDelete,
    };
    /// <summary>
    /// Writing all four flags keeps a one-switch row consistent whichever action Allowed reads. For
    /// example, a stored View module with CanView true and CanEdit false shows ticked, and
    /// unticking clears all four. Allowed indexes OneSwitchModules directly, so it is only called
    /// for keys that map contains.
    /// </summary>
    private static void SetAllowed(Row row, bool allowed)
        => row.CanView = row.CanCreate = row.CanEdit = row.CanDelete = allowed;
    /// <summary>
    /// Clearing _notify drops a stale error on the first new edit; the bridge call is skipped when
    /// Host is null.
    /// </summary>
    private void MarkDirty() { _dirty = true; _notify = null; _okMsg = null; Host?.SetDirty(true); }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "app stmtapp permissionsapp");
        // tabindex makes the root div focusable so it receives the keydown that drives Ctrl+S.
        b.AddAttribute(2, "tabindex", "0");
        b.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        b.AddElementReferenceCapture(4, r => _root = r);

        // Title bar
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "bar");
        b.AddMarkupContent(7, "<h1>Permissions <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">कौन क्या कर सकता है</span></h1>");
        // Hidden for Admin, whose grid cannot be edited.
        if (_dirty && !IsAdmin)
            b.AddMarkupContent(8, "<span class=\"chip dirty\">● Unsaved</span>");
        b.AddMarkupContent(9, "<span class=\"sp\"></span>");
        b.OpenElement(10, "button");
        b.AddAttribute(11, "class", "tbtn");
        b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        b.AddMarkupContent(13, "◐");
        b.CloseElement();
        b.CloseElement();

        // Role picker
        b.OpenElement(15, "div");
        b.AddAttribute(16, "class", "filters");
        b.OpenElement(17, "div");
        b.AddAttribute(18, "class", "fbox");
        b.AddMarkupContent(19, "<span class=\"lbl\">Role</span>");
        b.OpenElement(20, "select");
        b.SetKey(_roleSelectKey);
        b.AddAttribute(21, "id", "permissionRole");
        // Shows _roleId but is not two-way bound; ChangeRole decides whether the new value is
        // taken.
        b.AddAttribute(22, "value", _roleId);
        b.AddAttribute(23, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeRole));
        foreach (Role role in _roles)
        {
            b.OpenElement(24, "option");
            b.AddAttribute(25, "value", role.Id);
            b.AddContent(26, role.Name);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        if (IsAdmin)
            b.AddMarkupContent(27, "<span class=\"chip\">Admin always has full rights — read-only</span>");
        b.CloseElement();

        if (_notify != null)
        {
            b.OpenElement(28, "div");
            b.AddAttribute(29, "class", "notify");
            b.AddContent(30, _notify);
            b.CloseElement();
        }
        if (_okMsg != null)
        {
            b.OpenElement(31, "div");
            b.AddAttribute(32, "class", "notify");
            b.AddAttribute(33, "style", "background:var(--ok)");
            b.AddContent(34, _okMsg);
            b.CloseElement();
        }

        // Permission matrix
        b.OpenElement(35, "div");
        b.AddAttribute(36, "class", "wrap");
        b.OpenElement(37, "table");
        b.AddMarkupContent(38, "<thead><tr><th class=\"l\">Work area <span class=\"hi\">काम का भाग</span></th>"
            + "<th>View <span class=\"hi\">देखें</span></th>"
            + "<th>Add new <span class=\"hi\">नया बनाएँ</span></th>"
            + "<th>Make changes <span class=\"hi\">बदलें</span></th>"
            + "<th>Cancel / remove <span class=\"hi\">रद्द / हटाएँ</span></th></tr></thead>");
        b.OpenElement(39, "tbody");
        foreach (Row row in _rows)
        {
            string label = Labels.PermissionModule(row.ModuleKey);
            b.OpenElement(40, "tr");
            b.OpenElement(41, "td");
            b.AddAttribute(42, "class", "l");
            b.AddAttribute(43, "title", label);
            b.OpenElement(44, "span");
            b.AddAttribute(45, "class", "party");
            b.AddContent(46, label);
            b.CloseElement();
            b.CloseElement();

            // A one-switch module gets one checkbox spanning all four action columns.
            if (AuthService.OneSwitchModules.ContainsKey(row.ModuleKey))
            {
                b.OpenElement(47, "td");
                b.AddAttribute(48, "colspan", "4");
                b.AddAttribute(49, "class", "oneswitch");
                b.OpenElement(50, "label");
                b.OpenElement(51, "input");
                b.AddAttribute(52, "data-module", row.ModuleKey);
                b.AddAttribute(53, "data-action", "Allowed");
                b.AddAttribute(54, "type", "checkbox");
                b.AddAttribute(55, "checked", Allowed(row));
                // Disabled for Admin so its forced all-true values cannot change.
                b.AddAttribute(56, "disabled", IsAdmin);
                b.AddAttribute(57, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    // A checkbox change event carries a bool, read here as the new ticked state.
                    SetAllowed(row, (bool)e.Value!);
                    MarkDirty();
                }));
                b.CloseElement();
                b.AddContent(58, " Allowed");
                b.CloseElement();
                b.CloseElement();
            }
            else
            {
                // Each setter lambda captures this row, so a change writes only its own flag.
                CheckCell(b, row, "View", row.CanView, v => row.CanView = v);
                CheckCell(b, row, "Create", row.CanCreate, v => row.CanCreate = v);
                CheckCell(b, row, "Edit", row.CanEdit, v => row.CanEdit = v);
                CheckCell(b, row, "Delete", row.CanDelete, v => row.CanDelete = v);
            }
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // Key bar
        b.OpenElement(95, "div");
        b.AddAttribute(96, "class", "keys");
        b.OpenElement(97, "button");
        b.AddAttribute(98, "id", "permissionSave");
        b.AddAttribute(99, "class", "hot primary");
        b.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        // Save repeats the Users check because Ctrl+S does not go through this button.
        b.AddAttribute(101, "disabled", IsAdmin || !Session.Can("Users", PermissionAction.Edit));
        b.AddMarkupContent(102, "<span>💾</span> Save ");
        b.AddMarkupContent(103, "<kbd>Ctrl+S</kbd>");
        b.CloseElement();
        b.AddMarkupContent(104, "<span class=\"sp\"></span>");
        b.AddMarkupContent(105, "<span class=\"chip\">Applies at next login</span>");
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>One checkbox cell of the matrix for a single action.</summary>
    private void CheckCell(RenderTreeBuilder b, Row row, string action, bool on, Action<bool> set)
    {
        b.OpenElement(59, "td");
        b.OpenElement(60, "input");
        b.AddAttribute(61, "data-module", row.ModuleKey);
        b.AddAttribute(62, "data-action", action);
        b.AddAttribute(63, "type", "checkbox");
        b.AddAttribute(64, "checked", on);
        b.AddAttribute(65, "disabled", IsAdmin);
        // The setter runs before MarkDirty, so the row already holds the new value when the
        // component re-renders after the event.
        b.AddAttribute(66, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            set((bool)e.Value!);
            MarkDirty();
        }));
        b.CloseElement();
        b.CloseElement();
    }

    protected override void OnInitialized()
    {
        try
        {
            // If this throws, _roles stays empty, _roleId stays 0, LoadRole never runs and only
            // the error banner shows.
            _roles = Auth.ListRoles();
            // Coming from Users with a role that has none, the first Role is the
            // Admin one — and opening its full-green read-only grid reads as a
            // frozen "Loading…". Open on a policy role instead (its grid edits).
            _roleId = (_roles.FirstOrDefault(r => r.Name != "Admin")
                       ?? _roles.FirstOrDefault())?.Id ?? 0;
            // Must follow the _roleId assignment, since the Admin check inside LoadRole reads it.
            LoadRole();
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load roles"); }
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Focusing the root on first render lets Ctrl+S work without a click.
        if (first) await _root.FocusAsync();
    }

    /// <summary>Fill the matrix from the selected role's DB rows (empty until
    /// saved).</summary>
    private void LoadRole()
    {
        // Clearing first means a failed load leaves an empty grid, not the previous role's rows.
        _rows.Clear();
        _dirty = false;
        _notify = null;
        _okMsg = null;
        Host?.SetDirty(false);    // a mid-page switch must not strand Back's "unsaved" gate
        try
        {
            // ToDictionary throws on two stored rows with the same ModuleKey; the catch reports it
            // like any load failure.
            var fromDb = Auth.GetPermissions(_roleId).ToDictionary(p => p.ModuleKey);
            bool admin = IsAdmin;   // Admin's matrix is all checked + disabled
            // The known module list drives the grid: a module with no stored row shows all false,
            // and a stored key not in the list is dropped.
            foreach (string key in AuthService.ModuleKeys)
            {
                fromDb.TryGetValue(key, out RolePermission? p);
                _rows.Add(new Row
                {
                    ModuleKey = key,
                    CanView = admin || (p?.CanView ?? false),
                    CanCreate = admin || (p?.CanCreate ?? false),
                    CanEdit = admin || (p?.CanEdit ?? false),
                    CanDelete = admin || (p?.CanDelete ?? false),
                });
            }
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load permissions"); }
    }

    /// <summary>Switching roles with unsaved matrix edits asks first.</summary>
    private async Task ChangeRole(ChangeEventArgs e)
    {
        // Option values are role Ids written in BuildRenderTree, so the parse gets an integer.
        int next = int.Parse(e.Value!.ToString()!);
        // Re-picking the shown role does nothing, so no edits are thrown away.
        if (next == _roleId) return;
        if (_dirty && !await JS.InvokeAsync<bool>("confirm",
                new object[] { "Discard unsaved permission changes and open another role?\nबिना सेव किए बदलाव हटाकर दूसरी भूमिका खोलें?" }))
        { _roleSelectKey++; StateHasChanged(); return; }   // re-render — Blazor already applied the new value to the select
        _roleId = next;
        LoadRole();
    }

    /// <summary>Save → one transaction replacing the role's rows. "Applies at
    /// next login" because the session grants are a login-time snapshot.</summary>
    private void Save()
    {
        if (IsAdmin) return;   // every control is disabled; defensive only
        if (!Session.Can("Users", PermissionAction.Edit))
        {
            _notify = "You do not have permission to change permissions. · अनुमति बदलने की इजाज़त नहीं है।";
            return;
        }
        try
        {
            // Every row is sent, changed or not, so the saved set covers every module in the grid.
            List<RolePermission> rows = _rows.Select(r => new RolePermission
            {
                ModuleKey = r.ModuleKey, CanView = r.CanView, CanCreate = r.CanCreate, CanEdit = r.CanEdit, CanDelete = r.CanDelete,
            }).ToList();

            Result result = Auth.SavePermissions(_roleId, rows);
            // On failure _dirty stays set, so the edits remain and can be saved again.
            if (!result.Success) { _notify = result.Error; return; }
            _dirty = false;
            _notify = null;
            Host?.SetDirty(false);
            _okMsg = "Permissions saved. They apply at next login.";
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not save"); }
    }

    /// <summary>
    /// Calls a page-level script function; no component state changes.
    /// </summary>
    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    private void OnKey(KeyboardEventArgs e)
    {
        // Both letter cases are accepted so Shift or Caps Lock still saves.
        if (e.CtrlKey && e.Key is "s" or "S" && !IsAdmin) Save();
    }
}
