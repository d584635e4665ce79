/*
 * Renders the lock screen as a Blazor component and runs both unlock paths against the current
 * session. BuildRenderTree draws the firm header, a clock that a thread-pool timer refreshes, and
 * the user card with either four PIN boxes or a password field. A footer below the card holds a
 * switch-user button or a note. A PIN is checked as soon as four digits are in, and a password is
 * checked on the Unlock button or Enter. Either success records how the session was unlocked and
 * hands control back through Host.Unlock. The private fields are the only view state: each handler
 * changes them and then a render follows.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Forms;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// Implements IDisposable so the clock timer is stopped when the component is removed.
/// </summary>
public class LockScreen : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplies the name, username, firm, the PIN and only-this-user flags, and the Unlock and
    /// RequestSwitch callbacks. It must be set before the first render, because Initials and
    /// BuildRenderTree read it without a null check.
    /// </summary>
    [Parameter, EditorRequired] public LockBridge Host { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private AuthService Auth { get; set; } = null!;

    /// <summary>
    /// True shows the PIN boxes and false the password field. It starts from Host.HasPin and drops
    /// to false after a lockout or any PIN failure other than a wrong PIN.
    /// </summary>
    private bool _pinMode;
    /// <summary>
    /// Set once the PIN is locked out and never cleared here, so the Use PIN link stays hidden for
    /// the life of this component.
    /// </summary>
    private bool _pinLocked;
    /// <summary>
    /// Disables the inputs and the Unlock button while a check runs. UnlockWithPassword also tests
    /// it so that an Enter press cannot start a second check.
    /// </summary>
    private bool _busy;
    private bool _show;
    /// <summary>
    /// Adds the shake class to the PIN row for one animation run.
    /// </summary>
    private bool _shake;
    private string _pin = "";
    private string _password = "";
    /// <summary>
    /// Null hides the alert paragraph, and any other value is shown as the error.
    /// </summary>
    private string? _error;
    private DateTime _now = DateTime.Now;
    /// <summary>
    /// Created in OnInitialized and disposed in Dispose; its callback runs on a thread-pool thread.
    /// </summary>
    private System.Threading.Timer? _clock;

    private const string Styles = """
<style>
  html,body{background:#0e3f5e}
  .lk{position:fixed;inset:0;display:grid;grid-template-rows:auto 1fr auto auto;justify-items:center;
    background:linear-gradient(145deg,#123262,#0b6b65);
    color:#fff;font-family:var(--ui,"Segoe UI",system-ui,sans-serif);overflow:auto}
  .lk-top{justify-self:stretch;display:flex;align-items:center;gap:14px;padding:22px 28px}
  .lk-logo{height:34px;background:#fff;border-radius:9px;padding:4px 8px}
  .lk-firm{font-size:15px;font-weight:600;color:#c9d5f2}
  .lk-clock{align-self:end;text-align:center;margin-bottom:72px}
  .lk-time{font-size:64px;font-weight:300;letter-spacing:-1px;line-height:1;font-variant-numeric:tabular-nums}
  .lk-date{font-size:16px;color:#c9d5f2;margin-top:8px}
  .lk-card{width:min(360px,calc(100vw - 32px));background:#fff;color:#0f172a;border-radius:22px;padding:28px 28px 22px;
    display:flex;flex-direction:column;align-items:center;box-shadow:0 24px 60px #0008;animation:lk-in .35s cubic-bezier(.22,.8,.24,1)}
  @keyframes lk-in{from{opacity:0;transform:translateY(14px) scale(.98)}}
  .lk-ava{width:76px;height:76px;border-radius:50%;display:grid;place-items:center;font-size:28px;font-weight:800;color:#fff;
    background:linear-gradient(135deg,#123262,#0b6b65);margin-top:-66px;border:5px solid #fff;box-shadow:0 8px 20px #0003}
  .lk-name{margin:12px 0 2px;font-size:21px;font-weight:800;text-align:center}
  .lk-sub{margin:0 0 18px;font-size:13px;color:#64748b}
  .lk-label{align-self:stretch;font-size:12.5px;font-weight:700;color:#475569;margin-bottom:8px;text-align:center}
  .lk-pin{position:relative;display:flex;gap:14px;justify-content:center;padding:6px 0 4px;cursor:text}
  .lk-dot{width:46px;height:54px;border-radius:12px;border:2px solid #cbd5e1;background:#f8fafc;display:grid;place-items:center;transition:border-color .15s,background .15s}
  .lk-dot.next{border-color:#3b82f6;box-shadow:0 0 0 4px #3b82f622}
  .lk-dot.on::after{content:"";width:14px;height:14px;border-radius:50%;background:#0f172a}
  .lk-pin-input{position:absolute;inset:0;opacity:0;border:0;width:100%;height:100%;cursor:text}
  .lk-pin.shake{animation:lk-shake .35s}
  @keyframes lk-shake{20%,60%{transform:translateX(-8px)}40%,80%{transform:translateX(8px)}}
  .lk-pass{align-self:stretch;display:flex;border:2px solid #cbd5e1;border-radius:12px;overflow:hidden}
  .lk-pass:focus-within{border-color:#3b82f6;box-shadow:0 0 0 4px #3b82f622}
  .lk-pass input{flex:1;border:0;padding:12px 14px;font:inherit;font-size:16px;outline:none;min-width:0}
  .lk-eye{border:0;background:#f1f5f9;color:#334155;font-weight:600;font-size:13px;font-family:inherit;padding:0 14px;cursor:pointer}
  .lk-go{align-self:stretch;margin-top:14px;height:46px;border:0;border-radius:12px;background:var(--ok,#15803d);color:#fff;font-weight:700;font-size:15px;font-family:inherit;cursor:pointer}
  .lk-go:disabled{opacity:.5;cursor:default}
  .lk-error{margin:12px 0 0;color:#b91c1c;font-size:13px;font-weight:600;text-align:center}
  .lk-link{margin-top:14px;border:0;background:none;color:#0b57d0;font-weight:600;font-size:13.5px;font-family:inherit;cursor:pointer}
  .lk-foot{padding:26px 0 34px}
  .lk-switch{display:inline-flex;align-items:center;gap:8px;border:1px solid #ffffff40;background:#ffffff14;color:#fff;
    border-radius:999px;padding:9px 18px;font-weight:600;font-size:14px;font-family:inherit;cursor:pointer}
  .lk-switch:hover{background:#ffffff26}
  .lk-switch svg{width:16px;height:16px;fill:none;stroke:currentColor;stroke-width:2;stroke-linecap:round;stroke-linejoin:round}
  .lk-note{font-size:13.5px;color:#c9d5f2}
  .lk button:focus-visible{outline:2px solid #93c5fd;outline-offset:2px}
  @media (prefers-reduced-motion:reduce){.lk-card,.lk-pin.shake{animation:none}}
</style>
""";

    /// <summary>Initials of the first and last name, or the first two letters of a single name.</summary>
    private string Initials
    {
        get
        {
            // Empty entries are removed, so extra spaces don't count. "Sam  van Lee" gives three
            // parts and the initials "SL", "jo" gives "JO", "X" gives "X", and a blank name gives
            // "?".
            var parts = Host.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length switch
            {
                0 => "?",
                1 => parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant(),
                _ => char.ToUpperInvariant(parts[0][0]) + "" + char.ToUpperInvariant(parts[^1][0]),
            };
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per call site so the renderer can diff one render against the
        // next; the PIN boxes reuse 40 and 41 on every pass of the loop.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "lk");
        builder.AddAttribute(2, "data-view-scale", "off");
        // Handling keydown on the root catches Enter as it bubbles up from any input inside, which
        // is how the password field submits without a form.
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));

        builder.OpenElement(4, "header");
        builder.AddAttribute(5, "class", "lk-top");
        builder.AddMarkupContent(6, "<img src=\"meltedex-logo.png\" alt=\"Meltedex\" class=\"lk-logo\">\r\n    ");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "lk-firm");
        builder.AddContent(9, Host.Firm);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(10, "\r\n\r\n  ");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "lk-clock");
        builder.AddAttribute(13, "aria-hidden", "true");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "lk-time");
        // The "h:mm" format gives a 12-hour time with no AM/PM marker, formatted in the current
        // culture.
        builder.AddContent(16, _now.ToString("h:mm"));
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n    ");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "lk-date");
        builder.AddContent(20, _now.ToString("dddd, d MMMM"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n\r\n  ");

        builder.OpenElement(22, "main");
        builder.AddAttribute(23, "class", "lk-card");
        builder.AddAttribute(24, "role", "dialog");
        builder.AddAttribute(25, "aria-label", "Meltedex is locked");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "lk-ava");
        builder.AddAttribute(28, "aria-hidden", "true");
        builder.AddContent(29, Initials);
        builder.CloseElement();
        builder.AddMarkupContent(30, "\r\n    ");
        builder.OpenElement(31, "h1");
        builder.AddAttribute(32, "class", "lk-name");
        builder.AddContent(33, Host.Name);
        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n    ");
        builder.AddMarkupContent(35, "<p class=\"lk-sub\">🔒 Locked</p>");

        if (_pinMode)
        {
            builder.AddMarkupContent(36, "<label class=\"lk-label\" for=\"lockPin\">Enter your PIN</label>\r\n      ");
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "lk-pin " + (_shake ? "shake" : ""));
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FocusPin));
            // Draws one box per PIN digit. Boxes before _pin.Length get "on" (a filled dot) and
            // the box at _pin.Length gets "next" (the highlight). With two digits typed, boxes 0
            // and 1 are on, box 2 is next and box 3 is plain; with four digits no box is next.
            for (int i = 0; i < 4; i++)
            {
                bool filled = i < _pin.Length;
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "class", "lk-dot " + (filled ? "on" : "") + " " + (i == _pin.Length ? "next" : ""));
                builder.CloseElement();
            }
            // The real input is transparent and stretched over the boxes, so a click lands on it.
            // Its value comes from _pin, which PinTyped empties after each check.
            builder.OpenElement(42, "input");
            builder.AddAttribute(43, "id", "lockPin");
            builder.AddAttribute(44, "class", "lk-pin-input");
            builder.AddAttribute(45, "type", "password");
            builder.AddAttribute(46, "inputmode", "numeric");
            builder.AddAttribute(47, "maxlength", "4");
            builder.AddAttribute(48, "autocomplete", "off");
            builder.AddAttribute(49, "value", _pin);
            builder.AddAttribute(50, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, PinTyped));
            builder.AddAttribute(51, "disabled", _busy);
            builder.AddAttribute(52, "aria-label", "PIN");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(53, "<label class=\"lk-label\" for=\"lockPassword\">Password</label>\r\n      ");
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "lk-pass");
            builder.OpenElement(56, "input");
            builder.AddAttribute(57, "id", "lockPassword");
            builder.AddAttribute(58, "type", _show ? "text" : "password");
            builder.AddAttribute(59, "autocomplete", "current-password");
            builder.AddAttribute(60, "disabled", _busy);
            // CreateBinder together with SetUpdatesAttributeName makes this a two-way binding on
            // the input event. _password therefore updates on every keystroke, and the Unlock
            // button's disabled state follows it.
            builder.AddAttribute(61, "value", BindConverter.FormatValue(_password));
            builder.AddAttribute(62, "oninput",
                EventCallback.Factory.CreateBinder(this, value => _password = value, _password));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(63, "\r\n        ");
            builder.OpenElement(64, "button");
            builder.AddAttribute(65, "type", "button");
            builder.AddAttribute(66, "class", "lk-eye");
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _show = !_show; }));
            builder.AddContent(68, _show ? "Hide" : "Show");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(69, "\r\n      ");
            builder.OpenElement(70, "button");
            builder.AddAttribute(71, "class", "lk-go");
            builder.AddAttribute(72, "id", "lockUnlock");
            // UnlockWithPassword repeats this test, because Enter reaches that method without
            // going through the button.
            builder.AddAttribute(73, "disabled", _busy || _password.Length == 0);
            builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UnlockWithPassword));
            builder.AddContent(75, "Unlock");
            builder.CloseElement();
        }

        if (_error != null)
        {
            builder.OpenElement(76, "p");
            builder.AddAttribute(77, "class", "lk-error");
            builder.AddAttribute(78, "role", "alert");
            builder.AddContent(79, _error);
            builder.CloseElement();
        }

        // The mode link appears only when a PIN exists and has not been locked out, so after a
        // lockout the password field is the only way in.
        if (Host.HasPin && !_pinLocked)
        {
            builder.OpenElement(80, "button");
            builder.AddAttribute(81, "type", "button");
            builder.AddAttribute(82, "class", "lk-link");
            builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePin));
            builder.AddContent(84, _pinMode ? "Use password instead" : "Use PIN instead");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(85, "\r\n\r\n  ");

        builder.OpenElement(86, "footer");
        builder.AddAttribute(87, "class", "lk-foot");
        // When Host.OnlyThem is set, a note replaces the switch-user button, so no other user is
        // offered the screen.
        if (Host.OnlyThem)
        {
            builder.OpenElement(88, "span");
            builder.AddAttribute(89, "class", "lk-note");
            builder.AddContent(90, "Unsaved work is open, so only ");
            builder.AddContent(91, Host.Name);
            builder.AddContent(92, " can unlock.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(93, "button");
            builder.AddAttribute(94, "type", "button");
            builder.AddAttribute(95, "class", "lk-switch");
            builder.AddAttribute(96, "id", "lockSwitch");
            // Hands the switch to the host; no state of this component changes here.
            builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Host.RequestSwitch(); }));
            builder.AddMarkupContent(98, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M4 8h14l-4-4M20 16H6l4 4\"></path></svg>\r\n        Switch user\r\n      ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(99, "\r\n\r\n");
        // The stylesheet is emitted last, as raw markup inside the component, so it is rendered
        // together with the lock screen.
        builder.AddMarkupContent(100, Styles);
    }

    protected override void OnInitialized()
    {
        // A user with a PIN starts in PIN mode. The timer fires on a thread-pool thread, so
        // InvokeAsync moves the update onto the renderer. The first due time ignores milliseconds:
        // at 10:15:45.9 it waits 15 s and fires at 10:16:00.9, just after the minute turns, and
        // then fires every minute.
        _pinMode = Host.HasPin;
        // One-minute clock; it counts down to the next minute so it's right on screen.
        _clock = new System.Threading.Timer(_ => InvokeAsync(() => { _now = DateTime.Now; StateHasChanged(); }),
            null, TimeSpan.FromSeconds(60 - DateTime.Now.Second), TimeSpan.FromMinutes(1));
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Focus waits for the first render, when an input with the target id exists in the page.
        if (first) await FocusInput();
    }

    private async Task FocusInput()
    {
        // Picks the id of whichever input the current mode renders.
        try { await JS.InvokeVoidAsync("dalrovioFocus", _pinMode ? "lockPin" : "lockPassword"); }
        catch (JSException) { }   // the lock may come down mid-focus
    }

    /// <summary>
    /// A click anywhere on the PIN row puts focus back on the transparent input.
    /// </summary>
    private Task FocusPin() => FocusInput();

    private async Task PinTyped(ChangeEventArgs e)
    {
        // Keeps only digits, at most four, so a typed "12a34" becomes "1234".
        var digits = new string((e.Value?.ToString() ?? "").Where(char.IsDigit).Take(4).ToArray());
        _pin = digits;
        // Any typing clears the last error, before the length check runs.
        _error = null;
        if (_pin.Length < 4) return;            // keep collecting
        _busy = true;
        // Requests a render with the input disabled before the check runs.
        StateHasChanged();
        var result = Auth.LoginWithPin(Host.Username, _pin);
        // The PIN is cleared before the outcome is examined, so every result leaves the boxes
        // empty.
        _pin = "";
        _busy = false;
        switch (result.Outcome)
        {
            // A PIN success counts only when it signs in the same user as the current session; Ok
            // for another account falls through to the default case.
            case AuthService.QuickPinOutcome.SignedIn when result.User?.Id == Session.CurrentUser?.Id:
                Session.SignedInWithPin = true;
                Host.Unlock();                  // the host takes the screen back down
                return;
            case AuthService.QuickPinOutcome.Wrong:
                // AttemptsLeft picks the wording: 1 gives "1 try left" and 3 gives "3 tries left".
                _error = result.AttemptsLeft == 1
                    ? "Wrong PIN. 1 try left."
                    : $"Wrong PIN. {result.AttemptsLeft} tries left.";
                await Shake();
                break;
            case AuthService.QuickPinOutcome.Locked:
                _error = "PIN locked after 5 wrong tries. Use your password.";
                // After a lockout the screen moves to the password field, and _pinLocked hides the
                // way back.
                _pinLocked = true;
                _pinMode = false;
                break;
            // Any other outcome, including Ok for a different user, sends the user to the password
            // field without locking the PIN.
            default:
                _error = "Use your password.";
                _pinMode = false;
                break;
        }
        StateHasChanged();
        // Yielding lets the new input render before FocusInput looks it up by id.
        await Task.Yield();
        // Focus follows the mode as it now stands, so after a fall-back it targets the password
        // field.
        await FocusInput();
    }

    /// <summary>Checks the typed password against the signed-in account.</summary>
    private async Task UnlockWithPassword()
    {
        // Guards the Enter path, which bypasses the button's disabled state.
        if (_busy || _password.Length == 0) return;
        _busy = true;
        // With no current user, the check is made against id 0.
        var ok = Auth.VerifyPassword(Session.CurrentUser?.Id ?? 0, _password);
        // The typed password is cleared whatever the result.
        _password = "";
        _busy = false;
        if (ok)
        {
            // Records that this unlock used the password, replacing any earlier PIN sign-in flag.
            Session.SignedInWithPin = false;
            Host.Unlock();
            return;
        }
        _error = "That password is not right.";
        await Shake();
        await FocusInput();
    }

    private async Task Shake()
    {
        // The 360 ms wait outlasts the 0.35 s animation. Clearing the flag afterwards lets the
        // next failure replay the animation, and a later render removes the class.
        _shake = true;
        StateHasChanged();
        await Task.Delay(360);
        _shake = false;
    }

    private async Task TogglePin()
    {
        // Switching modes drops both entries and any error, so nothing typed carries over.
        _pinMode = !_pinMode;
        _error = null;
        _pin = "";
        _password = "";
        StateHasChanged();
        // Yielding lets the new input render before FocusInput looks it up by id.
        await Task.Yield();
        await FocusInput();
    }

    private async Task OnKey(KeyboardEventArgs e)
    {
        // Enter submits the password field (the PIN submits itself on 4 digits).
        if (e.Key == "Enter" && !_pinMode) await UnlockWithPassword();
    }

    /// <summary>
    /// Stops the clock so its callback no longer updates a removed component.
    /// </summary>
    public void Dispose() => _clock?.Dispose();
}
