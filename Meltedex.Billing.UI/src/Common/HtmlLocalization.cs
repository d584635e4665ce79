/*
 * Translates visible captions on WebView2 pages through a message round trip: page script posts
 * the captions it found as a prefixed JSON array, a handler translates each with
 * UiLocalizer.TranslateHtmlCaption, and sends the map back to a page function. Attach walks a
 * control tree and wires every BlazorWebView once, waiting for its CoreWebView2 if needed. Refresh
 * asks loaded pages to reset so they ask again in the new language. AttachStaticAsync injects its
 * own scanner and observer into plain pages, while LocalizeStaticDocumentAsync does a single
 * collect, translate and replace pass.
 */
using System.Text;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Web.WebView2.Core;
using System.Windows.Forms;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// Puts whole strings into the page's own copy of the resource bundle.
/// </summary>
public static class HtmlLocalization
{
    /// <summary>
    /// Holds a marker per host; ConditionalWeakTable does not keep its keys alive, so a disposed
    /// host can still be collected.
    /// </summary>
    private static readonly ConditionalWeakTable<BlazorWebView, object> AttachedHosts = new();
    public static IReadOnlyDictionary<string, string> Payload(IEnumerable<string> keys)
    {
        var strings = new Dictionary<string, string>(StringComparer.Ordinal);
        // Duplicates are dropped by exact ordinal match, so "Save" and "save" both stay; each
        // value comes from UiLocalizer.Bilingual with a null second argument.
        foreach (var key in keys.Distinct(StringComparer.Ordinal))
            strings[key] = UiLocalizer.Bilingual(key, null);
        return strings;
    }

    public static string ScriptFor(IEnumerable<string> keys)
    {
        // Serialises to {"lang": code, "strings": {key: text}}, which the script assigns as a
        // literal object.
        var json = JsonSerializer.Serialize(new { lang = UiLocalizer.CurrentLanguageCode, strings = Payload(keys) });
        // The page's t() falls back to the key itself when a string is missing or null, and lang
        // falls back to 'en'.
        return new StringBuilder()
            .Append("window.DalrovioI18n=")
            .Append(json)
            .Append(';')
            .Append("window.t=function(k){var s=(window.DalrovioI18n||{}).strings||{};return s[k]!=null?s[k]:k;};")
            .Append("try{document.documentElement.lang=(window.DalrovioI18n||{}).lang||'en';}catch(e){}")
            .ToString();
    }

    private static string LanguageScript()
    {
        // Serialising the code yields a quoted JavaScript string literal ready to paste into the
        // script.
        var language = JsonSerializer.Serialize(UiLocalizer.CurrentLanguageCode);
        var accent = AccentName;
        // The accent call is appended only when AccentName is set, and is guarded so a page
        // without dalrovioAccent does not throw.
        return "try{document.documentElement.dataset.dalrovioLang=" + language + ";}catch(e){}"
            + (accent is null ? "" : "try{window.dalrovioAccent&&window.dalrovioAccent.apply(" + JsonSerializer.Serialize(accent) + ");}catch(e){}");
    }

    /// <summary>
    /// Read each time LanguageScript runs, so a change reaches a page with its next translation
    /// message or attach, not at once.
    /// </summary>
    public static string? AccentName { get; set; }

    public static void Attach(Control root)
    {
        foreach (var host in Descendants(root).OfType<BlazorWebView>())
            // Registered once per host.
            if (AttachedHosts.TryGetValue(host, out _) is false)
            {
                // The marker goes in before initialisation finishes, so calling Attach again while
                // waiting does not add a second handler.
                AttachedHosts.Add(host, new object());
                // If initialisation fails, the host stays marked and Attach never retries it.
                if (host.WebView.CoreWebView2 is not null)
                    AttachHost(host);
                else
                    host.WebView.CoreWebView2InitializationCompleted += (_, e) => { if (e.IsSuccess) AttachHost(host); };
            }
    }

