/*
 * Prepares a tool page for the studio WebView. EnhanceStudioHtmlForWebView runs the HTML through
 * branding, an optional command deck, the icon badge and accessibility passes, then adds a single
 * script built from StudioBridgeScript, the native deck helpers and the language payload. The id
 * on that script acts as a marker: a page that already carries it gets the passes again but no
 * second script. The page-side functions post JSON in the shapes StudioWebMessageRouter parses,
 * and they expose the callbacks that the router's replies invoke, such as
 * __veltavexOnStudioActionResult and __veltavexOnCredentialResult.
 */
using System;

namespace Veltavex.Shared.Studio
{
    public static partial class ThemeShell
    {
        /// <summary>
        /// Makes a tool page ready for the studio web view: branding, accessibility, the tool's
        /// command deck and icon badge, and one script with the page side of the studio bridge,
        /// the native deck helpers and the language catalogue. Each part is added once, so the
        /// page may come through here again (for example on a reload).
        /// </summary>
        public static string EnhanceStudioHtmlForWebView(string html, string toolKey, string deckHtml = null, string lang = null)
        {
            // The language is normalised once and used by both the accessibility pass and the
            // language payload, so the two agree. A null lang falls back to the current UI
            // language.
            var norm = Core.UiI18n.NormalizeLang(lang ?? GetUiLanguage());
            html = InjectVeltavexBrandingIntoHtml(html ?? string.Empty);
            // The deck is skipped when the page already has an element with the id
            // prmToolSpecificStudioDeck, whether or not the id is quoted and with spaces allowed
            // around "=". A blank deckHtml adds no deck at all.
            if (!string.IsNullOrWhiteSpace(deckHtml) && !System.Text.RegularExpressions.Regex.IsMatch(html, @"\bid\s*=\s*[""']?prmToolSpecificStudioDeck\b"))
                html = InsertStudioDeckMarkup(html, toolKey, deckHtml);
            // The badge is injected before the accessibility pass, so that pass also sees the
            // badge markup.
            html = EnsureHtmlWcagA11y(InjectToolIconBadgeIfMissing(html, toolKey), norm);
            // Any occurrence of the marker text counts, not only the script tag itself. The passes
            // above have already run by this point.
            if (html.Contains("veltavex-studio-bridge")) return html;
            // All three parts share one script element, so the single marker id covers every one
            // of them.
            var script = "<script id=\"veltavex-studio-bridge\">" + StudioBridgeScript(toolKey) + NativeDeckBridgeScript
                         + Core.UiI18n.BuildI18nJsPayload(norm, html) + "</script>";
            // The script goes before the last </body>, so the markup it looks up exists when it runs.
            int end = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
            // The case-insensitive search also matches </BODY>. A page with no </body>, such as a
            // bare fragment, gets the script appended at its end.
            return end >= 0 ? html.Substring(0, end) + script + html.Substring(end) : html + script;
        }

