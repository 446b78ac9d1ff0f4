/*
 * Builds the HTML, CSS and JavaScript fragments that wrap tool pages. Tool-key normalization feeds
 * the icon lookups, and those feed the icon badge and the deck card wrapper. Two scripts work on
 * the same data-prm-key, data-prm-multi and row-checkbox markup: one writes saved control values
 * back into the page, and the other collects them into a payload for host actions. The report
 * adapter adds the row checkboxes that the collector reads. Brand logo and icon data URIs are
 * built once and kept in static fields shared by every caller, while the UI language comes from an
 * environment variable or a preferences file and drives the accessibility pass over whole HTML
 * documents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Veltavex.Shared.Studio
{
    public static partial class ThemeShell
    {
        /// <summary>
        /// Inline SVG used only when no embedded PNG wordmark is available; GetVeltavexLogoDataUri
        /// base64-encodes it into a data URI.
        /// </summary>
        private const string FallbackLogoSvg = "<svg xmlns='http://www.w3.org/2000/svg' width='360' height='80' viewBox='0 0 360 80'><defs><linearGradient id='g' x1='0' y1='0' x2='1' y2='1'><stop offset='0%' stop-color='#2563EB'/><stop offset='100%' stop-color='#0EA5E9'/></linearGradient></defs><rect x='0' y='8' width='64' height='64' rx='14' fill='url(#g)'/><path d='M22 54V26h14c7 0 11 4 11 9.5S43 45 36 45h-7v9h-7zm7-15h6.5c2.8 0 4.5-1.5 4.5-3.5S38.3 32 35.5 32H29v7z' fill='#fff'/><text x='80' y='36' font-family='Segoe UI,Arial,sans-serif' font-size='14' font-weight='700' fill='#60A5FA' letter-spacing='2'>SOLVE</text><text x='80' y='58' font-family='Segoe UI,Arial,sans-serif' font-size='22' font-weight='800' fill='#F8FAFC'>VELTAVEX</text></svg>";
        /// <summary>
        /// Last-resort icon for GetVeltavexIconDataUri, used only after both the embedded PNG and
        /// the BrandAssets icon come back empty.
        /// </summary>
        private const string FallbackIconSvg = "<svg xmlns='http://www.w3.org/2000/svg' width='64' height='64' viewBox='0 0 64 64'><defs><linearGradient id='g' x1='0' y1='0' x2='1' y2='1'><stop offset='0%' stop-color='#2563EB'/><stop offset='100%' stop-color='#0EA5E9'/></linearGradient></defs><rect x='2' y='2' width='60' height='60' rx='14' fill='url(#g)'/><path d='M20 48V16h16c8 0 12.5 4.5 12.5 11S44 38 36 38h-8v10h-8zm8-17h7.5c3.2 0 5-1.8 5-4s-1.8-4-5-4H28v8z' fill='#fff'/></svg>";

        /// <summary>
        /// Process-wide caches filled on first use. Once set they are returned as they are, so
        /// changes to the embedded resources are not seen until the process restarts.
        /// </summary>
        private static string _cachedLogoDataUri;
        private static string _cachedIconDataUri;

        /// <summary>
        /// Folds loose tool names into a catalog id. Case, dashes, spaces, a "solve." prefix and
        /// any colon suffix are ignored, so several spellings reach the same alias.
        /// </summary>
        public static string NormalizeToolCatalogId(string toolKey)
        {
            // Null, empty or whitespace keys give an empty id, which GetToolIconDataUri and
            // RenderToolIconBadgeHtml treat as "use the brand icon".
            if (string.IsNullOrWhiteSpace(toolKey)) return string.Empty;
            var key = toolKey.Trim();
            var colon = key.IndexOf(':');
            // Text after the first colon is dropped only when the colon is not the first
            // character, so ":x" keeps its colon.
            if (colon > 0) key = key.Substring(0, colon).Trim();
            var id = key.ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
            // The prefix is stripped so "solve.line-lengths" and "line lengths" both reach the
            // line_lengths case.
            if (id.StartsWith("solve.", StringComparison.Ordinal))
                id = id.Substring("solve.".Length);
            // Example: " Room-Finisher : v2" is trimmed, cut at the colon to "Room-Finisher",
            // lowercased with dashes replaced to give "room_finisher", and returns
            // "solve.finish_by_room".
            switch (id)
            {
                case "room_finisher":
                case "room_finishes":
                case "finish_by_room_data":
                    return "solve.finish_by_room";
                case "line_lengths":
                    return "solve.line_length";
                case "wall_opening":
                    return "solve.wall_openings";
                case "wall_elevation":
                    return "solve.wall_elevations";
                case "room_material":
                    return "solve.room_materials";
                case "capitalizer_project":
                    return "solve.capitalizer";
                case "enterprise_auditor":
                    return "solve.enterprise75";
                case "auto_dim":
                    return "solve.auto_dimension";
                case "room_book_autopilot":
                case "room_book":
                case "sheet_room_book":
                    return "solve.room_book";
                case "logo_to_vector":
                case "logo2vector":
                case "logo_vector":
                case "sheet_logo_to_vector":
                    return "solve.logo_to_vector";
                default:
                    // Unlisted ids go to BrandAssets.NormalizeToolId with the original key rather
                    // than the folded id, so its own rules apply to the raw input.
                    return Veltavex.UI.BrandAssets.NormalizeToolId(toolKey);
            }
        }

        public static string GetToolIconDataUri(string toolKey, bool dark = false)
        {
            // When the key normalizes to empty, the shared brand icon is returned instead of a
            // tool icon.
            var catalogId = NormalizeToolCatalogId(toolKey);
            if (!string.IsNullOrEmpty(catalogId))
                return Veltavex.UI.BrandAssets.GetToolIconDataUri(catalogId, dark);
            return GetVeltavexIconDataUri();
        }

        public static string RenderToolIconBadgeHtml(string toolKey, int sizePx = 28)
        {
            // Clamped into 16..96: 8 becomes 16, 200 becomes 96, and the default 28 stays.
            var px = Math.Max(16, Math.Min(96, sizePx));
            var catalogId = NormalizeToolCatalogId(toolKey);
            // The data attribute reads "brand" when no catalog id exists, matching the brand icon
            // fallback used for the images.
            var attr = string.IsNullOrEmpty(catalogId) ? "brand" : Core.TurkishText.HtmlAttrEscape(catalogId);
            // Both the light and the dark image are always emitted and told apart only by the
            // prm-ico-light and prm-ico-dark classes, so choosing between them happens outside
            // this method.
            var lightUri = GetToolIconDataUri(toolKey, dark: false);
            var darkUri = GetToolIconDataUri(toolKey, dark: true);
            return "<span class='prm-tool-icon-badge' data-prm-tool-icon='" + attr + "' aria-hidden='true' " +
                   "style='width:" + px + "px;height:" + px + "px'>" +
                   "<img class='prm-ico-light' src='" + lightUri + "' width='" + px + "' height='" + px + "' alt='' />" +
                   "<img class='prm-ico-dark' src='" + darkUri + "' width='" + px + "' height='" + px + "' alt='' />" +
                   "</span>";
        }

        /// <summary>
        /// Only the tool key, title and subtitle pass through HtmlAttrEscape. boxesHtml and
        /// actionsHtml are inserted verbatim and must already be valid markup.
        /// </summary>
        public static string BuildDeckCardWrapper(string toolKey, string deckTitle, string deckSubtitle, string boxesHtml, string actionsHtml)
        {
            var badge = RenderToolIconBadgeHtml(toolKey, 24);
            return "<section class='prm-command-deck' data-prm-tool='" + Core.TurkishText.HtmlAttrEscape(toolKey) + "'>" +
                   "<div class='prm-deck-header'><span class='prm-deck-title' style='display:inline-flex;align-items:center;gap:8px;'>" +
                   badge +
                   "<span>" + Core.TurkishText.HtmlAttrEscape(deckTitle) + "</span></span></div>" +
                   "<p>" + Core.TurkishText.HtmlAttrEscape(deckSubtitle) + "</p>" +
                   "<div class='prm-deck-grid'>" + boxesHtml + "</div>" +
                   "<div class='prm-deck-actions'>" + actionsHtml + "</div></section>";
        }

        private static string ScriptJson(object value)
        {
            return Veltavex.Shared.Core.Json.Dumps(value).Replace("<", "\\u003c").Replace(">", "\\u003e").Replace("&", "\\u0026").Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");
        }

        /// <summary>
        /// Returns an inline script that writes saved values back into form controls once the DOM
        /// is ready.
        /// </summary>
        public static string BuildControlStateScript(IDictionary<string, object> values)
        {
            var safe = new Dictionary<string, object>();
            if (values != null)
            {
                foreach (var pair in values)
                {
                    // Keys containing secret, token, password, api_key or webhook in any letter
                    // case are dropped, the same pattern that forbidden() applies in
                    // NativeDeckBridgeScript.
                    if (System.Text.RegularExpressions.Regex.IsMatch(pair.Key, @"secret|token|password|api_key|webhook", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) continue;
                    // Only these types are kept. Null, decimal, float and dictionary values are
                    // left out, so their controls keep the values already in the markup.
                    if (pair.Value is string || pair.Value is bool || pair.Value is long || pair.Value is int || pair.Value is double || pair.Value is System.Collections.IList)
                        safe[pair.Key] = pair.Value;
                }
            }
            // In the browser, password inputs are skipped, and the lookup key prefers
            // data-prm-multi, then data-prm-key, then data-studio-param. Multi groups need an
            // array value. Checkboxes count true, 1, "1" and "true" as checked, and a select is
            // only set when one of its options matches. The script runs at once if the document
            // has finished loading, else on DOMContentLoaded.
            return "(function(){var state=" + ScriptJson(safe) + ";" +
                "function restore(){document.querySelectorAll('[data-prm-key],[data-studio-param],[data-prm-multi]').forEach(function(el){" +
                "if(el.type==='password')return;var multi=el.getAttribute('data-prm-multi'),key=multi||el.getAttribute('data-prm-key')||el.getAttribute('data-studio-param');if(!Object.prototype.hasOwnProperty.call(state,key))return;var value=state[key];" +
                "if(multi){if(!Array.isArray(value))return;if(el.tagName==='SELECT')Array.from(el.options).forEach(function(o){o.selected=value.map(String).indexOf(o.value)>=0});else el.checked=value.map(String).indexOf(el.value)>=0;}" +
                "else if(el.type==='checkbox')el.checked=value===true||value===1||value==='1'||value==='true';else if(el.type==='radio')el.checked=String(value)===el.value;else if(el.tagName==='SELECT'){if(Array.from(el.options).some(function(o){return o.value===String(value)}))el.value=String(value)}else el.value=String(value);});}" +
                "if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',restore);else restore();})();";
        }

        /// <summary>
        /// Installs the window-level functions that deck controls call. triggerVeltavexToolAction,
        /// filterStudioTableByInput, updateStudioCheckedCount and onRevitActionCompleted are
        /// defined only when the page has not already defined them, so a page's own versions take
        /// precedence.
        /// </summary>
        public static string NativeDeckBridgeScript
        {
            // fold() lowercases with the Turkish locale and maps ı, ş, ğ, ü, ö and ç to ASCII, so
            // the table and option filters match "Çatı" when "cati" is typed. Selecting a multi
            // group skips options hidden by the filter, while clearing deselects every option. For
            // save_ai_key and clear_ai_key the service comes from the ai_service control. The
            // password field is emptied before the secret is handed over, and an empty field
            // throws. Every other action goes to __veltavexStudioAction with the collected payload
            // and returns false.
            get
            {
                // The payload is read only inside the element with id prmToolSpecificStudioDeck.
                // Radios count only when checked, checkboxes become booleans, other fields become
                // strings, and multi groups become arrays. Checked row boxes anywhere in the
                // document fill selected_row_ids with distinct positive-integer values joined by
                // commas: rows valued "12", "12" and "0" give "12", and no checked rows give
                // "__NONE__". This runs only if the deck did not already set that key. Keys in
                // extra are merged last and override collected ones, except forbidden names.
                return @"(function(){
  // Native transport adapter for the source theme_shell deck contract.
  function forbidden(k){return /secret|token|password|api_key|webhook/i.test(String(k||''));}
  function deck(){return document.getElementById('prmToolSpecificStudioDeck');}
  function all(root,selector){return Array.prototype.slice.call(root.querySelectorAll(selector));}
  function fold(text){return String(text||'').toLocaleLowerCase('tr').replace(/ı/g,'i').replace(/ş/g,'s').replace(/ğ/g,'g').replace(/ü/g,'u').replace(/ö/g,'o').replace(/ç/g,'c');}
  window.__prmCollectNativeDeckPayload=function(extra){
    var root=deck(),data=Object.create(null),groups=Object.create(null);
    if(root){
      all(root,'[data-prm-key]').forEach(function(el){var k=el.getAttribute('data-prm-key');if(!k||forbidden(k)||String(el.type).toLowerCase()==='password')return;
        if(el.type==='radio'){if(el.checked)data[k]=String(el.value||'');}
        else if(el.type==='checkbox')data[k]=!!el.checked;
        else data[k]=String(el.value==null?'':el.value);
      });
      all(root,'[data-prm-multi]').forEach(function(el){var k=el.getAttribute('data-prm-multi');if(!k||forbidden(k))return;if(!groups[k])groups[k]=[];
        if(String(el.tagName).toLowerCase()==='select'){Array.prototype.forEach.call(el.options||[],function(opt){if(opt.selected)groups[k].push(String(opt.value||''));});}
        else if(el.checked)groups[k].push(String(el.value||''));
      });
      Object.keys(groups).forEach(function(k){data[k]=groups[k];});
    }
    var checks=all(document,'input.prm-row-chk,input.prm-row-check,input.we-row-chk');
    if(checks.length&&!Object.prototype.hasOwnProperty.call(data,'selected_row_ids')){
      var ids=[];checks.forEach(function(el){var value=String(el.value||'').trim();if(el.checked&&/^[1-9][0-9]*$/.test(value)&&ids.indexOf(value)<0)ids.push(value);});
      data.selected_row_ids=ids.length?ids.join(','):'__NONE__';data.checked_ids=ids;data.element_ids=ids;
    }
    if(extra&&typeof extra==='object')Object.keys(extra).forEach(function(k){if(!forbidden(k))data[k]=extra[k];});
    return data;
  };
  if(typeof window.triggerVeltavexToolAction!=='function')window.triggerVeltavexToolAction=function(tool,action,extra){
    var sub=String(action||'run'),data=window.__prmCollectNativeDeckPayload(extra);
    if(sub==='save_ai_key'||sub==='clear_ai_key'){
      var root=deck(),serviceEl=root&&root.querySelector('[data-prm-key=""ai_service""]'),input=root&&root.querySelector('input[type=""password""]');
      var service=serviceEl?String(serviceEl.value||''):'openai';
      if(sub==='clear_ai_key')return window.__veltavexDeleteSecret(service);
      if(!input||!input.value)throw new Error('API anahtarı boş olamaz.');
      var secret=input.value;input.value='';return window.__veltavexSaveSecret(service,secret);
    }
    window.__veltavexStudioAction(sub,data);return false;
  };
  window.__prmSetMultiGroupSelection=function(key,selected){var root=deck();if(!root)return;all(root,'[data-prm-multi]').filter(function(el){return el.getAttribute('data-prm-multi')===key;}).forEach(function(el){if(String(el.tagName).toLowerCase()==='select')Array.prototype.forEach.call(el.options||[],function(opt){if(!selected||!opt.hidden)opt.selected=!!selected;});else el.checked=!!selected;});};
  window.__prmFilterMultiSelect=function(input,id){var select=document.getElementById(id);if(!select)return;var q=fold(input&&input.value).trim();Array.prototype.forEach.call(select.options||[],function(opt){var visible=!q||fold(opt.text||opt.value).indexOf(q)>=0;opt.hidden=!visible;if(opt.style)opt.style.display=visible?'':'none';});};
  if(typeof window.filterStudioTableByInput!=='function')window.filterStudioTableByInput=function(input){var q=fold(input&&input.value).trim();all(document,'table tbody tr').forEach(function(row){row.style.display=!q||fold(row.innerText||row.textContent).indexOf(q)>=0?'':'none';});};
  if(typeof window.updateStudioCheckedCount!=='function')window.updateStudioCheckedCount=function(){var count=all(document,'input.prm-row-chk,input.prm-row-check,input.we-row-chk').filter(function(el){return el.checked;}).length;var target=document.getElementById('prmCheckedCount');if(target)target.textContent=String(count);return count;};
  if(typeof window.onRevitActionCompleted!=='function')window.onRevitActionCompleted=function(message){if(window.__veltavexShowToast)window.__veltavexShowToast(String(message||''));};
})();";
            }
        }

        /// <summary>
        /// Runs once per page, guarded by the prmReportSelectionControls id, and only when some
        /// table has .exec-row[data-id] rows. It puts the select and clear buttons and a count span
        /// before the first such table. Each row with a positive-integer data-id and no checkbox
        /// gets a leading prm-row-chk cell, and the table gets one "Seç" header.
        /// NativeDeckBridgeScript reads these checkboxes into selected_row_ids, and
        /// updateStudioCheckedCount writes to the same prmCheckedCount span.
        /// </summary>
        public static string BuildReportSelectionAdapter()
        {
            // The select button checks only rows that are not hidden, have layout boxes and whose
            // checkbox is enabled. A MutationObserver on each table reruns install when rows
            // change. install skips rows that already have a checkbox and headers already marked
            // with data-prm-selection-header, so reruns add nothing twice.
            return @"(function(){
function start(){
  if(document.getElementById('prmReportSelectionControls'))return;
  var tables=Array.from(document.querySelectorAll('table')).filter(function(t){return t.querySelector('.exec-row[data-id]')});if(!tables.length)return;
  var controls=document.createElement('div');controls.id='prmReportSelectionControls';controls.style.cssText='display:flex;gap:8px;align-items:center;margin:12px 0;flex-wrap:wrap';
  var select=document.createElement('button'),clear=document.createElement('button'),count=document.createElement('span');select.textContent='Görünen satırları seç';clear.textContent='Seçimi temizle';select.type='button';clear.type='button';select.className='prm-btn';clear.className='prm-btn';count.id='prmCheckedCount';controls.appendChild(select);controls.appendChild(clear);controls.appendChild(count);tables[0].parentNode.insertBefore(controls,tables[0]);
  function checks(){return Array.from(document.querySelectorAll('.exec-row[data-id] input.prm-row-chk'))}
  function update(){var text=String(checks().filter(function(c){return c.checked}).length);if(count.textContent!==text)count.textContent=text}
  function install(){tables.forEach(function(table){var has=false;table.querySelectorAll('.exec-row[data-id]').forEach(function(row){var id=String(row.getAttribute('data-id')||'');if(!/^[1-9][0-9]*$/.test(id))return;has=true;if(row.querySelector('input[type=checkbox]'))return;var td=document.createElement('td'),check=document.createElement('input');check.type='checkbox';check.className='prm-row-chk';check.value=id;check.checked=false;check.setAttribute('aria-label','Eleman '+id+' seç');check.onchange=update;td.appendChild(check);row.insertBefore(td,row.firstChild)});if(has){var header=table.querySelector('thead tr');if(header&&!header.querySelector('[data-prm-selection-header]')){var th=document.createElement('th');th.textContent='Seç';th.setAttribute('data-prm-selection-header','1');header.insertBefore(th,header.firstChild)}}});update()}
  select.onclick=function(){checks().forEach(function(c){var row=c.closest('tr');if(row&&!row.hidden&&row.getClientRects().length&&!c.disabled)c.checked=true});update()};clear.onclick=function(){checks().forEach(function(c){c.checked=false});update()};
  install();if(window.MutationObserver)tables.forEach(function(table){new MutationObserver(install).observe(table,{childList:true,subtree:true})});
}
if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',start);else start();
})();";
        }

        /// <summary>
        /// Sources are tried in order: the VELTAVEX_UI_LANG variable, the "language" entry in the
        /// preferences file, then defaultLang. Any exception reading a source is swallowed and the
        /// next source is tried, and every result passes through NormalizeLang.
        /// </summary>
        public static string GetUiLanguage(string defaultLang = "tr")
        {
            try
            {
                var env = Environment.GetEnvironmentVariable("VELTAVEX_UI_LANG");
                if (!string.IsNullOrWhiteSpace(env))
                    return Core.UiI18n.NormalizeLang(env);
            }
            catch { }

            try
            {
                var prefsPath = GetUiPreferencesPath();
                if (File.Exists(prefsPath))
                {
                    // The file must parse to a JSON object with a non-null "language" value. Any
                    // other shape falls through to defaultLang.
                    var parsed = Core.Json.Parse(File.ReadAllText(prefsPath, Encoding.UTF8)) as System.Collections.Generic.IDictionary<string, object>;
                    object langObj;
                    if (parsed != null && parsed.TryGetValue("language", out langObj) && langObj != null)
                        return Core.UiI18n.NormalizeLang(Convert.ToString(langObj));
                }
            }
            catch { }

            return Core.UiI18n.NormalizeLang(defaultLang);
        }

        /// <summary>
        /// Sets the variable for the current process only, which GetUiLanguage checks first. The
        /// value is also written to the preferences file, where later processes find it.
        /// </summary>
        public static string SetUiLanguage(string lang)
        {
            var norm = Core.UiI18n.NormalizeLang(lang);
            try { Environment.SetEnvironmentVariable("VELTAVEX_UI_LANG", norm); }
            catch { }

            try
            {
                var prefsPath = GetUiPreferencesPath();
                var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // Existing settings are loaded so that only the language entry changes. If the
                // file cannot be parsed, the inner catch leaves the dictionary empty and the file
                // is rewritten with just the language.
                if (File.Exists(prefsPath))
                {
                    try
                    {
                        var parsed = Core.Json.Parse(File.ReadAllText(prefsPath, Encoding.UTF8)) as System.Collections.Generic.IDictionary<string, object>;
                        if (parsed != null)
                            dict = new Dictionary<string, object>(parsed, StringComparer.OrdinalIgnoreCase);
                    }
                    catch { }
                }

                dict["language"] = norm;
                // Written as indented JSON in UTF-8. Write failures are ignored, and the
                // normalized value is still returned.
                File.WriteAllText(prefsPath, Core.Json.Dumps(dict, 2), Encoding.UTF8);
            }
            catch { }

            return norm;
        }

        /// <summary>
        /// Prefers the embedded PNG wordmark and falls back to the SVG constant, with a null or
        /// zero-length byte array counted as missing. The first result is cached for the life of
        /// the process.
        /// </summary>
        public static string GetVeltavexLogoDataUri()
        {
            if (!string.IsNullOrEmpty(_cachedLogoDataUri))
                return _cachedLogoDataUri;

            var bytes = Veltavex.Shared.Ui.VeltavexTheme.LoadEmbeddedWordmarkLogoBytes();
            if (bytes != null && bytes.Length > 0)
            {
                _cachedLogoDataUri = "data:image/png;base64," + Convert.ToBase64String(bytes);
                return _cachedLogoDataUri;
            }

            _cachedLogoDataUri = "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(FallbackLogoSvg));
            return _cachedLogoDataUri;
        }

        /// <summary>
        /// Tries three sources in turn, caching the first non-empty one: the embedded PNG, the
        /// BrandAssets icon, then the SVG constant.
        /// </summary>
        public static string GetVeltavexIconDataUri()
        {
            if (!string.IsNullOrEmpty(_cachedIconDataUri))
                return _cachedIconDataUri;

            var bytes = Veltavex.Shared.Ui.VeltavexTheme.LoadEmbeddedLogoBytes();
            if (bytes != null && bytes.Length > 0)
            {
                _cachedIconDataUri = "data:image/png;base64," + Convert.ToBase64String(bytes);
                return _cachedIconDataUri;
            }

            var fromUi = Veltavex.UI.BrandAssets.GetIconDataUri();
            if (!string.IsNullOrEmpty(fromUi))
            {
                _cachedIconDataUri = fromUi;
                return _cachedIconDataUri;
            }

            _cachedIconDataUri = "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(FallbackIconSvg));
            return _cachedIconDataUri;
        }

        /// <summary>
        /// Adds a favicon link just before &lt;/head&gt;. The link's id acts as a marker, so a
        /// second call returns the HTML unchanged, and HTML without &lt;/head&gt; is also returned
        /// as it is.
        /// </summary>
        public static string InjectVeltavexBrandingIntoHtml(string html)
        {
            if (string.IsNullOrEmpty(html)) return html ?? string.Empty;
            if (html.Contains("veltavex-brand-favicon")) return html;
            var iconUri = GetVeltavexIconDataUri();
            var favicon = "<link id=\"veltavex-brand-favicon\" rel=\"icon\" type=\"image/png\" href=\"" + iconUri + "\" />";
            if (html.Contains("</head>"))
                return html.Replace("</head>", favicon + "</head>");
            return html;
        }

        /// <summary>
        /// Adds accessibility support to a whole HTML document. The style element id serves as a
        /// marker, so a document that already went through this is returned untouched.
        /// </summary>
        public static string EnsureHtmlWcagA11y(string html, string lang = null)
        {
            if (string.IsNullOrEmpty(html)) return html ?? string.Empty;
            if (html.Contains("id=\"veltavex-wcag-a11y-v1\"")) return html;

            // An explicit lang wins; otherwise the language comes from GetUiLanguage.
            var norm = Core.UiI18n.NormalizeLang(lang ?? GetUiLanguage());
            // A lang attribute is looked for only in the first 400 characters. When none is found
            // there, lang and dir="ltr" are inserted right after "<html".
            if (html.Contains("<html") && !Regex.IsMatch(html.Substring(0, Math.Min(400, html.Length)), @"<html[^>]*\blang\s*=", RegexOptions.IgnoreCase))
            {
                html = Regex.Replace(html, "<html\\b", "<html lang=\"" + norm + "\" dir=\"ltr\"", RegexOptions.IgnoreCase);
            }

            // Only "en" gets the English label; every other language gets the Turkish one.
            var skipLabel = norm == "en" ? "Skip to main content" : "Ana içeriğe atla";
            var injectBlock = "<a class=\"prm-skip-link\" href=\"#prm-main-content\">" + skipLabel + "</a>" +
                              "<div id=\"prm-a11y-live-region\" class=\"prm-sr-only\" role=\"status\" aria-live=\"polite\" aria-atomic=\"true\"></div>" +
                              "<span id=\"prm-main-content\" tabindex=\"-1\"></span>";

            var styleBlock = "<style id=\"veltavex-wcag-a11y-v1\">" +
                ".prm-skip-link{position:fixed;top:-100px;left:16px;z-index:10000;background:#1D4ED8;color:#FFFFFF;padding:8px 14px;border-radius:8px;font-weight:700;font-size:12px;text-decoration:none;box-shadow:0 4px 14px rgba(15,23,42,.35);transition:top .15s ease;}" +
                ".prm-skip-link:focus{top:12px;outline:3px solid #93C5FD;outline-offset:2px;}" +
                ".prm-sr-only{position:absolute;width:1px;height:1px;padding:0;margin:-1px;overflow:hidden;clip:rect(0,0,0,0);white-space:nowrap;border:0;}" +
                "a:focus-visible,button:focus-visible,input:focus-visible,select:focus-visible,textarea:focus-visible,[tabindex]:focus-visible{" +
                "outline:2px solid #2563EB !important;outline-offset:2px !important;box-shadow:0 0 0 4px rgba(37,99,235,.22) !important;}" +
                "@media (prefers-reduced-motion: reduce){*,*::before,*::after{animation-duration:0.01ms !important;animation-iteration-count:1 !important;" +
                "transition-duration:0.01ms !important;scroll-behavior:auto !important;}}" +
                "@media (forced-colors: active){.card,.kpi,.stat,table,th,td,button,input,select{border:1px solid ButtonText !important;}}" +
                "</style>";

            // The color-scheme meta and the style block go just before </head>, or at the very
            // start of the text when there is no </head>.
            if (html.Contains("</head>"))
            {
                html = html.Replace("</head>", "<meta name=\"color-scheme\" content=\"light\" />" + styleBlock + "</head>");
            }
            else
            {
                html = "<meta name=\"color-scheme\" content=\"light\" />" + styleBlock + html;
            }

            // The skip link, live region and focus target go right after the first body opening
            // tag, which makes the skip link the first focusable element. Without a body tag,
            // nothing is inserted here.
            var bodyMatch = Regex.Match(html, "<body[^>]*>", RegexOptions.IgnoreCase);
            if (bodyMatch.Success)
            {
                var insertAt = bodyMatch.Index + bodyMatch.Length;
                html = html.Substring(0, insertAt) + injectBlock + html.Substring(insertAt);
            }

            return html;
        }
    }
}