    private static void AttachHost(BlazorWebView host)
    {
        var core = host.WebView.CoreWebView2;
        if (core is null) return;
        DesktopThemeBridge.Attach(core);
        try
        {
            // Any exception from these settings is swallowed so the message handler below is still
            // wired.
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
        }
        catch { }
        core.WebMessageReceived += async (_, e) =>
        {
            string message;
            try { message = e.TryGetWebMessageAsString(); } catch { return; }
            // Messages without this prefix are left for other listeners.
            if (!message.StartsWith("dalrovio:i18n:", StringComparison.Ordinal)) return;
            string[] keys;
            // The rest after the prefix must be a JSON string array, e.g.
            // 'dalrovio:i18n:["Save","Total"]' gives two keys; bad JSON ends the handler quietly
            // and a JSON null gives none.
            try { keys = JsonSerializer.Deserialize<string[]>(message["dalrovio:i18n:".Length..]) ?? []; } catch { return; }
            // The owning form's caption is passed as the screen; it is null when the host is not
            // on a form.
            var screen = host.FindForm()?.Text;
            // Blank and duplicate keys are filtered first, since ToDictionary throws on a repeated
            // key.
            var json = JsonSerializer.Serialize(keys.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToDictionary(x => x, x => UiLocalizer.TranslateHtmlCaption(x, screen), StringComparer.Ordinal));
            // The language script runs ahead of the translations so the page's language marker
            // already matches them.
            try { await core.ExecuteScriptAsync(LanguageScript() + "window.dalrovioApplyTranslations && window.dalrovioApplyTranslations(" + json + ");"); } catch { }
        };
        // Initial pass: reset if the page defines it, otherwise scan; not awaited.
        _ = core.ExecuteScriptAsync(LanguageScript() + "window.dalrovioResetTranslations ? window.dalrovioResetTranslations() : (window.dalrovioI18nScan && window.dalrovioI18nScan());");
    }

    /// <summary>Re-runs the new bundle's booked-key translations on controls whose pages stayed loaded.</summary>
    public static void Refresh(Control root)
    {
        // Hosts with no CoreWebView2 yet are skipped; they get their first pass when
        // initialisation completes.
        foreach (var host in Descendants(root).OfType<BlazorWebView>())
            if (host.WebView.CoreWebView2 is { } core) try
            {
                // Resets too: the keys are already translated, so the plain re-apply would leave
                // them wearing the old language.
                _ = core.ExecuteScriptAsync("window.dalrovioResetTranslations && window.dalrovioResetTranslations();");
            }
            catch { /* the page is gone */ }
    }

    private static readonly ConditionalWeakTable<CoreWebView2, object> AttachedStaticDocuments = new();

