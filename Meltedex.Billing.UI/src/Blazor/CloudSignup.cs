/*
 * Builds a sign-up flow by hand with RenderTreeBuilder: a mobile number screen, a six-box SMS code
 * screen, a shop details form and a waiting screen, with a support screen for any other step.
 * Every server call goes through RunAsync, which sets the busy flag, awaits one NativeSignupClient
 * call and moves the page only when the returned step differs from the client's step before the
 * call. Moving to SigningUp starts a poll that asks for status every three seconds. Moving to
 * Reconciling wipes the password fields and hands the phone, password and GST answer to the host's
 * Completed callback. Focus requests wait in _focus until the next render has finished, and a
 * one-second timer re-renders the code screen so the resend countdown moves.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// Holds all form state in private fields and reads everything external through Host, so Host must
/// be set before OnInitialized runs; Dispose stops the poll and the timer and blanks the secrets.
/// </summary>
public class CloudSignup : ComponentBase, IDisposable
{
    /// <summary>
    /// Inputs and callbacks the host app supplies. The callbacks default to no-ops, so a callback
    /// left unset does nothing when called. When EvaluationStep is set, the page opens on that step
    /// with sample values and Verify never calls the server.
    /// </summary>
    public sealed class SignupHost
    {
        public required NativeSignupClient Client { get; init; }
        public NativeSignupStep? EvaluationStep { get; init; }
        /// <summary>
        /// Read only when the page opens in evaluation on BusinessProfile: "Regular" and
        /// "Composition" answer the GSTIN question with yes, "None" answers no, and any other value
        /// leaves the question unanswered.
        /// </summary>
        public string EvaluationGst { get; init; }
        /// <summary>
        /// Used only in the code screen header, after the fixed "+91 " prefix; it trims the number
        /// and does nothing else.
        /// </summary>
        public string ShownPhone(string phone) => phone.Trim();
        /// <summary>
        /// Shown in the side panel on every step except BusinessProfile, as "&lt;n&gt; days free,
        /// no card".
        /// </summary>
        public int TrialDays { get; init; } = 30;
        public Action<string> OpenUrl { get; init; } = _ => { };
        /// <summary>
        /// Receives Client.Phone, the plain password and the GST answer built in CreateAccount.
        /// Move calls it when the flow reaches Reconciling, after the page's own copies of the
        /// password are blanked.
        /// </summary>
        public Action<string, string, CompleteBillingSetupRequest> Completed { get; init; } = (_, _, _) => { };
        public Action Cancel { get; init; } = () => { };
    }

    [Parameter]
    [EditorRequired]
    public SignupHost Host { get; set; }

    private NativeSignupClient Client => Host.Client;

    // The step the page is on.
    private NativeSignupStep _step;
    private string _phone = "";
    /// <summary>
    /// One slot per SMS code box. CodeInput keeps each slot either empty or a single digit, and the
    /// code counts as complete once no slot is empty.
    /// </summary>
    private readonly string[] _digits = ["", "", "", "", "", ""];
    private ElementReference _phoneBox;
    /// <summary>
    /// Filled by element reference capture while the code screen renders; OnAfterRenderAsync looks
    /// up a box here by the index that follows "code" in _focus.
    /// </summary>
    private readonly ElementReference[] _codeBoxes = new ElementReference[6];
    private ElementReference _ownerBox;

    private string _owner = "";
    private string _shop = "";
    /// <summary>
    /// Stays null until a type is picked. DetailsProblem refuses a null type, which lets
    /// CreateAccount cast its value to int.
    /// </summary>
    private BusinessType? _type;
    /// <summary>
    /// Three states: null means unanswered and shows an empty cell, true shows GST type and GSTIN,
    /// and false shows the State select.
    /// </summary>
    private bool? _hasGstin;
    /// <summary>
    /// Has meaning only when _hasGstin is true. Null means neither Regular nor Composition is
    /// picked yet, and DetailsProblem refuses that.
    /// </summary>
    private bool? _composition;
    private string _gstin = "";
    /// <summary>
    /// A code from GstStateCodes, used only when the shop has no GSTIN; with a GSTIN, CreateAccount
    /// takes the state from the GSTIN instead.
    /// </summary>
    private string _stateCode;
    /// <summary>
    /// An id from Categories. It is sent only for composition registrations.
    /// </summary>
    private int? _category;
    private string _email = "";
    private string _password = "";
    private string _confirm = "";

    /// <summary>
    /// Set as soon as Verify starts and gives the code row its "ok" look. ClearCode resets it.
    /// </summary>
    private bool _codeDone;
    /// <summary>
    /// Passed to SendCodeAsync on the first send. Resend always passes true.
    /// </summary>
    private bool _consent;
    /// <summary>
    /// True only when the host gave an EvaluationStep. Verify then stops after marking the code
    /// done.
    /// </summary>
    private bool _evaluation;

    /// <summary>
    /// True while RunAsync awaits the client. It disables inputs and buttons, makes SendCode,
    /// Resend, Verify and CreateAccount return at once, and stops RootKey from acting on Enter.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Picks the red "err" style and the alert role for the status line. On the code screen,
    /// together with a message, it marks the boxes "bad".
    /// </summary>
    private bool _error;
    /// <summary>
    /// Null hides the status line entirely; Report and RunAsync set it, and most input handlers and
    /// step moves clear it.
    /// </summary>
    private string _message;
    /// <summary>
    /// Set when PollAsync gives up after its last check. It shows a Check again button that starts
    /// a fresh poll.
    /// </summary>
    private bool _slow;
    private bool _showPassword;
    /// <summary>
    /// Pending focus target: "phone", "owner" or "code" followed by a box index. It is consumed by
    /// the first OnAfterRenderAsync after it is set.
    /// </summary>
    private string _focus;
    /// <summary>
    /// MinValue makes ResendWait zero, so Send again shows at once until a successful send sets a
    /// real deadline.
    /// </summary>
    private DateTime _resendAt = DateTime.MinValue;
    private System.Threading.Timer _tick;
    /// <summary>
    /// Built by CreateAccount before the account call and kept until Move reaches Reconciling,
    /// where it goes to Host.Completed.
    /// </summary>
    private CompleteBillingSetupRequest _gstAnswer;

    /// <summary>
    /// The sequence numbers are fixed literals per source position, so the diff can match elements
    /// between renders. Loops reuse theirs on every pass. Any step value without its own case,
    /// including the later ones, falls to the support screen.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "su");
        // A two-argument AddAttribute call adds the attribute with no value, so it renders as
        // simply present.
        builder.AddAttribute(2, "data-i18n-business-data");
        builder.AddAttribute(3, "data-view-scale", "off");
        // One keydown handler on the root catches Escape and Enter from every field; see RootKey.
        builder.AddAttribute(4, "onkeydown", EventCallback.Factory.Create(this, new Func<KeyboardEventArgs, Task>(RootKey)));
        RenderSide(builder);

        builder.OpenElement(5, "main");
        builder.AddAttribute(6, "class", "su-main");
        switch (_step)
        {
            case NativeSignupStep.MobileNumber:
                RenderPhoneStep(builder);
                break;
            case NativeSignupStep.ConfirmSms:
                RenderCodeStep(builder);
                break;
            case NativeSignupStep.BusinessProfile:
                RenderShopStep(builder);
                break;
            case NativeSignupStep.SigningUp:
                RenderWaiting(builder);
                break;
            default:
                RenderSupport(builder);
                break;
        }

        builder.CloseElement();
        builder.CloseElement();
        // The style block is emitted after the root element closes, on every render.
        builder.AddMarkupContent(7, Styles);
    }

    private void RenderSide(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "aside");
        builder.AddAttribute(11, "class", "su-side");
        builder.AddMarkupContent(12, "<div class=\"su-logo\"><img src=\"meltedex-logo.png\" alt=\"Meltedex\"></div>");
        builder.OpenElement(13, "h2");
        // The form step gets its own heading and bullet points; the other steps share the trial
        // pitch.
        builder.AddContent(14, _step == NativeSignupStep.BusinessProfile ? "Almost there" : "Your shop's billing, set up in 2 minutes");
        builder.CloseElement();
        builder.OpenElement(15, "ul");
        if (_step == NativeSignupStep.BusinessProfile)
        {
            builder.AddMarkupContent(16, "<li>Bills print with your shop's name and GSTIN</li>");
            builder.AddMarkupContent(17, "<li>Change any of this later in Company Setup</li>");
        }
        else
        {
            builder.OpenElement(18, "li");
            builder.AddContent(19, Host.TrialDays);
            builder.AddContent(20, " days free, no card");
            builder.CloseElement();
            builder.AddMarkupContent(21, "<li>GST bills, stock and accounts</li>");
            builder.AddMarkupContent(22, "<li>Works without internet</li>");
        }

        builder.CloseElement();
        builder.OpenElement(23, "ol");
        builder.AddAttribute(24, "class", "su-steps");
        // StepNumber maps MobileNumber to 1, ConfirmSms to 2 and every other step to 3. On
        // ConfirmSms, for example, item 1 is "done" with a ✓, item 2 is "on", and item 3 shows a
        // plain "3".
        foreach (var (number, title) in new[] { (1, "Mobile number"), (2, "Verify the code"), (3, "About your shop") })
        {
            builder.OpenElement(25, "li");
            builder.AddAttribute(26, "class", number < StepNumber ? "done" : number == StepNumber ? "on" : "");
            builder.OpenElement(27, "b");
            builder.AddContent(28, number < StepNumber ? "✓" : number.ToString());
            builder.CloseElement();
            builder.AddContent(29, title);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderPhoneStep(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(100, "<h1>Create your account</h1>");
        builder.AddMarkupContent(101, "<p class=\"su-sub\">Start billing in 2 minutes</p>");
        builder.OpenElement(102, "label");
        builder.AddAttribute(103, "class", "su-fld");
        builder.AddMarkupContent(104, "<span>Mobile number</span>");
        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "su-inp su-phone");
        builder.AddMarkupContent(107, "<em>+91</em>");
        builder.OpenElement(108, "input");
        builder.AddAttribute(109, "id", "suPhone");
        builder.AddAttribute(110, "inputmode", "tel");
        // The limit allows room for the spaces, plus signs and dashes that PhoneInput keeps next
        // to the digits.
        builder.AddAttribute(111, "maxlength", "16");
        builder.AddAttribute(112, "autocomplete", "off");
        builder.AddAttribute(113, "value", _phone);
        builder.AddAttribute(114, "disabled", _busy);
        // PhoneInput filters each keystroke. Because value is bound to the filtered _phone, a
        // rejected character disappears on the next render.
        builder.AddAttribute(115, "oninput", Changed(PhoneInput));
        builder.AddElementReferenceCapture(116, reference => _phoneBox = reference);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(117, "label");
        builder.AddAttribute(118, "class", "su-check");
        builder.OpenElement(119, "input");
        builder.AddAttribute(120, "type", "checkbox");
        builder.AddAttribute(121, "id", "suConsent");
        builder.AddAttribute(122, "checked", _consent);
        builder.AddAttribute(123, "disabled", _busy);
        // Only a boolean true counts as checked; any other value clears consent.
        builder.AddAttribute(124, "onchange", Changed(e => _consent = e.Value is true));
        builder.CloseElement();
        builder.OpenElement(125, "span");
        builder.AddContent(126, "I agree to the ");
        builder.OpenElement(127, "button");
        builder.AddAttribute(128, "type", "button");
        builder.AddAttribute(129, "class", "su-link");
        builder.AddAttribute(130, "onclick", Clicked(OpenTerms));
        builder.AddContent(131, "Terms");
        builder.CloseElement();
        builder.AddContent(132, " and ");
        builder.OpenElement(133, "button");
        builder.AddAttribute(134, "type", "button");
        builder.AddAttribute(135, "class", "su-link");
        builder.AddAttribute(136, "onclick", Clicked(OpenPrivacy));
        builder.AddContent(137, "Privacy Policy");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // StatusLine renders nothing while _message is null.
        builder.AddContent(138, StatusLine);

        builder.OpenElement(139, "div");
        builder.AddAttribute(140, "class", "su-foot");
        builder.OpenElement(141, "span");
        builder.AddAttribute(142, "class", "su-quiet");
        builder.AddMarkupContent(143, "I already have an account · ");
        builder.OpenElement(144, "button");
        builder.AddAttribute(145, "type", "button");
        builder.AddAttribute(146, "class", "su-link");
        builder.AddAttribute(147, "id", "suSignIn");
        // The same Host.Cancel closes the page from this link, from the support screen's Close
        // button and from Escape.
        builder.AddAttribute(148, "onclick", Clicked(Host.Cancel));
        builder.AddContent(149, "Sign in");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(150, "button");
        builder.AddAttribute(151, "type", "button");
        builder.AddAttribute(152, "class", "su-btn");
        builder.AddAttribute(153, "id", "suPrimary");
        builder.AddAttribute(154, "disabled", _busy);
        builder.AddAttribute(155, "onclick", Clicked(SendCode));
        builder.AddContent(156, _busy ? "Sending…" : "Send code");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderCodeStep(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(200, "<h1>Enter the code</h1>");
        builder.OpenElement(201, "p");
        builder.AddAttribute(202, "class", "su-sub");
        builder.AddContent(203, "Sent by SMS to ");
        builder.OpenElement(204, "b");
        builder.AddContent(205, "+91 ");
        builder.AddContent(206, Host.ShownPhone(_phone));
        builder.CloseElement();
        builder.AddMarkupContent(207, " · ");
        builder.OpenElement(208, "button");
        builder.AddAttribute(209, "type", "button");
        builder.AddAttribute(210, "class", "su-link");
        builder.AddAttribute(211, "id", "suChange");
        builder.AddAttribute(212, "onclick", Clicked(ChangeNumber));
        builder.AddContent(213, "Change");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(214, "div");
        // "ok" comes from a finished code. "bad" needs both the error flag and a message, so a
        // cleared message removes the red even if _error is still set.
        builder.AddAttribute(215, "class", "su-otp " + (_codeDone ? "ok" : "") + " " + (_error && _message != null ? "bad" : ""));
        builder.AddAttribute(216, "role", "group");
        builder.AddAttribute(217, "aria-label", "6-digit SMS code");
        for (var i = 0; i < 6; i++)
        {
            // A C# for loop shares one variable across iterations. Without this copy, every box's
            // handlers and reference capture would see the final value, 6.
            var index = i;
            builder.OpenElement(218, "input");
            builder.AddAttribute(219, "id", $"suCode{index}");
            builder.AddAttribute(220, "inputmode", "numeric");
            // A limit of six lets a whole code pasted into any box arrive in one input event, and
            // CodeInput then spreads it across the boxes.
            builder.AddAttribute(221, "maxlength", "6");
            builder.AddAttribute(222, "autocomplete", "one-time-code");
            builder.AddAttribute(223, "aria-label", $"Digit {index + 1}");
            builder.AddAttribute(224, "class", _digits[index].Length > 0 ? "full" : "");
            builder.AddAttribute(225, "value", _digits[index]);
            builder.AddAttribute(226, "disabled", _busy);
            builder.AddAttribute(227, "oninput", EventCallback.Factory.Create(this, new Func<ChangeEventArgs, Task>(e => CodeInput(index, e))));
            builder.AddAttribute(228, "onkeydown", EventCallback.Factory.Create(this, new Action<KeyboardEventArgs>(e => CodeKey(index, e))));
            builder.AddElementReferenceCapture(229, reference => _codeBoxes[index] = reference);
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(230, "p");
        builder.AddAttribute(231, "class", "su-resend");
        // Three states: "Checking" while a call runs, the countdown while ResendWait is above
        // zero, and the Send again link after that.
        if (_busy)
        {
            builder.AddMarkupContent(232, "<span>Checking the code…</span>");
        }
        else if (ResendWait > 0)
        {
            builder.OpenElement(233, "span");
            builder.AddMarkupContent(234, "Checked as soon as the 6th digit is in · Send again in ");
            // Minutes and zero-padded seconds: a ResendWait of 75 shows "1:15", and 9 shows
            // "0:09".
            builder.AddContent(235, $"{ResendWait / 60}:{ResendWait % 60:00}");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(236, "span");
            builder.AddContent(237, "Didn't get it? ");
            builder.OpenElement(238, "button");
            builder.AddAttribute(239, "type", "button");
            builder.AddAttribute(240, "class", "su-link");
            builder.AddAttribute(241, "id", "suResend");
            builder.AddAttribute(242, "onclick", Clicked(Resend));
            builder.AddContent(243, "Send again");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddContent(244, StatusLine);
    }

    private void RenderShopStep(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(300, "<h1>About your shop</h1>");
        builder.OpenElement(301, "div");
        builder.AddAttribute(302, "class", "su-grid");

        builder.OpenElement(303, "label");
        builder.AddAttribute(304, "class", "su-fld");
        builder.AddMarkupContent(305, "<span>Your name</span>");
        builder.OpenElement(306, "input");
        builder.AddAttribute(307, "class", "su-inp");
        builder.AddAttribute(308, "id", "suOwner");
        builder.AddAttribute(309, "maxlength", "100");
        builder.AddAttribute(310, "value", _owner);
        builder.AddAttribute(311, "disabled", _busy);
        builder.AddAttribute(312, "oninput", Changed(e => _owner = Text(e)));
        builder.AddElementReferenceCapture(313, reference => _ownerBox = reference);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(314, "label");
        builder.AddAttribute(315, "class", "su-fld");
        builder.AddMarkupContent(316, "<span>Shop name</span>");
        builder.OpenElement(317, "input");
        builder.AddAttribute(318, "class", "su-inp");
        builder.AddAttribute(319, "id", "suShop");
        builder.AddAttribute(320, "maxlength", "150");
        builder.AddAttribute(321, "value", _shop);
        builder.AddAttribute(322, "disabled", _busy);
        builder.AddAttribute(323, "oninput", Changed(e => _shop = Text(e)));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(324, "label");
        builder.AddAttribute(325, "class", "su-fld");
        builder.AddMarkupContent(326, "<span>Type of shop</span>");
        builder.OpenElement(327, "select");
        builder.AddAttribute(328, "class", "su-inp");
        builder.AddAttribute(329, "id", "suType");
        builder.AddAttribute(330, "disabled", _busy);
        // The select sends back the chosen option's value. The empty placeholder, or anything else
        // that does not parse as a BusinessType, leaves _type null.
        builder.AddAttribute(331, "onchange", Changed(e =>
            _type = Enum.TryParse<BusinessType>(e.Value?.ToString(), out var picked) ? picked : null));
        builder.OpenElement(332, "option");
        // The placeholder has an empty value, is disabled so it cannot be picked again, and stays
        // selected while no type is chosen.
        builder.AddAttribute(333, "value");
        builder.AddAttribute(334, "selected", !_type.HasValue);
        builder.AddAttribute(335, "disabled");
        builder.AddMarkupContent(336, "Choose…");
        builder.CloseElement();
        foreach (var type in Enum.GetValues<BusinessType>())
        {
            builder.OpenElement(337, "option");
            builder.AddAttribute(338, "value", type);
            builder.AddAttribute(339, "selected", _type == type);
            // The label comes from the localizer's short name for the type; ShopHelp below adds
            // the longer description once a type is chosen.
            builder.AddContent(340, ShopName(type));
            builder.CloseElement();
        }

        builder.CloseElement();
        if (_type is { } chosen)
        {
            builder.OpenElement(341, "small");
            builder.AddContent(342, ShopHelp(chosen));
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(343, "label");
        builder.AddAttribute(344, "class", "su-fld");
        builder.AddMarkupContent(345, "<span>Email (optional)</span>");
        builder.OpenElement(346, "input");
        builder.AddAttribute(347, "class", "su-inp");
        builder.AddAttribute(348, "id", "suEmail");
        builder.AddAttribute(349, "maxlength", "254");
        builder.AddAttribute(350, "placeholder", "For bills and backup alerts");
        builder.AddAttribute(351, "value", _email);
        builder.AddAttribute(352, "disabled", _busy);
        builder.AddAttribute(353, "oninput", Changed(e => _email = Text(e)));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(354, "div");
        builder.AddAttribute(355, "class", "su-fld");
        builder.AddMarkupContent(356, "<span>Do you have a GSTIN?</span>");
        builder.OpenElement(357, "div");
        builder.AddAttribute(358, "class", "su-seg");
        builder.AddAttribute(359, "role", "radiogroup");
        builder.AddAttribute(360, "aria-label", "Do you have a GSTIN?");
        builder.OpenElement(361, "button");
        builder.AddAttribute(362, "type", "button");
        builder.AddAttribute(363, "id", "suGstYes");
        builder.AddAttribute(364, "class", _hasGstin == true ? "on" : "");
        builder.AddAttribute(365, "aria-pressed", _hasGstin == true ? "true" : "false");
        builder.AddAttribute(366, "disabled", _busy);
        builder.AddAttribute(367, "onclick", Clicked(() => _hasGstin = true));
        builder.AddContent(368, "Yes");
        builder.CloseElement();
        builder.OpenElement(369, "button");
        builder.AddAttribute(370, "type", "button");
        builder.AddAttribute(371, "id", "suGstNo");
        builder.AddAttribute(372, "class", _hasGstin == false ? "on" : "");
        builder.AddAttribute(373, "aria-pressed", _hasGstin == false ? "true" : "false");
        builder.AddAttribute(374, "disabled", _busy);
        builder.AddAttribute(375, "onclick", Clicked(() => _hasGstin = false));
        builder.AddContent(376, "No");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // When there is no GSTIN the State select takes this cell, and when the question is
        // unanswered an empty div holds the cell so the fields after it stay in their columns of
        // the two-column grid.
        if (_hasGstin == true)
        {
            builder.OpenElement(377, "div");
            builder.AddAttribute(378, "class", "su-fld");
            builder.AddMarkupContent(379, "<span>GST type</span>");
            builder.OpenElement(380, "div");
            builder.AddAttribute(381, "class", "su-seg");
            builder.AddAttribute(382, "role", "radiogroup");
            builder.AddAttribute(383, "aria-label", "GST type");
            builder.OpenElement(384, "button");
            builder.AddAttribute(385, "type", "button");
            builder.AddAttribute(386, "id", "suRegular");
            builder.AddAttribute(387, "class", _composition == false ? "on" : "");
            builder.AddAttribute(388, "disabled", _busy);
            builder.AddAttribute(389, "onclick", Clicked(() => _composition = false));
            builder.AddContent(390, "Regular");
            builder.CloseElement();
            builder.OpenElement(391, "button");
            builder.AddAttribute(392, "type", "button");
            builder.AddAttribute(393, "id", "suComposition");
            builder.AddAttribute(394, "class", _composition == true ? "on" : "");
            builder.AddAttribute(395, "disabled", _busy);
            builder.AddAttribute(396, "onclick", Clicked(() => _composition = true));
            builder.AddContent(397, "Composition");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(398, "label");
            builder.AddAttribute(399, "class", "su-fld");
            builder.AddMarkupContent(400, "<span>GSTIN</span>");
            builder.OpenElement(401, "input");
            builder.AddAttribute(402, "class", "su-inp su-code");
            builder.AddAttribute(403, "id", "suGstin");
            builder.AddAttribute(404, "maxlength", "15");
            builder.AddAttribute(405, "value", _gstin);
            builder.AddAttribute(406, "disabled", _busy);
            // Uppercased on every keystroke, so the box and GstinState always see the capital
            // form.
            builder.AddAttribute(407, "oninput", Changed(e => _gstin = Text(e).ToUpperInvariant()));
            builder.CloseElement();
            builder.OpenElement(408, "small");
            // Recomputed on every render. It names the state that the GSTIN's state code points
            // to, or shows nothing while no known code matches.
            builder.AddContent(409, GstinState);
            builder.CloseElement();
            builder.CloseElement();

            if (_composition == true)
            {
                builder.OpenElement(410, "label");
                builder.AddAttribute(411, "class", "su-fld");
                builder.AddMarkupContent(412, "<span>Business category</span>");
                builder.OpenElement(413, "select");
                builder.AddAttribute(414, "class", "su-inp");
                builder.AddAttribute(415, "id", "suCategory");
                builder.AddAttribute(416, "disabled", _busy);
                builder.AddAttribute(417, "onchange", Changed(e =>
                    _category = int.TryParse(e.Value?.ToString(), out var picked) ? picked : null));
                builder.OpenElement(418, "option");
                builder.AddAttribute(419, "value");
                builder.AddAttribute(420, "selected", !_category.HasValue);
                builder.AddAttribute(421, "disabled");
                builder.AddMarkupContent(422, "Choose…");
                builder.CloseElement();
                foreach (var (id, name) in Categories)
                {
                    builder.OpenElement(423, "option");
                    builder.AddAttribute(424, "value", id);
                    builder.AddAttribute(425, "selected", _category == id);
                    builder.AddContent(426, name);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Holds the second grid cell for the Regular choice, so the password fields keep
                // their columns.
                builder.AddMarkupContent(427, "<div></div>");
            }
        }
        else if (_hasGstin == false)
        {
            builder.OpenElement(428, "label");
            builder.AddAttribute(429, "class", "su-fld");
            builder.AddMarkupContent(430, "<span>State</span>");
            builder.OpenElement(431, "select");
            builder.AddAttribute(432, "class", "su-inp");
            builder.AddAttribute(433, "id", "suState");
            builder.AddAttribute(434, "disabled", _busy);
            // A null or placeholder value leaves _stateCode null, and DetailsProblem then asks for
            // the state.
            builder.AddAttribute(435, "onchange", Changed(e => _stateCode = e.Value?.ToString()));
            builder.OpenElement(436, "option");
            builder.AddAttribute(437, "value");
            builder.AddAttribute(438, "selected", _stateCode == null);
            builder.AddAttribute(439, "disabled");
            builder.AddMarkupContent(440, "Choose…");
            builder.CloseElement();
            foreach (GstState state in GstStateCodes.All)
            {
                builder.OpenElement(441, "option");
                builder.AddAttribute(442, "value", state.Code);
                builder.AddAttribute(443, "selected", _stateCode == state.Code);
                builder.AddContent(444, state.Name);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(445, "<div></div>");
        }

        builder.OpenElement(446, "label");
        builder.AddAttribute(447, "class", "su-fld");
        builder.AddMarkupContent(448, "<span>Create a password</span>");
        builder.OpenElement(449, "div");
        builder.AddAttribute(450, "class", "su-inp su-pw");
        builder.OpenElement(451, "input");
        builder.AddAttribute(452, "id", "suPassword");
        builder.AddAttribute(453, "type", _showPassword ? "text" : "password");
        builder.AddAttribute(454, "autocomplete", "new-password");
        builder.AddAttribute(455, "placeholder", "10 or more characters");
        builder.AddAttribute(456, "value", _password);
        builder.AddAttribute(457, "disabled", _busy);
        // The password is kept exactly as typed, without trimming, and CreateAccount sends it that
        // way.
        builder.AddAttribute(458, "oninput", Changed(e => _password = Raw(e)));
        builder.CloseElement();
        builder.OpenElement(459, "button");
        builder.AddAttribute(460, "type", "button");
        builder.AddAttribute(461, "class", "su-link");
        builder.AddAttribute(462, "onclick", Clicked(() => _showPassword = !_showPassword));
        builder.AddContent(463, _showPassword ? "Hide" : "Show");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(464, "div");
        // PasswordLevel runs from 0 to 4 and becomes l0 to l4, which the CSS uses to colour that
        // many of the four bars.
        builder.AddAttribute(465, "class", "su-meter l" + PasswordLevel);
        builder.AddAttribute(466, "aria-hidden", "true");
        builder.AddMarkupContent(467, "<i></i><i></i><i></i><i></i>");
        builder.CloseElement();
        builder.OpenElement(468, "small");
        builder.AddAttribute(469, "class", PasswordStrong ? "ok" : "");
        builder.AddContent(470, PasswordNote);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(471, "label");
        builder.AddAttribute(472, "class", "su-fld");
        builder.AddMarkupContent(473, "<span>Confirm password</span>");
        builder.OpenElement(474, "input");
        builder.AddAttribute(475, "class", "su-inp");
        builder.AddAttribute(476, "id", "suConfirm");
        builder.AddAttribute(477, "type", _showPassword ? "text" : "password");
        builder.AddAttribute(478, "autocomplete", "new-password");
        builder.AddAttribute(479, "value", _confirm);
        builder.AddAttribute(480, "disabled", _busy);
        builder.AddAttribute(481, "oninput", Changed(e => _confirm = Raw(e)));
        builder.CloseElement();
        builder.OpenElement(482, "small");
        builder.AddAttribute(483, "class", _confirm.Length > 0 && _confirm == _password ? "ok" : "");
        // Blank while nothing is confirmed; otherwise the note shows whether the confirmation
        // matches the password exactly.
        builder.AddContent(484, _confirm.Length == 0 ? "" : _confirm == _password ? "✓ Same as above" : "Not the same yet");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.AddContent(485, StatusLine);
        builder.OpenElement(486, "div");
        builder.AddAttribute(487, "class", "su-foot");
        builder.AddMarkupContent(488, "<span></span>");
        builder.OpenElement(489, "button");
        builder.AddAttribute(490, "type", "button");
        builder.AddAttribute(491, "class", "su-btn");
        builder.AddAttribute(492, "id", "suPrimary");
        builder.AddAttribute(493, "disabled", _busy);
        builder.AddAttribute(494, "onclick", Clicked(CreateAccount));
        builder.AddContent(495, _busy ? "Creating…" : "Create account");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderWaiting(RenderTreeBuilder builder)
    {
        builder.OpenElement(600, "div");
        builder.AddAttribute(601, "class", "su-wait");
        builder.AddMarkupContent(602, "<i class=\"su-spin\" aria-hidden=\"true\"></i>");
        builder.AddMarkupContent(603, "<h1>Setting up your shop</h1>");
        builder.AddMarkupContent(604, "<p class=\"su-sub\">About a minute. Please keep this window open.</p>");
        builder.AddContent(605, StatusLine);
        if (_slow)
        {
            builder.OpenElement(606, "button");
            builder.AddAttribute(607, "type", "button");
            builder.AddAttribute(608, "class", "su-btn");
            builder.AddAttribute(609, "id", "suPrimary");
            // Each press starts a new PollAsync run, whose higher run number stops any older loop
            // at its next check.
            builder.AddAttribute(610, "onclick", Clicked(PollAsync));
            builder.AddContent(611, "Check again");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Shown for any step the page has no screen for, with a Close button that calls Host.Cancel.
    /// </summary>
    private void RenderSupport(RenderTreeBuilder builder)
    {
        builder.OpenElement(700, "div");
        builder.AddAttribute(701, "class", "su-wait");
        builder.AddMarkupContent(702, "<h1>We'll finish this for you</h1>");
        builder.OpenElement(703, "p");
        builder.AddAttribute(704, "class", "su-sub");
        builder.AddContent(705, "Call Meltedex support on ");
        builder.AddContent(706, SupportContact.Display("+910000000000"));
        builder.AddContent(707, ".");
        builder.CloseElement();
        builder.AddContent(708, StatusLine);
        builder.OpenElement(709, "button");
        builder.AddAttribute(710, "type", "button");
        builder.AddAttribute(711, "class", "su-btn");
        builder.AddAttribute(712, "id", "suPrimary");
        builder.AddAttribute(713, "onclick", Clicked(Host.Cancel));
        builder.AddContent(714, "Close");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The component is the receiver, so Blazor re-renders it after the handler returns, and again
    /// after an awaited handler's task completes.
    /// </summary>
    private EventCallback<ChangeEventArgs> Changed(Action<ChangeEventArgs> handler) => EventCallback.Factory.Create(this, handler);

    private EventCallback<MouseEventArgs> Clicked(Action handler) => EventCallback.Factory.Create<MouseEventArgs>(this, handler);

    private EventCallback<MouseEventArgs> Clicked(Func<Task> handler) => EventCallback.Factory.Create<MouseEventArgs>(this, handler);

    protected override void OnInitialized()
    {
        // The timer fires on a thread-pool thread every second. It re-renders through InvokeAsync,
        // and only on the code screen, so the countdown moves without extra renders elsewhere.
        _tick = new System.Threading.Timer(_ =>
        {
            if (_step == NativeSignupStep.ConfirmSms)
            {
                _ = InvokeAsync(StateHasChanged);
            }
        }, null, 1000, 1000);
        // Without an evaluation step, _step stays at its default value and only the phone box
        // focus is requested.
        if (Host.EvaluationStep is not { } evaluate)
        {
            _focus = "phone";
            return;
        }

        // Evaluation fills a sample number and an already-running countdown. For BusinessProfile
        // it also fills every form field, so the screen shows fully completed.
        _evaluation = true;
        _phone = "98765 43210";
        // The countdown started with the code, a little while ago.
        _resendAt = DateTime.Now.AddSeconds(42);
        _step = evaluate;
        if (evaluate is not NativeSignupStep.BusinessProfile)
        {
            return;
        }

        _owner = "Asha Verma";
        _shop = "Verma Medical Store";
        _type = BusinessType.Pharmacy;
        _gstin = "27AAPFU0939F1ZV";
        _stateCode = "27";
        _category = 1;
        // The GST type follows the same string: "Regular" gives false, "Composition" gives true,
        // and anything else leaves it unanswered.
        _hasGstin = Host.EvaluationGst switch { "Regular" or "Composition" => true, "None" => false, _ => null };
        _composition = Host.EvaluationGst switch { "Regular" => false, "Composition" => true, _ => null };
    }

    /// <summary>
    /// Focus can only be set after the elements exist, so it waits for a render. _focus is cleared
    /// before awaiting, so a render during the await does not focus twice. A missing or not-ready
    /// element throws JSException or InvalidOperationException, and the request is then dropped.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_focus is not { } target)
        {
            return;
        }

        _focus = null;
        try
        {
            if (target == "phone") { await _phoneBox.FocusAsync(); return; }
            if (target == "owner") { await _ownerBox.FocusAsync(); return; }
            // "code3" becomes target[4..] = "3", which is the fourth box.
            if (target.StartsWith("code", StringComparison.Ordinal)) { await _codeBoxes[int.Parse(target[4..])].FocusAsync(); return; }
        }
        catch (JSException) { }
        catch (InvalidOperationException) { }
    }

    private void PhoneInput(ChangeEventArgs e)
    {
        // Keeps digits, spaces, plus signs and dashes, and clears any old message as soon as the
        // number changes.
        _phone = Digits(e, " +-");
        _message = null;
    }

    private void OpenTerms() => Host.OpenUrl("https://shop-app.example/terms");
    private void OpenPrivacy() => Host.OpenUrl("https://shop-app.example/privacy");

    /// <summary>
    /// ShopName and ShopHelp build localizer keys from the enum name and ask for the English text.
    /// </summary>
    private static string ShopName(BusinessType type) => UiLocalizer.EnglishOnly($"Business_{type}_Short");

    private static string ShopHelp(BusinessType type) => UiLocalizer.EnglishOnly($"Business_{type}_Description");

    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? "";

    private static string Raw(ChangeEventArgs e) => e.Value?.ToString() ?? "";

    /// <summary>
    /// Keeps ASCII digits plus any character in allowed. "98 76-5a" with " +-" gives "98 76-5", and
    /// with the default empty allowed, only digits remain.
    /// </summary>
    private static string Digits(ChangeEventArgs e, string allowed = "") =>
        new((e.Value?.ToString() ?? "").Where(c => char.IsAsciiDigit(c) || allowed.Contains(c)).ToArray());

    /// <summary>
    /// Ids and labels for the composition category select; the chosen id goes into the GST answer.
    /// </summary>
    private static readonly (int id, string name)[] Categories = [(1, "Trader"), (2, "Manufacturer"), (3, "Restaurant"), (4, "Services")];

    /// <summary>
    /// Trims the GSTIN, asks Gstin.StateCodeOf for its state code and finds the matching GstState.
    /// With no match the result is an empty string, so the hint stays blank.
    /// </summary>
    private string GstinState =>
        GstStateCodes.All.FirstOrDefault(x => x.Code == Gstin.StateCodeOf(_gstin.Trim())) is { } state ? "State: " + state.Name : "";

    /// <summary>
    /// Counts how many of four kinds appear at least once: lower case, upper case, digit, and
    /// anything that is neither letter nor digit. "Abc12345!x" scores 4. The char checks use
    /// Unicode categories, not just ASCII.
    /// </summary>
    private int PasswordKinds => new Func<char, bool>[]
    {
        char.IsLower, char.IsUpper, char.IsDigit,
        static c => !char.IsLetterOrDigit(c)
    }.Count(kind => _password.Any(kind));

    /// <summary>
    /// Strong means at least 10 characters and at least three of the four kinds. Both the meter and
    /// DetailsProblem use it.
    /// </summary>
    private bool PasswordStrong => _password.Length >= 10 && PasswordKinds >= 3;

    /// <summary>
    /// Empty gives 0 and strong gives 4. Otherwise the level is kinds, plus one when the length is
    /// at least 10, minus one, clamped to 1 to 3. "abc" gives 1+0-1 = 0, raised to 1; "Abc123"
    /// gives 3-1 = 2; "Abcdefghij" gives 2+1-1 = 2.
    /// </summary>
    private int PasswordLevel => _password.Length switch
    {
        0 => 0,
        _ when !PasswordStrong =>
            Math.Clamp(PasswordKinds + (_password.Length >= 10 ? 1 : 0) - 1, 1, 3),
        _ => 4
    };

    /// <summary>
    /// "Abc12" shows "5 more characters". A password of 10 or more that is still not strong gets
    /// the last hint.
    /// </summary>
    private string PasswordNote => (_password.Length, PasswordStrong) switch
    {
        (0, _) => "10+ characters, with capitals and numbers",
        (_, true) => "✓ Strong password",
        _ when _password.Length < 10 => $"{10 - _password.Length} more characters",
        _ => "Add a capital letter, a small letter or a number"
    };

    /// <summary>
    /// One or zero digits go into the box being typed in, and an empty value clears it on delete.
    /// Longer input is spread: "123456" pasted into box 3 fills boxes 0 to 5, and "45" typed into
    /// box 2 fills boxes 2 and 3. Characters past box 5 are dropped.
    /// </summary>
    private async Task CodeInput(int index, ChangeEventArgs e)
    {
        var digits = Digits(e);
        _message = null;
        _error = false;
        switch (digits.Length)
        {
            case <= 1:
                _digits[index] = digits;
                break;
            // A pasted full code fills the row from the start; a shorter one from where they were typing.
            default:
            {
                var start = digits.Length >= 6 ? 0 : index;
                var take = digits.Length >= 6 ? digits[..6] : digits;
                for (var i = 0; i < take.Length && start + i < 6; i++)
                {
                    _digits[start + i] = take[i].ToString();
                }

                break;
            }
        }

        // FindIndex returns -1 when every box is filled, which matches the case below. Otherwise,
        // when something was typed, focus goes to the first empty box, which may be before the
        // current one. A delete leaves focus where it is.
        var next = Array.FindIndex(_digits, d => d.Length == 0);
        switch (next)
        {
            // Done. No button to press.
            case < 0:
                await Verify();
                return;
            case var _ when digits.Length > 0:
                _focus = $"code{next}";
                break;
        }
    }

    /// <summary>
    /// Backspace in an empty box other than the first clears the box before it and moves there. In
    /// a filled box the browser deletes the digit, and CodeInput then empties the slot. The arrow
    /// keys move within boxes 0 to 5.
    /// </summary>
    private void CodeKey(int index, KeyboardEventArgs e)
    {
        switch ((e.Key, _digits[index].Length, index))
        {
            case ("Backspace", 0, > 0):
                _digits[index - 1] = "";
                _focus = $"code{index - 1}";
                break;
            case ("ArrowLeft", _, > 0):
                _focus = $"code{index - 1}";
                break;
            case ("ArrowRight", _, < 5):
                _focus = $"code{index + 1}";
                break;
        }
    }

    /// <summary>
    /// Empties all six slots, drops the "ok" look and asks for focus on the first box.
    /// </summary>
    private void ClearCode()
    {
        for (var i = 0; i < 6; i++)
        {
            _digits[i] = "";
        }

        _codeDone = false;
        _focus = $"code{0}";
    }

    /// <summary>
    /// Sends the number as typed, separators included, together with the consent checkbox.
    /// </summary>
    private async Task SendCode()
    {
        if (_busy) return;
        await RunAsync(() => Client.SendCodeAsync(_phone, _consent));
    }

    /// <summary>
    /// Does nothing until the countdown ends. It resends to the number the client holds, with
    /// consent true. Only when RunAsync left no error does it clear the boxes and show an
    /// informational note.
    /// </summary>
    private async Task Resend()
    {
        if (_busy || ResendWait > 0)
        {
            return;
        }

        await RunAsync(() => Client.SendCodeAsync(Client.Phone, true));
        switch (_error)
        {
            case false:
                ClearCode();
                Report("A new code is on its way.", false);
                break;
        }
    }

    /// <summary>
    /// Runs from CodeInput once the sixth slot fills. The digits are joined into one six-character
    /// string. If the page is still on ConfirmSms after the call, the code was refused, so the
    /// boxes are cleared for a new try.
    /// </summary>
    private async Task Verify()
    {
        if (_busy) return;
        _codeDone = true;
        if (_evaluation)
        {
            return;
        }

        var entered = string.Concat(_digits);
        await RunAsync(() => Client.VerifyAsync(entered));
        if (_step == NativeSignupStep.ConfirmSms)
        {
            ClearCode();
        }
    }

    /// <summary>
    /// Resets the client first, so the next SendCode starts a fresh exchange; the page then returns
    /// to the number screen with focus on the number box.
    /// </summary>
    private void ChangeNumber()
    {
        Client.Reset();
        ClearCode();
        _step = NativeSignupStep.MobileNumber;
        _message = null;
        _focus = "phone";
    }

    /// <summary>
    /// Validation runs first, so the forced cast of _type below only runs once a type is picked.
    /// With a GSTIN, the state comes from the GSTIN itself. The GST answer carries 1 for
    /// composition with its category, 0 for regular with no category, and 2 with no GSTIN at all.
    /// An empty email is sent as null.
    /// </summary>
    private async Task CreateAccount()
    {
        if (_busy) return;
        if (DetailsProblem() is { } problem)
        {
            Report(problem, true);
            return;
        }
        var gstin = _gstin.Trim().ToUpperInvariant();
        var state = _hasGstin == true ? Gstin.StateCodeOf(gstin) : _stateCode;
        _gstAnswer = _hasGstin == true
            ? new(_composition == true ? 1 : 0, gstin, _composition == true ? _category : null)
            : new CompleteBillingSetupRequest(2, null, null);
        await RunAsync(() => Client.CreateAccountAsync(new SignupAccountRequest(_owner.Trim(), _shop.Trim(), state, (int)_type!.Value,
            string.IsNullOrWhiteSpace(_email) ? null : _email.Trim(), _password, _confirm)));
    }

    // One message covers the screen, so it names what is missing first.
    private string DetailsProblem()
    {
        // A blank owner name is reported first. Any other name falls through to the case guard,
        // which checks the shop name next.
        switch (_owner.Trim())
        {
            case "": return "Enter your name.";
            case var _ when _shop.Trim().Length == 0: return "Enter the shop name.";
        }

        if (_type == null)
        {
            return "Choose your type of shop.";
        }

        if (_hasGstin == null)
        {
            return "Tell us if you have a GSTIN.";
        }

        // With a GSTIN, the checksum is checked before the GST type and the category. Without one,
        // only the state is required.
        if (_hasGstin == true)
        {
            if (!Gstin.IsChecksumValid(_gstin.Trim().ToUpperInvariant())) return "Check the GSTIN - it does not look right.";
            if (_composition == null) return "Choose your GST type.";
            if (_composition == true && _category == null) return "Choose your business category.";
        }
        else if (_stateCode == null)
        {
            return "Choose your state.";
        }

        switch (_email.Trim())
        {
            // A non-empty email needs an "@" and no spaces; "a@b" passes. An empty one is allowed.
            case var email when email.Length > 0 && (!email.Contains('@') || email.Contains(' ')):
                return "Enter a valid email, or leave it empty.";
        }

        if (!PasswordStrong)
        {
            return "Use 10 or more characters, with capitals, small letters and numbers.";
        }

        // Returns null only when every check passed, and CreateAccount then sends the request.
        return _confirm != _password ? "The two passwords do not match." : null;
    }

    /// <summary>
    /// Notes the client's step before the call and renders once at the start, so the disabled state
    /// shows while waiting. A stale outcome is ignored completely, and finally still clears the
    /// busy flag. The render after the call comes from the event callback that started the handler.
    /// </summary>
    private async Task RunAsync(Func<Task<NativeSignupOutcome>> call)
    {
        var before = Client.Step;
        _busy = true;
        _message = null;
        _error = false;
        StateHasChanged();
        try
        {
            var outcome = await call();
            if (outcome.Stale)
            {
                return;
            }

            // A plain move to ConfirmSms starts the resend countdown: a RetryAfterSeconds of 30
            // puts _resendAt 30 seconds from now.
            if (outcome is { Step: NativeSignupStep.ConfirmSms, Message: null })
            {
                _resendAt = DateTime.Now.AddSeconds(outcome.RetryAfterSeconds);
            }
            // The page moves only when the step does; a refusal stays put.
            if (outcome.Step != before)
            {
                Move(outcome.Step);
            }
            if (outcome.Message is { } message)
            {
                Report(message, true);
            }
        }
        catch (Exception ex)
        {
            // Any exception becomes a status message; UiErrorReporter.ReportReadOnly supplies the
            // text shown under the given heading.
            Report(UiErrorReporter.ReportReadOnly(
                ex,
                "Sign-up could not continue"), true);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Sets the page step and clears the message, then runs that step's entry work. SigningUp
    /// starts the poll without awaiting it. Reconciling copies the password to a local, blanks both
    /// page fields, and then hands the copy to Host.Completed.
    /// </summary>
    private void Move(NativeSignupStep step)
    {
        _step = step;
        _message = null;
        switch (step)
        {
            case NativeSignupStep.ConfirmSms:
                ClearCode();
                break;
            case NativeSignupStep.BusinessProfile:
                _focus = "owner";
                break;
            case NativeSignupStep.SigningUp:
                _ = PollAsync();
                break;
            case NativeSignupStep.Ready:
                var password = _password;
                _password = _confirm = "";
                Host.Completed(Client.Phone, password, _gstAnswer);
                break;
        }
    }

    // The central server works in the background and the step didn't move. Keep asking, off the
    // UI thread; the screen shows a Check again button if nothing has happened in a while.
    private int _pollRun;

    /// <summary>
    /// Checks 40 times, three seconds apart, so about two minutes in all. Each check first makes
    /// sure this run is still current and that the client is still in SigningUp. Dispose also bumps
    /// the run number, which ends a loop that is still waiting.
    /// </summary>
    private async Task PollAsync()
    {
        // A new run; the old poll's next check is told apart from this one's and stops there.
        var run = ++_pollRun;
        _slow = false;
        _message = null;
        await InvokeAsync(StateHasChanged);
        for (var i = 0; i < 40; i++)
        {
            await Task.Delay(TimeSpan.FromSeconds(3));
            if (run != _pollRun || Client.Step != NativeSignupStep.SigningUp)
            {
                return;
            }

            NativeSignupOutcome outcome;
            try
            {
                outcome = await Client.CheckStatusAsync();
            }
            catch (Exception ex)
            {
                if (run != _pollRun) return;
                Report(UiErrorReporter.ReportReadOnly(
                    ex,
                    "Sign-up could not continue"), true);
                _slow = true;
                await InvokeAsync(StateHasChanged);
                return;
            }
            if (run != _pollRun || outcome.Stale)
            {
                return;
            }

            switch (outcome.Step)
            {
                // Still working: the poll goes on.
                case NativeSignupStep.SigningUp:
                    continue;
                default:
                    // Any outcome other than SigningUp ends the poll; the render goes through
                    // InvokeAsync because the loop continues after awaits outside an event
                    // callback.
                    Move(outcome.Step);
                    if (outcome.Message is { } message)
                    {
                        Report(message, true);
                    }

                    await InvokeAsync(StateHasChanged);
                    return;
            }
        }

        // A newer run or Dispose may have started during the last wait, and then the old loop
        // leaves the screen alone. Otherwise it shows a non-error note and the Check again button.
        if (run != _pollRun) return;
        Report("This is taking longer than usual. The account is still being set up.", false);
        _slow = true;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Only stores the text and the flag; the next render shows them through StatusLine.
    /// </summary>
    private void Report(string message, bool error)
    {
        _message = message;
        _error = error;
    }

    /// <summary>
    /// Used on every screen. Its sequence numbers are separate from each screen's own, and it adds
    /// nothing while there is no message.
    /// </summary>
    private RenderFragment StatusLine => builder =>
    {
        if (_message is not { } message)
        {
            return;
        }

        builder.OpenElement(900, "p");
        builder.AddAttribute(901, "class", "su-status " + (_error ? "err" : ""));
        builder.AddAttribute(902, "role", _error ? "alert" : "status");
        builder.AddContent(903, message);
        builder.CloseElement();
    };

    private int StepNumber => _step switch { NativeSignupStep.MobileNumber => 1, NativeSignupStep.ConfirmSms => 2, _ => 3 };

    /// <summary>
    /// Whole seconds until resend is allowed, rounded up: 41.2 seconds left gives 42, and a
    /// deadline already past gives 0.
    /// </summary>
    private int ResendWait => Math.Max(0, (int)Math.Ceiling((_resendAt - DateTime.Now).TotalSeconds));

    private async Task RootKey(KeyboardEventArgs e)
    {
        // Escape cancels even while a call runs. Enter acts only when the page is not busy, and
        // only on the number and shop screens, because the code screen checks itself once full.
        switch ((e.Key, _busy, _step))
        {
            case ("Escape", _, _):
                Host.Cancel();
                break;
            case ("Enter", false, NativeSignupStep.MobileNumber):
                await SendCode();
                break;
            case ("Enter", false, NativeSignupStep.BusinessProfile):
                await CreateAccount();
                break;
        }
    }

    /// <summary>
    /// Bumping the run number ends any running poll at its next check. The timer stops, and the
    /// password fields and code digits are blanked.
    /// </summary>
    public void Dispose()
    {
        _pollRun++;
        _tick?.Dispose();
        _password = _confirm = "";
        Array.Fill(_digits, "");
    }

    /// <summary>
    /// The height divides 100vh by the --view-scale custom property, which defaults to 1. Below
    /// 700px wide the side panel hides and the form becomes one column, and below 600px tall the
    /// spacing and text shrink.
    /// </summary>
    private const string Styles = """
        <style>
          .su{display:grid;grid-template-columns:272px 1fr;height:calc(100vh / var(--view-scale, 1));font-family:"Segoe UI",Inter,system-ui,sans-serif;
            color:#172544;background:#fff}
          .su-side{background:linear-gradient(160deg,#12204a 0%,#1d3a8a 55%,#3b2fa8 100%);color:#e8edff;padding:26px 24px;
            display:flex;flex-direction:column;gap:18px;position:relative;overflow:hidden}
          .su-side::after{content:"";position:absolute;right:-70px;bottom:-70px;width:240px;height:240px;border-radius:50%;
            background:radial-gradient(circle,rgba(160,120,255,.45),transparent 70%)}
          .su-logo{background:#fff;border-radius:10px;padding:6px 10px;align-self:flex-start}
          .su-logo img{display:block;height:26px;width:auto}
          .su-side h2{margin:4px 0 0;font-size:23px;line-height:1.25;font-weight:600}
          .su-side ul{list-style:none;margin:0;padding:0;display:flex;flex-direction:column;gap:10px;font-size:14px}
          .su-side li{display:flex;gap:9px;align-items:flex-start}
          .su-side ul li::before{content:"✓";flex:0 0 20px;height:20px;border-radius:50%;background:rgba(255,255,255,.16);display:grid;place-items:center;font-size:11px;font-weight:700}
          .su-steps{list-style:none;margin:auto 0 0;padding:0;display:flex;flex-direction:column;gap:2px;font-size:13.5px;position:relative;z-index:1}
          .su-steps li{align-items:center;padding:7px 0;color:#9fb0e6}
          .su-steps b{width:25px;height:25px;border-radius:50%;border:1.5px solid #6f82c9;display:grid;place-items:center;font-size:12px;margin-right:3px}
          .su-steps li.on{color:#fff;font-weight:600}.su-steps li.on b{background:#fff;color:#1d3a8a;border-color:#fff}
          .su-steps li.done b{background:#5ee0a4;border-color:#5ee0a4;color:#0b3d27}
          .su-main{padding:24px 34px 0;display:flex;flex-direction:column;gap:12px;min-width:0;overflow:auto}
          .su-main h1{margin:0;font-size:25px;font-weight:600;color:#14254f}
          @media (max-height:600px){.su-main{padding-top:16px;gap:8px}.su-main h1{font-size:22px}
            .su-grid .su-inp,.su-grid .su-seg{height:38px}.su-grid .su-fld > span{font-size:13px}.su-foot{padding:6px 0 14px}}
          .su-sub{margin:-8px 0 4px;color:#64748b;font-size:14px}.su-sub b{color:#172544}
          .su-fld{display:flex;flex-direction:column;gap:6px;min-width:0}
          .su-fld > span{font-weight:600;font-size:13.5px;color:#263b5e}
          .su-fld small{font-size:12.5px;color:#64748b;min-height:16px}.su-fld small.ok{color:#15803d;font-weight:600}
          .su-inp{height:42px;box-sizing:border-box;border:1.5px solid #d5dceb;border-radius:11px;background:#fff;padding:0 12px;font:inherit;font-size:15px;color:#172544;min-width:0;width:100%}
          .su-inp:focus,.su-inp:focus-within{outline:0;border-color:#1d5fe0;box-shadow:0 0 0 3px rgba(29,95,224,.15)}
          .su-inp:disabled{background:#f7f9fc}
          .su-phone,.su-pw{display:flex;align-items:center;gap:10px}
          .su-phone em{font-style:normal;color:#64748b;font-weight:600;padding-right:10px;border-right:1px solid #d5dceb}
          .su-phone input,.su-pw input{border:0;outline:0;font:inherit;color:inherit;background:transparent;min-width:0;flex:1;height:100%}
          .su-code{font-family:Consolas,"JetBrains Mono",monospace;letter-spacing:.04em}
          .su-check{display:flex;gap:9px;align-items:center;font-size:14px;color:#334766;cursor:pointer}
          .su-check input{width:18px;height:18px;accent-color:#1d5fe0}
          .su-link{background:none;border:0;padding:0;font:inherit;color:#1d5fe0;font-weight:600;cursor:pointer}
          .su-link:hover{text-decoration:underline}.su-link:focus-visible{outline:2px solid #1d5fe0;outline-offset:2px;border-radius:3px}
          .su-otp{display:flex;gap:10px}
          .su-otp input{width:54px;height:62px;box-sizing:border-box;border-radius:12px;border:1.5px solid #d5dceb;text-align:center;
            font:700 25px Consolas,"JetBrains Mono",monospace;color:#172544;outline:0;background:#fff}
          .su-otp input:focus{border-color:#1d5fe0;box-shadow:0 0 0 3px rgba(29,95,224,.15)}
          .su-otp input.full{border-color:#9cb6ec;background:#f5f8ff}
          .su-otp.ok input{border-color:#22a06b;background:#eefaf4}
          .su-otp.bad input{border-color:#dc2626;background:#fff5f5}
          .su-resend{margin:0;font-size:13.5px;color:#64748b}
          .su-grid{display:grid;grid-template-columns:1fr 1fr;gap:6px 16px}
          .su-grid .su-fld{gap:4px}.su-grid .su-fld small{min-height:15px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
          .su-seg{display:flex;background:#eef2f9;border-radius:11px;padding:4px;height:42px;box-sizing:border-box}
          .su-seg button{flex:1;border:0;border-radius:8px;background:transparent;font:inherit;font-size:14px;font-weight:600;color:#4b5b78;cursor:pointer}
          .su-seg button.on{background:#fff;color:#1d5fe0;box-shadow:0 1px 3px rgba(20,40,90,.16)}
          .su-seg button:focus-visible{outline:2px solid #1d5fe0}
          .su-meter{display:flex;gap:5px;margin-top:2px}.su-meter i{flex:1;height:5px;border-radius:3px;background:#e2e7f0}
          .su-meter.l1 i:nth-child(-n+1),.su-meter.l2 i:nth-child(-n+2){background:#f59e0b}
          .su-meter.l3 i:nth-child(-n+3){background:#84cc16}.su-meter.l4 i{background:#16a34a}
          .su-status{margin:0;padding:10px 12px;border-radius:10px;font-size:14px;background:#eef4ff;color:#1e3a6e}
          .su-status.err{background:#fff1f1;color:#b91c1c}
          .su-foot{display:flex;justify-content:space-between;align-items:center;gap:12px;margin-top:auto;flex-wrap:wrap;
            position:sticky;bottom:0;background:#fff;padding:10px 0 20px}
          .su-quiet{font-size:14px;color:#64748b}
          .su-btn{height:46px;min-width:200px;padding:0 22px;border:0;border-radius:11px;font:inherit;font-size:15.5px;font-weight:700;color:#fff;cursor:pointer;
            background:linear-gradient(90deg,#2f6bea,#5b45f0)}
          .su-btn:disabled{opacity:.6;cursor:wait}.su-btn:focus-visible{outline:3px solid rgba(29,95,224,.35);outline-offset:2px}
          .su-wait{margin:auto 0;padding-bottom:24px;display:flex;flex-direction:column;align-items:flex-start;gap:14px}
          .su-spin{width:34px;height:34px;border-radius:50%;border:4px solid #dbe4f7;border-top-color:#1d5fe0;animation:su-turn 1s linear infinite}
          @keyframes su-turn{to{transform:rotate(360deg)}}
          @media (prefers-reduced-motion:reduce){.su-spin{animation-duration:3s}}
          @media (max-width:700px){.su{grid-template-columns:1fr}.su-side{display:none}.su-grid{grid-template-columns:1fr}}
        </style>
        """;
}