        /// <summary>
        /// Page side of the studio bridge. Every message goes through chrome.webview.postMessage in
        /// the shapes StudioWebMessageRouter reads; the toast, operation alert, progress line and
        /// command bar are defined only where the page has none of its own.
        /// </summary>
        private static string StudioBridgeScript(string toolKey)
        {
            // def installs a global only where none is a function yet, so a page's own handlers
            // take precedence. Each studio_action message carries TOOL as its tool and defaults
            // sub_action to 'run'. For progress, current 3 and total 4 give round(300/4)=75%, a
            // missing or zero total counts as 100, and completed, error or cancelled collapse the
            // bar to 0. Every toast call restarts its 5-second hide timer. A command bar config
            // left in __prmPendingCmdBarConfig is registered after DOMContentLoaded, or at once if
            // parsing is done. The doubled quotes in the selectors become single quotes in the
            // script.
            return "(function(){var TOOL=" + ScriptJson(toolKey ?? string.Empty) + @";
function post(m){if(window.chrome&&window.chrome.webview&&window.chrome.webview.postMessage)window.chrome.webview.postMessage(typeof m==='string'?m:JSON.stringify(m));}
function def(n,f){if(typeof window[n]!=='function')window[n]=f;}
function el(id,tag,css){var e=document.getElementById(id);if(!e&&document.body){e=document.createElement(tag||'div');e.id=id;e.style.cssText=css;document.body.appendChild(e);}return e;}
def('__veltavexStudioAction',function(sub,payload,callback){var m={action:'studio_action',tool:TOOL,sub_action:String(sub||'run'),payload:payload||{}};if(callback)m.callback=callback;post(m);return false;});
def('__sendRevitBridgeUri',function(uri){post(String(uri||''));return false;});
def('__veltavexSaveSecret',function(service,secret){post({action:'save_credential',service:service,secret:secret});});
def('__veltavexDeleteSecret',function(service){post({action:'delete_credential',service:service});});
def('__veltavexCheckSecret',function(service){post({action:'check_credential',service:service});});
def('__veltavexShowToast',function(message,kind){var t=el('prmStudioToast','div','position:fixed;right:16px;bottom:64px;z-index:10001;max-width:420px;padding:10px 14px;border-radius:8px;font:13px Segoe UI,sans-serif;color:#fff;box-shadow:0 6px 18px rgba(15,23,42,.3)');if(!t)return;t.style.background=kind==='error'?'#B91C1C':kind==='warning'?'#B45309':'#1D4ED8';t.textContent=String(message||'');t.style.display=t.textContent?'block':'none';clearTimeout(t.__h);t.__h=setTimeout(function(){t.style.display='none';},5000);});
def('__veltavexUpdateProgress',function(current,total,phase,state){var b=el('prmStudioProgress','div','position:fixed;left:0;top:0;height:3px;z-index:10002;background:#2563EB;transition:width .2s');if(!b)return;var p=Math.max(0,Math.min(100,Math.round(Number(current||0)*100/Math.max(1,Number(total||100)))));b.style.width=(state==='completed'||state==='error'||state==='cancelled'?0:p)+'%';b.title=String(phase||'');});
def('__veltavexShowOperationAlert',function(state,message,percent){window.__veltavexUpdateProgress(percent,100,message,state);window.__veltavexShowToast(message,state==='error'?'error':state==='cancelled'||state==='warning'?'warning':'info');});
def('__veltavexOnStudioActionResult',function(r){if(r&&(r.status_message_tr||r.message))window.__veltavexShowToast(r.status_message_tr||r.message,r.ok===false?'error':'info');});
def('__veltavexOnCredentialResult',function(r){if(r)window.__veltavexShowToast(r.ok?(r.has_secret?'✓ '+r.masked_preview:'✓'):String(r.error||'error'),r.ok?'info':'error');});
var bar=null,cfg=null;
function button(b,primary){var x=document.createElement('button');x.type='button';x.textContent=b.label||b.id;x.setAttribute('data-cmd',b.id||'');x.style.cssText='margin-left:8px;padding:7px 14px;border-radius:7px;border:1px solid #2563EB;font:600 13px Segoe UI,sans-serif;cursor:pointer;'+(primary?'background:#2563EB;color:#fff':'background:#fff;color:#1D4ED8');x.onclick=function(){var f=b.action||b.onClick;if(!x.disabled&&typeof f==='function')f();};return x;}
def('__veltavexRegisterCommandBar',function(c){cfg=c||{};bar=el('prmCommandBar','div','position:fixed;left:0;right:0;bottom:0;z-index:10000;display:flex;align-items:center;justify-content:flex-end;padding:8px 16px;background:rgba(248,250,252,.96);border-top:1px solid #CBD5E1');if(!bar)return;bar.innerHTML='';var s=document.createElement('span');s.id='prmCommandSync';s.style.cssText='margin-right:auto;font:12px Segoe UI,sans-serif;color:#475569';bar.appendChild(s);(cfg.secondary||[]).forEach(function(b){bar.appendChild(button(b,false));});if(cfg.primary)bar.appendChild(button(cfg.primary,true));if(document.body)document.body.style.paddingBottom='56px';});
def('__veltavexSetCommandSync',function(text,tone){var s=document.getElementById('prmCommandSync');if(s){s.textContent=String(text||'');s.style.color=tone==='error'?'#B91C1C':tone==='ready'?'#15803D':'#475569';}});
def('__veltavexUpdateCommandBar',function(u){if(!bar||!cfg||!u)return;var p=bar.querySelector('[data-cmd=""'+((cfg.primary&&cfg.primary.id)||'')+'""]');var label=u.primaryLabel||(u.primary&&u.primary.label);var off=u.primaryDisabled!=null?u.primaryDisabled:(u.primary?u.primary.disabled:null);if(p&&label)p.textContent=label;if(p&&off!=null)p.disabled=!!off;
Object.keys(u.enabled||{}).forEach(function(id){var x=bar.querySelector('[data-cmd=""'+id+'""]');if(x)x.disabled=!u.enabled[id];});
if(u.selectionCount!=null&&!u.syncText)window.__veltavexSetCommandSync(String(u.selectionCount),'idle');if(u.syncText)window.__veltavexSetCommandSync(u.syncText,u.syncTone);});
function pending(){if(window.__prmPendingCmdBarConfig){var c=window.__prmPendingCmdBarConfig;window.__prmPendingCmdBarConfig=null;window.__veltavexRegisterCommandBar(c);}}
if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',pending);else pending();
})();";
        }
    }
}
