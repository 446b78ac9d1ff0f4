/*
 * Builds one self-contained HTML page that catalogs the ribbon tools, the audit engines and the
 * role playbooks held in the class's static arrays. Logo, icons and fonts are inlined from
 * BrandAssets, so the page needs no external files. The method first renders each repeated block
 * (playbook steps, tool cards, engine domain options, engine table rows and panel filter buttons)
 * into its own StringBuilder. It then splices these and the KPI counts into one interpolated
 * template. Filtering, search, theme and language switching run in the embedded script, which
 * reads the data-* attributes written here. Launch buttons hand a JSON message to a WebView2 host
 * when one is present and otherwise show a status banner.
 */
using System;
using System.Linq;
using System.Text;

namespace Veltavex.UI
{
    public static partial class MasterToolGuide
    {
        /// <summary>
        /// Both arguments only feed the two header pills. Null, empty or whitespace-only values are
        /// replaced by fixed defaults, and nothing else on the page depends on them.
        /// </summary>
        public static string BuildStandaloneHtml(string modelName = null, string revitVersion = null)
        {
            // The logo is embedded as a data URI, so the returned string carries every image it
            // displays.
            string logoSrc = BrandAssets.GetLogoDataUri();
            // The light and dark variants of the header icon are both emitted. CSS shows one at a
            // time based on the root data-theme attribute or the prm-dark class.
            string icoLight = BrandAssets.GetToolIconDataUri("solve.about", false);
            string icoDark = BrandAssets.GetToolIconDataUri("solve.about", true);
            // fontCss is placed raw at the top of the style block. It is an interpolation hole, so
            // any braces it contains need no doubling, unlike the literal CSS after it.
            string fontCss = BrandAssets.GetFontFaceCss();
            // Trim applies only to a supplied value. Whitespace such as "  " counts as missing and
            // yields "Aktif Revit Modeli". The result is HTML-escaped where it is placed in the
            // header.
            string safeModel = string.IsNullOrWhiteSpace(modelName) ? "Aktif Revit Modeli" : modelName.Trim();
            // Same defaulting rule as the model name. The default version text appears verbatim in
            // the Revit pill when no version is given.
            string safeVersion = string.IsNullOrWhiteSpace(revitVersion) ? "2022-2026" : revitVersion.Trim();

            // autoFixCount counts engines with supportsRemediation set, and the remainder is shown
            // as read-only, so the two KPI numbers add up to s_engines.Length. The same
            // autoFixCount also labels the remediation-only checkbox above the engine table.
            int autoFixCount = s_engines.Count(e => e.supportsRemediation);
            int readOnlyCount = s_engines.Length - autoFixCount;

            // Each playbook becomes one card whose data-role carries the escaped roleId. Steps are
            // rendered in the order they appear in pb.steps, and the displayed "Adım" number comes
            // from st.step, not from the step's position.
            var playbooksSb = new StringBuilder();
            foreach (var pb in s_playbooks)
            {
                var stepsSb = new StringBuilder();
                foreach (var st in pb.steps)
                {
                    // The step-to-tool lookup compares canonical ids case-insensitively and takes
                    // the first match. When no tool matches, toolInfo is null.
                    var toolInfo = s_tools.FirstOrDefault(t => string.Equals(t.canonicalId, st.canonicalId, StringComparison.OrdinalIgnoreCase));
                    // Example: a step whose canonicalId differs from a tool's only in case still
                    // picks up that tool's ribbonTitle. A step naming an id absent from s_tools
                    // shows its own st.toolId as the label instead.
                    string ribbonName = toolInfo?.ribbonTitle ?? st.toolId;
                    // The step button calls focusToolById. That function sets the panel filter to
                    // ALL and clears the search box. It must call applySearch again after
                    // clearing, because setPanel already filtered with the old query. It then
                    // smoothly scrolls to the first card whose data-canonical equals the id. That
                    // comparison is case-sensitive, unlike the lookup above.
                    stepsSb.Append($"<li class=\"pb-step\"><button type=\"button\" class=\"pb-step-btn\" onclick=\"focusToolById('{EscJsAttr(st.canonicalId)}')\"><span class=\"pb-step-num\">Adım {st.step}</span><span class=\"pb-step-tool\">{EscHtml(ribbonName)}</span></button><div class=\"pb-step-desc\">{EscHtml(st.actionTr)}</div></li>");
                }
                // Only the playbook's own fields are escaped here. stepsSb is inserted as
                // already-built markup, so escaping it again would show the tags as text.
                playbooksSb.Append($"<article class=\"pb-card\" data-role=\"{EscHtml(pb.roleId)}\"><h3 class=\"pb-title\">{EscHtml(pb.roleTitleTr)}</h3><p class=\"pb-sub\">{EscHtml(pb.roleSubtitleTr)}</p><ol class=\"pb-steps\">{stepsSb}</ol></article>");
            }

            // Each card's launch button calls runRevitTool. That function sends the JSON string
            // {cmd: "launch_tool", toolId} through window.chrome.webview.postMessage when that
            // function exists. Otherwise it only shows the selected id and a hint in the action
            // banner. The print stylesheet hides the button.
            var toolsSb = new StringBuilder();
            // Each tool yields one card article. The script's panel filter, text search and focus
            // lookup read its data-panel, data-search and data-canonical attributes, so renaming
            // them here means changing the script in the same template.
            foreach (var t in s_tools)
            {
                // Both icon variants are fetched per tool and inserted unescaped as img src
                // values. CSS shows the light one by default and swaps to the dark one when the
                // root has data-theme="dark" or the prm-dark class. toggleGuideTheme sets both
                // together.
                string iL = BrandAssets.GetToolIconDataUri(t.canonicalId, false);
                string iD = BrandAssets.GetToolIconDataUri(t.canonicalId, true);

                // The four lists are built separately so the Turkish and English columns can sit
                // in their own lang-tr and lang-en containers. Every item is HTML-escaped on its
                // own, and an empty source collection yields an empty list element.
                var stepsTrSb = new StringBuilder();
                foreach (var st in t.workflowStepsTr) stepsTrSb.Append($"<li>{EscHtml(st)}</li>");

                var stepsEnSb = new StringBuilder();
                foreach (var st in t.workflowStepsEn) stepsEnSb.Append($"<li>{EscHtml(st)}</li>");

                var hlTrSb = new StringBuilder();
                foreach (var h in t.buttonHighlightsTr) hlTrSb.Append($"<li>{EscHtml(h)}</li>");

                var hlEnSb = new StringBuilder();
                foreach (var h in t.buttonHighlightsEn) hlEnSb.Append($"<li>{EscHtml(h)}</li>");

                var capsSb = new StringBuilder();
                // Each capability string goes through FormatCapabilityLabel before escaping. This
                // gives one tag per entry in stored order, with duplicates kept.
                foreach (var c in t.capabilities)
                {
                    capsSb.Append($"<span class=\"cap-tag\">{EscHtml(FormatCapabilityLabel(c))}</span>");
                }
                // A highlighted HTML-report tag is added only when the tool flags report support
                // and its capabilities do not already contain the exact string "html_report".
                // Example: htmlReportSupported true with capabilities ["dry_run"] gets the extra
                // tag; with ["html_report"] it does not, because that entry already produced a tag
                // above.
                if (t.htmlReportSupported && !t.capabilities.Contains("html_report"))
                {
                    capsSb.Append("<span class=\"cap-tag cap-html\">HTML Rapor</span>");
                }

                // The tier badge is decided per tool by AccessControl.IsEvergreenTrialTool. Both
                // language variants sit inside the badge, and the CSS shows the one matching the
                // root data-lang.
                bool evergreen = Veltavex.Core.AccessControl.IsEvergreenTrialTool(t.canonicalId);
                // The badge markup is a fixed literal, so it is inserted without escaping. Its
                // span.lang-en switches to inline display in English mode.
                string tierBadge = evergreen 
                    ? "<span class=\"tier-badge tier-free\"><span class=\"lang-tr\">Deneme Sonrası Süresiz Ücretsiz</span><span class=\"lang-en\">Free After Trial</span></span>" 
                    : "<span class=\"tier-badge tier-pro\"><span class=\"lang-tr\">Pro • 14 Gün Deneme</span><span class=\"lang-en\">Pro • 14-Day Trial</span></span>";
                
                // The search text joins ids, panel, titles, purposes, the tier wording in both
                // languages, all steps, highlights and raw capability ids, so "Pro" or "Ücretsiz"
                // can match on tier alone. A null scalar field adds an empty string.
                // matchesTrQuery tries three passes: first a substring after Turkish-aware
                // lowercasing, then a pass with "/", "-", "(", ")", "," and "." turned into single
                // spaces, and last a pass with ç, ğ, ı, ö, ş and ü folded to ASCII. Example: "ic
                // cephe" finds "İç Cephe" only in the third pass.
                string searchPayload = t.canonicalId + " " + t.toolId + " " + t.panel + " " + t.ribbonTitle + " " + t.turkishTitle + " " + t.englishTitle + " " + t.purposeTr + " " + t.purposeEn + " " + (evergreen ? "Deneme Sonrası Süresiz Ücretsiz Free After Trial" : "Pro 14 Gün Deneme Pro 14-Day Trial") + " " + string.Join(" ", t.workflowStepsTr) + " " + string.Join(" ", t.workflowStepsEn) + " " + string.Join(" ", t.buttonHighlightsTr) + " " + string.Join(" ", t.buttonHighlightsEn) + " " + string.Join(" ", t.capabilities);

                // The English title and purpose fall back to the Turkish text when empty or
                // whitespace, so the English view shows Turkish text rather than nothing. The
                // details element renders open. Its summary counts come from the Turkish and
                // English lists separately, so the two summaries can show different numbers.
                toolsSb.Append($"<article class=\"tool-card\" data-panel=\"{EscHtml(t.panel)}\" data-canonical=\"{EscHtml(t.canonicalId)}\" data-tool=\"{EscHtml(t.toolId)}\" data-search=\"{EscHtml(searchPayload)}\">" +
                               $"<div class=\"tc-head\"><div class=\"tc-ico-wrap\"><img class=\"tool-ico-light\" src=\"{iL}\" alt=\"{EscHtml(t.ribbonTitle)}\" /><img class=\"tool-ico-dark\" src=\"{iD}\" alt=\"{EscHtml(t.ribbonTitle)}\" /></div><div class=\"tc-title-wrap\"><div class=\"tc-meta\"><span class=\"panel-badge\">{EscHtml(t.panel)}</span>{tierBadge}<span class=\"canon-code\">{EscHtml(t.canonicalId)}</span></div><h3 class=\"tc-ribbon\">{EscHtml(t.ribbonTitle)}</h3><div class=\"tc-tr lang-tr\">{EscHtml(t.turkishTitle)}</div><div class=\"tc-tr lang-en\">{EscHtml(string.IsNullOrWhiteSpace(t.englishTitle) ? t.turkishTitle : t.englishTitle)}</div></div></div>" +
                               $"<div class=\"tc-purpose lang-tr\"><strong>Ne İşe Yarar?</strong><p>{EscHtml(t.purposeTr)}</p></div><div class=\"tc-purpose lang-en\"><strong>What It Does</strong><p>{EscHtml(string.IsNullOrWhiteSpace(t.purposeEn) ? t.purposeTr : t.purposeEn)}</p></div>" +
                               $"<details class=\"tc-details\" open><summary><span class=\"lang-tr\">Nasıl Çalışır? &amp; Düğme Özeti ({t.workflowStepsTr.Count} adım / {t.buttonHighlightsTr.Count} özellik)</span><span class=\"lang-en\">How It Works &amp; Key Actions ({t.workflowStepsEn.Count} steps / {t.buttonHighlightsEn.Count} highlights)</span></summary>" +
                               "<div class=\"tc-cols lang-tr\">" +
                               $"<div><h4>Nasıl Çalışır?</h4><ol class=\"tc-list\">{stepsTrSb}</ol></div>" +
                               $"<div><h4>Öne Çıkan Özellikler &amp; Düğmeler</h4><ul class=\"tc-list\">{hlTrSb}</ul></div>" +
                               "</div>" +
                               "<div class=\"tc-cols lang-en\">" +
                               $"<div><h4>Workflow</h4><ol class=\"tc-list\">{stepsEnSb}</ol></div>" +
                               $"<div><h4>Key Capabilities &amp; Actions</h4><ul class=\"tc-list\">{hlEnSb}</ul></div>" +
                               "</div>" +
                               "</details>" +
                               $"<div class=\"tc-foot\"><div class=\"tc-caps\">{capsSb}</div>" +
                               $"<button type=\"button\" class=\"tc-launch-btn\" onclick=\"runRevitTool('{EscJsAttr(t.canonicalId)}')\"><span class=\"lang-tr\">Revit'te Çalıştır</span><span class=\"lang-en\">Launch in Revit</span></button></div>" +
                               "</article>");
            }

            // The first option's value is the literal "ALL", which applySearch treats as no domain
            // filter. Its label text, including the engine count, is fixed and is not computed
            // from s_engines.
            var domainOptsSb = new StringBuilder();
            domainOptsSb.Append("<option value=\"ALL\">Tüm Disiplinler (75 Motor)</option>");
            // Engines are grouped by the pair of domain and Turkish label, then sorted by label.
            // Anonymous-type keys compare by both values, so two engines sharing a domain but
            // carrying different labels produce two options with the same value. Each option shows
            // its group size, e.g. a label covering 6 engines reads "… (6)".
            var domains = s_engines.GroupBy(e => new { e.domain, e.domainLabelTr }).OrderBy(g => g.Key.domainLabelTr);
            foreach (var dGroup in domains)
            {
                // The option value is the domain, HTML-escaped. The script compares it with each
                // row's data-domain using strict equality, and both sides are written from the
                // same e.domain field.
                domainOptsSb.Append($"<option value=\"{EscHtml(dGroup.Key.domain)}\">{EscHtml(dGroup.Key.domainLabelTr)} ({dGroup.Count()})</option>");
            }

            // Rows are written in s_engines order, not grouped by domain or sorted by wave. The
            // domain select only hides rows and never reorders them.
            var engineRowsSb = new StringBuilder();
            foreach (var e in s_engines)
            {
                // The chip is chosen from supportsRemediation alone. The same flag is written as
                // data-rem "1" or "0", which the remediation-only checkbox filters on.
                string rmChip = e.supportsRemediation
                    ? $"<span class=\"rem-badge rem-yes\">Auto-Fix</span>"
                    : $"<span class=\"rem-badge rem-no\">Salt Okunur</span>";
                
                // The engine search text includes the literal "wave" plus the wave number, so
                // typing "wave 3" matches wave-3 rows. Matching is by substring, so it also
                // matches waves 30 and up whose number starts with 3. The payload holds only
                // Turkish descriptive fields, unlike the bilingual tool payload.
                string searchPayload = e.engineId + " " + "wave " + e.wave + " " + e.domain + " " + e.domainLabelTr + " " + e.standard + " " + e.titleTr + " " + e.purposeTr + " " + e.howItWorksTr + " " + e.targetElementsTr + " " + e.remediationTr;

                // A row stays visible only if three tests pass. The domain select must be "ALL" or
                // equal data-domain, and the checkbox must be off or data-rem must be "1". The
                // query must also match data-search. The visible count replaces the engMatchCount
                // span, while the total beside it keeps the value rendered here.
                engineRowsSb.Append($"<tr class=\"eng-row\" data-domain=\"{EscHtml(e.domain)}\" data-rem=\"{(e.supportsRemediation ? "1" : "0")}\" data-search=\"{EscHtml(searchPayload)}\">" +
                                    $"<td><span class=\"wave-pill\">W{e.wave}</span></td>" +
                                    $"<td><strong>{EscHtml(e.titleTr)}</strong><div class=\"eng-id\">{EscHtml(e.engineId)}</div><div class=\"eng-domain\">{EscHtml(e.domainLabelTr)}</div></td>" +
                                    $"<td><div>{EscHtml(e.purposeTr)}</div><div class=\"eng-how\"><b>Yöntem:</b> {EscHtml(e.howItWorksTr)}</div><div class=\"eng-target\"><b>Hedef:</b> {EscHtml(e.targetElementsTr)}</div></td>" +
                                    $"<td>{rmChip}<div class=\"eng-rem-text\">{EscHtml(e.remediationTr)}</div></td>" +
                                    $"<td><span class=\"std-pill\">{EscHtml(e.standard)}</span></td>" +
                                    "</tr>");
            }

            // Panel keys must equal the tools' panel strings exactly. setPanel stores the key, and
            // applySearch compares it with each card's data-panel using strict, case-sensitive
            // equality. The counts in the labels are literal text.
            var panelButtonsSb = new StringBuilder();
            var panels = new[] {
                ("ALL", "Tümü (23)"),
                ("Manage", "Manage (4)"),
                ("Room", "Room (6)"),
                ("Wall", "Wall (4)"),
                ("Annotation", "Annotation (3)"),
                ("View", "View (2)"),
                ("Sheet", "Sheet (3)"),
                ("Text", "Text (1)")
            };
            foreach (var p in panels)
            {
                string pKey = p.Item1;
                string pLabel = p.Item2;
                // Only the ALL button starts with the active class, matching the script's initial
                // activePanel of "ALL". setPanel later moves the class to whichever button's
                // data-panel equals the chosen key.
                string actCls = (pKey == "ALL") ? " active" : "";
                // pKey comes only from the literal table above and is written as is into
                // data-panel and the setPanel argument. setPanel also rewrites the last SVG label
                // to "Panel: <key>", or back to "Tümü (23 Araç)" for ALL, before re-running the
                // filter.
                panelButtonsSb.Append($"<button type=\"button\" class=\"flt-btn{actCls}\" data-panel=\"{pKey}\" onclick=\"setPanel('{pKey}')\">{EscHtml(pLabel)}</button>");
            }

            // The template is a verbatim interpolated string, so every literal brace in the CSS
            // and script is doubled and every double quote is written twice. Adding code without
            // doubling them breaks the build or the output. toggleGuideTheme flips data-theme and
            // the prm-dark class together. toggleGuideLang flips data-lang and lang and relabels
            // its button. The two window result hooks show a result's message or summary in the
            // banner and ignore a missing result.
            return $@"<!doctype html>
<html lang=""tr"" data-theme=""light"" data-lang=""tr"">
<head>
<meta charset=""utf-8"" />
<meta name=""viewport"" content=""width=device-width, initial-scale=1.0"" />
<meta name=""color-scheme"" content=""light"" />
<title>Solve Veltavex — Master Tool Catalog Guide (23 Araç + 75 BIM Motoru)</title>
<style>
{fontCss}
:root {{
  color-scheme: light;
  --bg: #F4F7FB;
  --surface: #FFFFFF;
  --surface-alt: #EEF3FA;
  --border: #D6E0EC;
  --text: #0F172A;
  --text-soft: #475569;
  --accent: #1D63D8;
  --accent-soft: #E8F1FF;
  --good: #059669;
  --good-bg: #ECFDF5;
  --warn: #B45309;
  --warn-bg: #FEF3C7;
  --shadow: 0 4px 16px rgba(15, 23, 42, .06);
}}
html[data-theme=""dark""], html.prm-dark {{
  color-scheme: dark;
  --bg: #0B111E;
  --surface: #111827;
  --surface-alt: #1A2438;
  --border: #26334D;
  --text: #F1F5F9;
  --text-soft: #94A3B8;
  --accent: #3B82F6;
  --accent-soft: rgba(59, 130, 246, .16);
  --good: #34D399;
  --good-bg: rgba(16, 185, 129, .15);
  --warn: #FBBF24;
  --warn-bg: rgba(245, 158, 11, .16);
  --shadow: 0 8px 24px rgba(0, 0, 0, .35);
}}
* {{ box-sizing: border-box; }}
body {{
  margin: 0;
  font: 13px/1.55 'Segoe UI', 'Inter', system-ui, -apple-system, sans-serif;
  color: var(--text);
  background: var(--bg);
}}
.tool-ico-light {{ display: block; }}
.tool-ico-dark {{ display: none; }}
html[data-theme=""dark""] .tool-ico-light, html.prm-dark .tool-ico-light {{ display: none; }}
html[data-theme=""dark""] .tool-ico-dark, html.prm-dark .tool-ico-dark {{ display: block; }}
.lang-en {{ display: none; }}
html[data-lang=""en""] .lang-tr {{ display: none; }}
html[data-lang=""en""] .lang-en {{ display: block; }}
html[data-lang=""en""] span.lang-en {{ display: inline; }}
html[data-lang=""en""] .tc-cols.lang-en {{ display: grid; }}
@media print {{
  .toolbar, .theme-btn, .tc-launch-btn {{ display: none !important; }}
  body {{ background: #FFFFFF !important; color: #0F172A !important; }}
  .tool-card, .section-card, .pb-card, .kpi-card {{ break-inside: avoid; box-shadow: none !important; }}
}}

.page {{ max-width: 1360px; margin: 0 auto; padding: 20px 24px 48px; }}
.hero {{
  background: linear-gradient(135deg, #0E1F3A 0%, #154C96 55%, #1D63D8 100%);
  color: #FFFFFF;
  border-radius: 14px;
  padding: 20px 24px;
  box-shadow: var(--shadow);
  display: flex;
  justify-content: space-between;
  align-items: center;
  gap: 18px;
  flex-wrap: wrap;
}}
.hero-left {{ display: flex; align-items: center; gap: 14px; }}
.hero-logo {{ height: 34px; width: auto; filter: brightness(0) invert(1); opacity: .96; }}
.hero-icon-wrap {{
  width: 44px; height: 44px; border-radius: 10px;
  background: rgba(255,255,255,.14); border: 1px solid rgba(255,255,255,.24);
  display: flex; align-items: center; justify-content: center;
}}
.hero-icon-wrap img {{ width: 28px; height: 28px; }}
.hero-title {{ margin: 0; font-size: 20px; font-weight: 700; letter-spacing: .2px; }}
.hero-sub {{ margin: 3px 0 0; font-size: 12.5px; color: rgba(255,255,255,.86); }}
.hero-right {{ display: flex; align-items: center; gap: 8px; flex-wrap: wrap; }}
.hero-pill {{
  padding: 5px 10px; border-radius: 99px; font-size: 11px; font-weight: 600;
  background: rgba(255,255,255,.14); border: 1px solid rgba(255,255,255,.22);
}}
.theme-btn {{
  padding: 6px 12px; border-radius: 8px; border: 1px solid rgba(255,255,255,.32);
  background: rgba(255,255,255,.16); color: #FFFFFF; font-size: 12px; font-weight: 600;
  cursor: pointer;
}}
.theme-btn:hover {{ background: rgba(255,255,255,.26); }}

.kpi-strip {{
  display: grid; grid-template-columns: repeat(4, minmax(160px, 1fr)); gap: 12px; margin-top: 16px;
}}
.kpi-card {{
  background: var(--surface); border: 1px solid var(--border); border-radius: 12px; padding: 13px 16px;
  box-shadow: var(--shadow);
}}
.kpi-val {{ font-size: 22px; font-weight: 800; color: var(--accent); line-height: 1.2; }}
.kpi-lbl {{ font-size: 11.5px; color: var(--text-soft); margin-top: 2px; font-weight: 600; }}

.section-card {{
  background: var(--surface); border: 1px solid var(--border); border-radius: 14px;
  padding: 18px 20px; margin-top: 16px; box-shadow: var(--shadow);
}}
.section-head {{
  display: flex; justify-content: space-between; align-items: center; gap: 12px; flex-wrap: wrap;
  margin-bottom: 12px;
}}
.section-head h2 {{ margin: 0; font-size: 16px; font-weight: 700; }}
.section-note {{ font-size: 12px; color: var(--text-soft); }}

.svg-pipeline {{ width: 100%; height: auto; display: block; border-radius: 10px; background: var(--surface-alt); border: 1px solid var(--border); }}

.pb-grid {{ display: grid; grid-template-columns: repeat(2, minmax(280px, 1fr)); gap: 14px; }}
.pb-card {{
  background: var(--surface-alt); border: 1px solid var(--border); border-radius: 12px; padding: 14px 16px;
}}
.pb-title {{ margin: 0; font-size: 14px; font-weight: 700; color: var(--text); }}
.pb-sub {{ margin: 4px 0 10px; font-size: 12px; color: var(--text-soft); }}
.pb-steps {{ margin: 0; padding: 0; list-style: none; display: flex; flex-direction: column; gap: 8px; }}
.pb-step {{ background: var(--surface); border: 1px solid var(--border); border-radius: 9px; padding: 8px 10px; }}
.pb-step-btn {{
  display: inline-flex; align-items: center; gap: 6px; border: none; background: transparent;
  padding: 0; cursor: pointer; font: inherit; color: var(--accent); font-weight: 700;
}}
.pb-step-btn:hover {{ text-decoration: underline; }}
.pb-step-num {{
  font-size: 10.5px; padding: 2px 7px; border-radius: 99px; background: var(--accent-soft); color: var(--accent);
}}
.pb-step-desc {{ font-size: 12px; color: var(--text-soft); margin-top: 4px; }}

.toolbar {{
  display: flex; flex-wrap: wrap; gap: 10px; align-items: center; justify-content: space-between;
  background: var(--surface); border: 1px solid var(--border); border-radius: 12px;
  padding: 12px 14px; margin-top: 16px; position: sticky; top: 8px; z-index: 15; box-shadow: var(--shadow);
}}
.search-input {{
  flex: 1 1 280px; min-width: 240px; padding: 8px 12px; border-radius: 8px;
  border: 1px solid var(--border); background: var(--surface-alt); color: var(--text); font-size: 13px;
}}
.filter-row {{ display: flex; flex-wrap: wrap; gap: 6px; }}
.flt-btn {{
  border: 1px solid var(--border); background: var(--surface-alt); color: var(--text-soft);
  padding: 6px 11px; border-radius: 8px; font-size: 12px; font-weight: 600; cursor: pointer;
}}
.flt-btn.active {{ background: var(--accent); color: #FFFFFF; border-color: var(--accent); }}

.tools-grid {{
  display: grid; grid-template-columns: repeat(auto-fill, minmax(410px, 1fr)); gap: 14px; margin-top: 14px;
}}
.tool-card {{
  background: var(--surface); border: 1px solid var(--border); border-radius: 12px;
  padding: 15px 16px; display: flex; flex-direction: column; gap: 10px; box-shadow: var(--shadow);
}}
.tool-card[hidden] {{ display: none; }}
.tc-head {{ display: flex; align-items: flex-start; gap: 12px; }}
.tc-ico-wrap {{
  width: 42px; height: 42px; flex-shrink: 0; border-radius: 10px;
  background: var(--surface-alt); border: 1px solid var(--border);
  display: flex; align-items: center; justify-content: center;
}}
.tc-ico-wrap img {{ width: 28px; height: 28px; }}
.tc-meta {{ display: flex; align-items: center; gap: 6px; flex-wrap: wrap; margin-bottom: 3px; }}
.panel-badge {{
  font-size: 10.5px; font-weight: 700; padding: 2px 8px; border-radius: 99px;
  background: var(--accent-soft); color: var(--accent);
}}
.tier-badge {{
  display: inline-block; font-size: 10.5px; font-weight: 700; padding: 2px 8px; border-radius: 99px;
}}
.tier-free {{ background: var(--good-bg); color: var(--good); }}
.tier-pro {{ background: var(--surface-alt); color: var(--text-soft); border: 1px solid var(--border); }}
.canon-code {{ font-size: 11px; color: var(--text-soft); font-family: Consolas, monospace; }}
.tc-ribbon {{ margin: 0; font-size: 15px; font-weight: 700; }}
.tc-tr {{ font-size: 12px; color: var(--text-soft); margin-top: 1px; }}
.tc-purpose {{ font-size: 12.5px; background: var(--surface-alt); border-radius: 9px; padding: 9px 11px; border: 1px solid var(--border); }}
.tc-purpose strong {{ display: block; font-size: 11px; text-transform: uppercase; color: var(--accent); margin-bottom: 3px; }}
.tc-purpose p {{ margin: 0; }}
.tc-details summary {{ cursor: pointer; font-weight: 600; color: var(--accent); font-size: 12px; }}
.tc-cols {{ display: grid; grid-template-columns: 1fr 1fr; gap: 12px; margin-top: 8px; }}
.tc-cols h4 {{ margin: 0 0 5px; font-size: 11.5px; text-transform: uppercase; color: var(--text-soft); }}
.tc-list {{ margin: 0; padding-left: 17px; font-size: 11.5px; color: var(--text); }}
.tc-list li {{ margin-bottom: 4px; }}
.tc-foot {{ display: flex; justify-content: space-between; align-items: center; gap: 8px; flex-wrap: wrap; margin-top: auto; padding-top: 8px; border-top: 1px solid var(--border); }}
.tc-caps {{ display: flex; flex-wrap: wrap; gap: 5px; }}
.cap-tag {{ font-size: 10.5px; padding: 2px 7px; border-radius: 6px; background: var(--surface-alt); border: 1px solid var(--border); color: var(--text-soft); font-weight: 600; }}
.cap-html {{ background: var(--good-bg); color: var(--good); border-color: transparent; }}
.tc-launch-btn {{
  padding: 6px 12px; border-radius: 8px; border: none; background: var(--accent); color: #FFFFFF;
  font-size: 12px; font-weight: 600; cursor: pointer;
}}
.tc-launch-btn:hover {{ opacity: .92; }}

.eng-controls {{ display: flex; flex-wrap: wrap; gap: 10px; align-items: center; }}
.eng-select {{
  padding: 7px 10px; border-radius: 8px; border: 1px solid var(--border);
  background: var(--surface-alt); color: var(--text); font-size: 12.5px;
}}
.eng-chk {{ display: inline-flex; align-items: center; gap: 6px; font-size: 12.5px; color: var(--text-soft); cursor: pointer; }}
.eng-table-wrap {{ overflow-x: auto; border: 1px solid var(--border); border-radius: 10px; margin-top: 10px; }}
table.eng-table {{ width: 100%; border-collapse: collapse; font-size: 12px; }}
table.eng-table th {{
  text-align: left; padding: 10px 12px; background: var(--surface-alt);
  border-bottom: 1px solid var(--border); font-size: 11px; text-transform: uppercase; color: var(--text-soft);
}}
table.eng-table td {{ padding: 10px 12px; border-bottom: 1px solid var(--border); vertical-align: top; }}
.eng-row[hidden] {{ display: none; }}
.wave-pill {{
  display: inline-block; padding: 2px 7px; border-radius: 6px; font-weight: 700; font-size: 11px;
  background: var(--accent-soft); color: var(--accent);
}}
.eng-id {{ font-family: Consolas, monospace; font-size: 11px; color: var(--text-soft); margin-top: 2px; }}
.eng-domain {{ font-size: 11px; font-weight: 600; color: var(--accent); margin-top: 2px; }}
.eng-how, .eng-target, .eng-rem-text {{ font-size: 11.5px; color: var(--text-soft); margin-top: 4px; }}
.rem-badge {{ display: inline-block; padding: 2px 8px; border-radius: 99px; font-size: 10.5px; font-weight: 700; }}
.rem-yes {{ background: var(--good-bg); color: var(--good); }}
.rem-no {{ background: var(--warn-bg); color: var(--warn); }}
.std-pill {{ font-size: 11px; color: var(--text-soft); font-weight: 600; }}

.action-banner {{
  margin-top: 12px; padding: 10px 14px; border-radius: 10px;
  background: var(--accent-soft); border: 1px solid var(--accent); color: var(--text);
  display: none; font-size: 12.5px; font-weight: 600;
}}

@media (max-width: 900px) {{
  .kpi-strip {{ grid-template-columns: repeat(2, 1fr); }}
  .pb-grid, .tc-cols {{ grid-template-columns: 1fr; }}
  .tools-grid {{ grid-template-columns: 1fr; }}
}}
</style>
</head>
<body>
<div class=""page"">
  <header class=""hero"">
    <div class=""hero-left"">
      <div class=""hero-icon-wrap"">
        <img class=""tool-ico-light"" src=""{icoLight}"" alt=""Solve Veltavex"" />
        <img class=""tool-ico-dark"" src=""{icoDark}"" alt=""Solve Veltavex"" />
      </div>
      <div>
        <img class=""hero-logo"" src=""{logoSrc}"" alt=""Veltavex"" />
        <h1 class=""hero-title"">Solve Veltavex — Master Tool Catalog Guide</h1>
        <p class=""hero-sub lang-tr"">23 Kurumsal WebView2 Studio Aracı (Açık/Koyu Tema, TR/EN, Command Bar, Dry-Run, @media print Rapor), 75 BIM Motoru (5 Alt Stüdyo + Hub) ve 4 Rol Playbook'u</p>
        <p class=""hero-sub lang-en"">23 Corporate WebView2 Studio Tools (Light/Dark, TR/EN, Command Bar, Dry-Run, Printable Reports), 75 BIM Engines (5 Sub-Studios + Hub) &amp; 4 Role Playbooks</p>
      </div>
    </div>
    <div class=""hero-right"">
      <span class=""hero-pill"">Model: {EscHtml(safeModel)}</span>
      <span class=""hero-pill"">Revit: {EscHtml(safeVersion)}</span>
      <button type=""button"" id=""guideLangBtn"" class=""theme-btn"" onclick=""toggleGuideLang()"">Dil: TR / EN</button>
      <button type=""button"" class=""theme-btn"" onclick=""toggleGuideTheme()"">Tema: Açık / Koyu</button>
    </div>
  </header>

  <div id=""guideActionBanner"" class=""action-banner"" role=""status""></div>

  <section class=""kpi-strip"">
    <div class=""kpi-card""><div class=""kpi-val"">{s_tools.Length} / {s_tools.Length}</div><div class=""kpi-lbl"">Kurumsal Studio Aracı (7 Panel · %100 HTML/Print)</div></div>
    <div class=""kpi-card""><div class=""kpi-val"">{s_engines.Length}</div><div class=""kpi-lbl"">Enterprise BIM Motoru (5 Alt Stüdyo + Hub · 15 Dalga)</div></div>
    <div class=""kpi-card""><div class=""kpi-val"">{autoFixCount} / {readOnlyCount}</div><div class=""kpi-lbl"">MODEL_FIX + AUDIT_STAMP / Salt Okunur Motor</div></div>
    <div class=""kpi-card""><div class=""kpi-val"">{s_playbooks.Length}</div><div class=""kpi-lbl"">Rol Bazlı BIM İş Akışı (TR / EN)</div></div>
  </section>

  <section class=""section-card"">
    <div class=""section-head"">
      <h2>4 Aşamalı BIM Otomasyon Hattı</h2>
      <span class=""section-note"" id=""catSvgPanelLabel"">Aktif Panel Filtresi</span>
    </div>
    <svg class=""svg-pipeline"" viewBox=""0 0 980 124"" xmlns=""http://www.w3.org/2000/svg"" role=""img"" aria-label=""4 Stage BIM Automation Pipeline"">
      <rect x=""14"" y=""18"" width=""214"" height=""88"" rx=""10"" fill=""rgba(29,99,216,0.10)"" stroke=""#1D63D8"" stroke-width=""1.5"" />
      <text x=""28"" y=""42"" fill=""#1D63D8"" font-size=""11"" font-weight=""700"">1. MANAGE &amp; GOVERNANCE</text>
      <text x=""28"" y=""62"" fill=""currentColor"" font-size=""13"" font-weight=""700"">75 Motor &amp; Sağlık Denetimi</text>
      <text x=""28"" y=""82"" fill=""#64748B"" font-size=""11"">Naming, Health, Enterprise 75, AI QC</text>
      <path d=""M234 62 L256 62"" stroke=""#1D63D8"" stroke-width=""2"" />

      <rect x=""260"" y=""18"" width=""214"" height=""88"" rx=""10"" fill=""rgba(5,150,105,0.10)"" stroke=""#059669"" stroke-width=""1.5"" />
      <text x=""274"" y=""42"" fill=""#059669"" font-size=""11"" font-weight=""700"">2. WALL &amp; ROOM BIM</text>
      <text x=""274"" y=""62"" fill=""currentColor"" font-size=""13"" font-weight=""700"">Mahal, Kaplama &amp; Duvar</text>
      <text x=""274"" y=""82"" fill=""#64748B"" font-size=""11"">Metraj, Rezervasyon, İç Cephe, 3D</text>
      <path d=""M480 62 L502 62"" stroke=""#059669"" stroke-width=""2"" />

      <rect x=""506"" y=""18"" width=""214"" height=""88"" rx=""10"" fill=""rgba(217,119,6,0.10)"" stroke=""#D97706"" stroke-width=""1.5"" />
      <text x=""520"" y=""42"" fill=""#D97706"" font-size=""11"" font-weight=""700"">3. VIEW &amp; ANNOTATION</text>
      <text x=""520"" y=""62"" fill=""currentColor"" font-size=""13"" font-weight=""700"">Ölçülendirme &amp; Görünüm</text>
      <text x=""520"" y=""82"" fill=""#64748B"" font-size=""11"">Auto Dimension, Underlay, Kategoriler</text>
      <path d=""M726 62 L748 62"" stroke=""#D97706"" stroke-width=""2"" />

      <rect x=""752"" y=""18"" width=""214"" height=""88"" rx=""10"" fill=""rgba(124,58,237,0.10)"" stroke=""#7C3AED"" stroke-width=""1.5"" />
      <text x=""766"" y=""42"" fill=""#7C3AED"" font-size=""11"" font-weight=""700"">4. SHEET &amp; EXPORT</text>
      <text x=""766"" y=""62"" fill=""currentColor"" font-size=""13"" font-weight=""700"">Pafta Hizası &amp; Metin</text>
      <text x=""766"" y=""82"" fill=""#64748B"" font-size=""11"" id=""catSvgPanelTxt"">Tümü (23 Araç)</text>
    </svg>
  </section>

  <section class=""section-card"">
    <div class=""section-head"">
      <h2>Rol Bazlı BIM İş Akışı Playbook'ları (4 Rol × 4 Adım)</h2>
      <span class=""section-note"">Adıma tıklayarak ilgili aracın tanıtım kartına gidin</span>
    </div>
    <div class=""pb-grid"">{playbooksSb}</div>
  </section>

  <div class=""toolbar"">
    <input id=""q"" class=""search-input"" type=""search"" placeholder=""23 araç veya 75 motorda ara (örn. İç Cephe, Mahal Föyü, Logo Vektör, ölçülendirme, ISO 19650, Fire-Stop)..."" oninput=""applySearch()"" />
    <div class=""filter-row"">{panelButtonsSb}</div>
  </div>

  <section class=""section-card"">
    <div class=""section-head"">
      <h2>Solve Veltavex Ribbon Araçları (<span id=""toolMatchCount"">{s_tools.Length}</span> / {s_tools.Length})</h2>
      <span class=""section-note"">Dual Light/Dark ikonlar, kullanım adımları ve tek tıkla başlatma</span>
    </div>
    <div class=""tools-grid"">{toolsSb}</div>
  </section>

  <section class=""section-card"">
    <div class=""section-head"">
      <h2>75 Enterprise BIM Denetim Motoru (<span id=""engMatchCount"">{s_engines.Length}</span> / {s_engines.Length})</h2>
      <div class=""eng-controls"">
        <select id=""engDomain"" class=""eng-select"" onchange=""applySearch()"">{domainOptsSb}</select>
        <label class=""eng-chk""><input id=""engRemOnly"" type=""checkbox"" onchange=""applySearch()"" /> Sadece Otomatik Onarımlı ({autoFixCount})</label>
      </div>
    </div>
    <div class=""eng-table-wrap"">
      <table class=""eng-table"">
        <thead>
          <tr>
            <th>Dalga</th>
            <th>Motor &amp; Disiplin</th>
            <th>Ne İşe Yarar &amp; Nasıl Çalışır?</th>
            <th>Otomatik Onarım</th>
            <th>Standart</th>
          </tr>
        </thead>
        <tbody id=""engTb"">{engineRowsSb}</tbody>
      </table>
    </div>
  </section>
</div>

<script>
var activePanel = ""ALL"";

function trNorm(value) {{
  return String(value || """")
    .replace(/İ/g, ""i"")
    .replace(/I/g, ""ı"")
    .toLowerCase()
    .replace(/\u0307/g, """");
}}

function trAsciiFold(value) {{
  return trNorm(value)
    .replace(/ç/g, ""c"")
    .replace(/ğ/g, ""g"")
    .replace(/ı/g, ""i"")
    .replace(/ö/g, ""o"")
    .replace(/ş/g, ""s"")
    .replace(/ü/g, ""u"");
}}

function matchesTrQuery(haystack, query) {{
  var q = trNorm(query).trim();
  if (!q) return true;
  var h = trNorm(haystack);
  if (h.indexOf(q) >= 0) return true;
  var hSpaced = h.replace(/[\/\-(),.]+/g, "" "").replace(/\s+/g, "" "");
  var qSpaced = q.replace(/[\/\-(),.]+/g, "" "").replace(/\s+/g, "" "");
  if (hSpaced.indexOf(qSpaced) >= 0) return true;
  var qFold = trAsciiFold(qSpaced);
  return trAsciiFold(hSpaced).indexOf(qFold) >= 0;
}}

function escHtml(v) {{
  return String(v == null ? """" : v)
    .replace(/&/g, ""&amp;"")
    .replace(/</g, ""&lt;"")
    .replace(/>/g, ""&gt;"")
    .replace(/""/g, ""&quot;"");
}}

function showBanner(msg) {{
  var b = document.getElementById(""guideActionBanner"");
  if (!b) return;
  b.textContent = String(msg || """");
  b.style.display = msg ? ""block"" : ""none"";
}}

function setPanel(panel) {{
  activePanel = panel || ""ALL"";
  var btns = document.querySelectorAll("".flt-btn"");
  for (var i = 0; i < btns.length; i++) {{
    var btnPanel = btns[i].getAttribute(""data-panel"");
    if (btns[i].classList) {{
      btns[i].classList.toggle(""active"", btnPanel === activePanel);
    }}
  }}
  var svgTxt = document.getElementById(""catSvgPanelTxt"");
  if (svgTxt) {{
    svgTxt.textContent = activePanel === ""ALL"" ? ""Tümü (23 Araç)"" : (""Panel: "" + activePanel);
  }}
  applySearch();
}}

function applySearch() {{
  var qEl = document.getElementById(""q"");
  var query = qEl ? qEl.value : """";

  var cards = document.querySelectorAll("".tool-card"");
  var shownTools = 0;
  for (var i = 0; i < cards.length; i++) {{
    var card = cards[i];
    var cardPanel = card.getAttribute(""data-panel"") || """";
    var panelOk = activePanel === ""ALL"" || cardPanel === activePanel;
    var textOk = matchesTrQuery(card.getAttribute(""data-search"") || """", query);
    var visible = panelOk && textOk;
    card.hidden = !visible;
    if (visible) shownTools++;
  }}
  var tc = document.getElementById(""toolMatchCount"");
  if (tc) tc.textContent = String(shownTools);

  var domEl = document.getElementById(""engDomain"");
  var domainVal = domEl ? domEl.value : ""ALL"";
  var remEl = document.getElementById(""engRemOnly"");
  var remOnly = !!(remEl && remEl.checked);

  var rows = document.querySelectorAll(""#engTb .eng-row"");
  var shownEng = 0;
  for (var j = 0; j < rows.length; j++) {{
    var row = rows[j];
    var rDom = row.getAttribute(""data-domain"") || """";
    var rRem = row.getAttribute(""data-rem"") === ""1"";
    var ok = (domainVal === ""ALL"" || rDom === domainVal) && (!remOnly || rRem) && matchesTrQuery(row.getAttribute(""data-search"") || """", query);
    row.hidden = !ok;
    if (ok) shownEng++;
  }}
  var ec = document.getElementById(""engMatchCount"");
  if (ec) ec.textContent = String(shownEng);
}}

function focusToolById(canonicalId) {{
  setPanel(""ALL"");
  var qEl = document.getElementById(""q"");
  if (qEl) {{
    qEl.value = """";
    applySearch();
  }}
  var cards = document.querySelectorAll("".tool-card"");
  for (var i = 0; i < cards.length; i++) {{
    if (cards[i].getAttribute(""data-canonical"") === canonicalId) {{
      if (typeof cards[i].scrollIntoView === ""function"") {{
        cards[i].scrollIntoView({{ behavior: ""smooth"", block: ""center"" }});
      }}
      break;
    }}
  }}
}}

function runRevitTool(canonicalId) {{
  var payload = JSON.stringify({{ cmd: ""launch_tool"", toolId: canonicalId }});
  if (window.chrome && window.chrome.webview && typeof window.chrome.webview.postMessage === ""function"") {{
    window.chrome.webview.postMessage(payload);
    return;
  }}
  showBanner(""Seçili araç: "" + canonicalId + "" — Araçları doğrudan başlatmak için Solve Veltavex Ribbon panelini veya Hakkında & Destek hub penceresini kullanın."");
}}

function toggleGuideTheme() {{
  var root = document.documentElement;
  if (!root) return;
  var cur = root.getAttribute(""data-theme"") === ""dark"" ? ""light"" : ""dark"";
  root.setAttribute(""data-theme"", cur);
  if (root.classList) {{
    root.classList.toggle(""prm-dark"", cur === ""dark"");
  }}
}}

function toggleGuideLang() {{
  var root = document.documentElement;
  if (!root) return;
  var next = root.getAttribute(""data-lang"") === ""en"" ? ""tr"" : ""en"";
  root.setAttribute(""data-lang"", next);
  root.setAttribute(""lang"", next);
  var btn = document.getElementById(""guideLangBtn"");
  if (btn) {{
    btn.textContent = next === ""en"" ? ""Lang: EN / TR"" : ""Dil: TR / EN"";
  }}
}}

window.onRevitActionCompleted = function(res) {{
  if (!res) return;
  showBanner(res.message || res.summary || ""Revit işlemi tamamlandı."");
}};

window.onRevitSelectionInspected = function(res) {{
  if (!res) return;
  showBanner(res.summary || res.message || ""Revit seçim incelemesi güncellendi."");
}};
</script>
</body>
</html>";
        }
    }
}