    /// <summary>Observes static WebView2 pages and asks C# to translate new visible captions.</summary>
    public static async Task AttachStaticAsync(CoreWebView2 core, string? screen = null)
    {
        // Runs on every call, outside the once-only guard below.
        DesktopThemeBridge.Attach(core);
        // The handler is wired once per core, but the script further down is injected on every
        // call.
        if (AttachedStaticDocuments.TryGetValue(core, out _) is false)
        {
            AttachedStaticDocuments.Add(core, new object());
            core.WebMessageReceived += async (_, e)
                =>
            {
                string message;
                try { message = e.TryGetWebMessageAsString(); } catch { return; }
                if (!message.StartsWith("dalrovio:static-i18n:", StringComparison.Ordinal)) return;
                string[] captions;
                try { captions = JsonSerializer.Deserialize<string[]>(message["dalrovio:static-i18n:".Length..]) ?? []; } catch { return; }
                // Same filtering as for Blazor hosts, so ToDictionary never meets a blank or
                // repeated caption.
                var map = captions.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToDictionary(x => x, x => UiLocalizer.TranslateHtmlCaption(x, screen), StringComparer.Ordinal);
                // Applies the already-translated map.
                try { await core.ExecuteScriptAsync("window.dalrovioStaticApply && window.dalrovioStaticApply(" + JsonSerializer.Serialize(map) + ");"); } catch { }
            };
        }
        // Installs once per document and afterwards only rescans. originals keeps each text node's
        // first-seen text, so later passes match the source caption rather than its translation;
        // requested posts each caption once per document; apply keeps surrounding whitespace, so "
        // Total " becomes "  " + map["Total"] + " ". The observer rescans on any DOM change, and
        // script and style text is skipped.
        await core.ExecuteScriptAsync("""
(() => {
  if (window.dalrovioStaticScan) { window.dalrovioStaticScan(); return; }
  const originals=new WeakMap(), requested=new Set();
  const nodes=()=>{const a=[],w=document.createTreeWalker(document.body,NodeFilter.SHOW_TEXT);let n;
    while((n=w.nextNode())){const p=n.parentElement;if(!p||p.closest('script,style'))continue;
      const v=(originals.get(n)??n.nodeValue??'').trim();if(v){if(!originals.has(n))originals.set(n,n.nodeValue??'');a.push([n,v]);}}return a;};
  window.dalrovioStaticApply=map=>{for(const [n,v] of nodes()){if(map[v]==null)continue;
    const raw=originals.get(n)??n.nodeValue??'',lead=raw.match(/^\s*/)?.[0]??'',tail=raw.match(/\s*$/)?.[0]??'';
    n.nodeValue=lead+map[v]+tail;}};
  window.dalrovioStaticScan=()=>{const fresh=[];for(const [,v] of nodes())if(!requested.has(v)){requested.add(v);fresh.push(v);}
    if(fresh.length)chrome.webview.postMessage('dalrovio:static-i18n:'+JSON.stringify(fresh));};
  new MutationObserver(()=>window.dalrovioStaticScan()).observe(document.body,{subtree:true,childList:true,characterData:true});
  window.dalrovioStaticScan();
})();
""");
    }

    /// <summary>
    /// A single pass with no observer and no once-only guard, so text added later stays
    /// untranslated.
    /// </summary>
    public static async Task LocalizeStaticDocumentAsync(CoreWebView2 core, string? screen = null)
    {
        var json = await core.ExecuteScriptAsync("""
JSON.stringify((()=>{const a=[],w=document.createTreeWalker(document.body,NodeFilter.SHOW_TEXT);let n;
  while((n=w.nextNode())){const p=n.parentElement;if(!p||p.closest('script,style'))continue;
    const v=(n.nodeValue||'').trim();if(v)a.push(v);}return [...new Set(a)];})())
""");
        // ExecuteScriptAsync returns the result as JSON, and the script's result is itself a JSON
        // string, so the first Deserialize gives the array text and the second the array.
        var captions = JsonSerializer.Deserialize<string[]>(JsonSerializer.Deserialize<string>(json) ?? "[]") ?? [];
        // The page already removed duplicates with a Set, so ToDictionary sees each caption once.
        var map = captions.ToDictionary(
            x => x,
            x => UiLocalizer.TranslateHtmlCaption(x, screen),
            StringComparer.Ordinal);
        // The serialised map is appended as the argument of the function expression.
        await core.ExecuteScriptAsync("""
((map)=>{const w=document.createTreeWalker(document.body,NodeFilter.SHOW_TEXT);let n;
  while((n=w.nextNode())){const p=n.parentElement;if(!p||p.closest('script,style'))continue;
    const raw=n.nodeValue||'',v=raw.trim();if(map[v]==null)continue;
    n.nodeValue=(raw.match(/^\s*/)?.[0]??'')+map[v]+(raw.match(/\s*$/)?.[0]??'');}})(
""" + JsonSerializer.Serialize(map) + ");");
    }

    /// <summary>
    /// Depth-first, parent before children; root itself is not returned.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var nested in Descendants(child)) yield return nested;
        }
    }
}
