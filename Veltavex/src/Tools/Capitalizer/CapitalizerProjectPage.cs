/*
 * Builds the whole Capitalizer Studio page as one HTML string for a WebView host. Every button
 * calls capPost, which reads the form at that moment and posts a JSON 'studio_action' message with
 * tool 'solve.capitalizer', the button's sub_action and the form payload. Results come back as a
 * 'veltavex:action-result' DOM event, which updates the status line, the review token, the sample
 * fields and the preview rows. The uiState passed to Render is embedded once as JSON and sent back
 * unchanged in every payload, so the host keeps its state in the page rather than between calls.
 */
using System.Text;
using Veltavex.Shared.Core;

namespace Veltavex.Tools.Capitalizer;

/// <summary>
/// The Capitalizer Studio page: option form, preview table and the buttons that post
/// CapitalizerProjectStudio's sub-actions (preview, dryrun, apply, focus, open_view, exports).
/// </summary>
public static class CapitalizerProjectPage
{
    public static string Render(string lang, IDictionary<string, object?> uiState)
    {
        // Any lang other than "en", compared without case and including null, gives the
        // first-argument labels of L and lang='tr' on the page.
        bool isEn = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
        // L picks the label for the page language and HTML-escapes it, so labels can go straight
        // into markup and attributes.
        string L(string tr, string en) => PyText.HtmlEscape(isEn ? en : tr);
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html><html lang='").Append(isEn ? "en" : "tr").Append("'><head><meta charset='utf-8'><title>Capitalizer Studio</title></head><body>");
        html.Append("<h2>Capitalizer Studio</h2><div><label>").Append(L("Dönüşüm", "Mode")).Append(" <select id='mode'>");
        // The option values are the mode keys written without escaping, and only the visible
        // labels are escaped; the selected key is what capPayload sends as mode.
        foreach (var mode in CapitalizerProjectOptions.GetModeLabels(isEn))
            html.Append("<option value='").Append(mode.Key).Append("'>").Append(PyText.HtmlEscape(mode.Value)).Append("</option>");
        html.Append("</select></label> <label>").Append(L("Kapsam", "Scope")).Append(" <select id='scope'><option value='all'>")
            .Append(L("Tüm proje", "Entire project")).Append("</option><option value='current_view'>").Append(L("Aktif görünüş", "Active view"))
            .Append("</option><option value='selected'>").Append(L("Seçili elemanlar", "Selected elements")).Append("</option></select></label>");
        html.Append(" <label><input type='checkbox' id='turkish' checked> Türkçe</label> <label><input type='checkbox' id='trim'> ")
            .Append(L("Boşlukları kırp", "Trim spaces")).Append("</label></div><div>");
        foreach (var kind in CapitalizerProjectOptions.Categories.Keys)
        {
            // Only these four category keys start checked; capPayload sends whatever category
            // boxes are checked when a button is pressed as the targets list.
            bool on = kind is "notes" or "rooms" or "views" or "sheets";
            html.Append("<label><input type='checkbox' class='target' value='").Append(kind).Append(on ? "' checked> " : "'> ")
                .Append(PyText.HtmlEscape(CapitalizerProjectOptions.GetCategoryLabel(kind, isEn))).Append("</label> ");
        }
        html.Append("</div><div><input id='find' placeholder='").Append(L("Bul", "Find")).Append("'> <input id='replace' placeholder='")
            .Append(L("Değiştir", "Replace")).Append("'> <input id='sample_text' placeholder='").Append(L("Örnek metin", "Sample text"))
            .Append("'> <span id='sample_output'></span></div><div>");
        // Each tuple is the sub_action string posted by its button plus its two labels; open_view
        // is posted only from the link inside a preview row, never from this bar.
        foreach (var (action, tr, en) in new[]
        {
            ("preview", "Önizle", "Preview"), ("sample_transform", "Örneği dönüştür", "Transform sample"), ("load_sample", "Örnek yükle", "Load sample"),
            ("dryrun", "Dry-Run", "Dry-Run"), ("apply", "Uygula", "Apply"), ("focus", "Seç", "Select"),
            ("export_csv", "CSV", "CSV"), ("export_xlsx", "Excel", "Excel"), ("export_html_report", "HTML rapor", "HTML report"),
        })
            html.Append("<button onclick=\"capPost('").Append(action).Append("')\">").Append(L(tr, en)).Append("</button> ");
        html.Append("</div><div id='status'></div><table><thead><tr><th></th><th>ID</th><th>").Append(L("Grup", "Group")).Append("</th><th>")
            .Append(L("Mevcut", "Current")).Append("</th><th>").Append(L("Yeni", "Proposed")).Append("</th><th>").Append(L("Durum", "Status"))
            .Append("</th></tr></thead><tbody id='rows'></tbody></table>");
        html.Append("<script>var capReview='';var capState=").Append(Json.Dumps(uiState ?? new Dictionary<string, object?>()).Replace("<", "\\u003c")).Append(";");
        // capPost copies the keys of extra over the payload, and sends nothing when chrome.webview
        // is absent; the result handler replaces capReview when review is present and clears it
        // after applied; rows are rebuilt with capEsc, which escapes text through textContent, and
        // a row's checkbox starts checked when its ready flag is set; checked row boxes become
        // selected_ids on the next post.
        html.Append(@"function capVal(id){return document.getElementById(id).value;}
function capPayload(){var t=[];document.querySelectorAll('.target:checked').forEach(function(c){t.push(c.value);});
var s=[];document.querySelectorAll('.row-check:checked').forEach(function(c){s.push(c.value);});
return {mode:capVal('mode'),scope:capVal('scope'),turkish:document.getElementById('turkish').checked,trim:document.getElementById('trim').checked,
find:capVal('find'),replace:capVal('replace'),sample_text:capVal('sample_text'),targets:t,selected_ids:s,review:capReview,ui_state:capState};}
function capPost(a,extra){var p=capPayload();if(extra){for(var k in extra)p[k]=extra[k];}
if(window.chrome&&window.chrome.webview)window.chrome.webview.postMessage(JSON.stringify({action:'studio_action',tool:'solve.capitalizer',sub_action:a,payload:p}));}
function capEsc(s){var d=document.createElement('div');d.textContent=s==null?'':String(s);return d.innerHTML;}
window.addEventListener('veltavex:action-result',function(e){var r=e.detail||{};document.getElementById('status').textContent=r.message||'';
if(r.review!==undefined)capReview=r.review;if(r.applied)capReview='';if(r.sample_output!==undefined)document.getElementById('sample_output').textContent=r.sample_output;
if(r.sample)document.getElementById('sample_text').value=r.sample;
if(r.rows){var b='';r.rows.forEach(function(x){b+='<tr><td><input type=checkbox class=row-check value=""'+capEsc(x.id)+'""'+(x.ready?' checked':'')+'></td><td>'+capEsc(x.id)+
(x.can_open_view?' <a href=# onclick=""capPost(\'open_view\',{element_id:\''+capEsc(x.id)+'\'});return false;"">&#8599;</a>':'')+'</td><td>'+capEsc(x.kind)+'</td><td>'+capEsc(x.before)+'</td><td>'+capEsc(x.after)+'</td><td>'+capEsc(x.status)+'</td></tr>';});
document.getElementById('rows').innerHTML=b;}});</script></body></html>");
        // The page is returned as one string; nothing is cached between calls.
        return html.ToString();
    }
}
