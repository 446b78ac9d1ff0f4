/*
 * Hosts the Model Health Auditor in a web view studio and answers the actions its page sends back.
 * BindHtml reroutes the page's own navigation calls through an injected script. That script turns
 * link clicks and routed URIs into tool_action messages that carry the UI state.
 * ExecuteStudioAction runs each sub-action against one lazily created ModelHealthSession and
 * returns a JSON reply, which the script then renders; report windows share that same session.
 * ModelHealthTool builds the session and registers the studio under the route the script uses, and
 * the two choice classes format findings and warning groups as one-line labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;

namespace Veltavex.Tools.ModelHealthAuditor
{
    /// <summary>
    /// This route key matches the StudioRouter registration in ModelHealthTool.LaunchStudio, so
    /// messages posted by the injected script reach this handler.
    /// </summary>
    [VeltavexTool("solve.health")]
    public sealed class ModelHealthStudio : IStudioToolHandler
    {
        /// <summary>
        /// Created on first use by Session unless the constructor supplies it; every action and
        /// report window launched from here works on this one instance, so scan results and UI
        /// state carry over between calls.
        /// </summary>
        private ModelHealthSession _session;
        /// <summary>
        /// When set, RenderInitialHtml shows this page instead of the session dashboard and skips
        /// lazy initialisation; OpenReport supplies it for report windows.
        /// </summary>
        private readonly string? _reportHtml;

        private const string Bridge = @"<script>
window.__healthNativeRoute=function(uri){
  var u=new URL(uri), p={ids:u.searchParams.get('ids')||'',extra:u.searchParams.get('extra')||''};
  var action=u.searchParams.get('cmd')||u.hostname||'focus';
  if(action==='toggle_classic'||action==='toggle_classic_wpf'||action==='open_classic'){window.chrome.webview.postMessage(JSON.stringify({cmd:'open_classic'}));return false;}
  if(typeof window.__mhCollectUiState==='function'){
    try{var st=window.__mhCollectUiState();if(st&&typeof st==='object'){for(var k in st){if(Object.prototype.hasOwnProperty.call(st,k)&&k!=='ids'&&k!=='extra')p[k]=st[k];}}}catch(e){}
  }
  if(window.currentMode)p.group_mode=window.currentMode;
  if(typeof window.__veltavexUpdateProgress==='function'){
    try{window.__veltavexUpdateProgress(5,100,(window.__mhHumanizeAction?window.__mhHumanizeAction(action):action),'running');}catch(e){}
  }
  window.chrome.webview.postMessage(JSON.stringify({cmd:'tool_action',sub_action:action,payload:p,callback:'__healthNativeResult'}));return false;
};
window.__healthNativeResult=function(result){
  if(!result)return;
  var text=result.status_message_tr||result.message||'';
  if(typeof window.onRevitActionCompleted==='function')window.onRevitActionCompleted(text);
  var banner=document.getElementById('actionResultBanner');if(banner){banner.style.display='block';if(banner.classList){banner.classList.toggle('mh-banner-err',result.ok===false);}if(banner.style){banner.style.background='';banner.style.color='';banner.style.borderColor='';}}
  if(result.selection_ids&&typeof window.onRevitSelectionInspected==='function')window.onRevitSelectionInspected(result.selection_ids.join(','),text);
  if(Array.isArray(result.dry_run_steps)){
    var panel=document.getElementById('dryRunPreviewPanel'),sum=document.getElementById('dryRunSummaryText'),host=document.getElementById('dryRunStepsHost');
    if(panel)panel.style.display='block';
    if(sum)sum.textContent=result.dry_run_summary||text;
    if(host){
      var trFn=typeof window.mhT==='function'?window.mhT:function(a){return a;};
      if(!result.dry_run_steps.length){host.innerHTML='<p class=""mh-muted"" style=""font-size:12px;"">'+trFn('Otomatik düzeltilecek öğe bulunmadı.','No auto-remediable items found.')+'</p>';}
      else{
        var esc=function(v){return String(v==null?'':v).replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;').replace(/""/g,'&quot;');};
        var h='<table><thead><tr><th>'+esc(trFn('Kaynak','Source'))+'</th><th>'+esc(trFn('Onarım Adımı','Remediation Step'))+'</th><th>'+esc(trFn('Hedef Sayısı','Target Count'))+'</th><th>'+esc(trFn('Örnek Element ID','Sample Element IDs'))+'</th><th>'+esc(trFn('İşlem','Action'))+'</th></tr></thead><tbody>';
        var allApplyIds=[];
        for(var i=0;i<result.dry_run_steps.length;i++){
          var st=result.dry_run_steps[i];
          var sIds=Array.isArray(st.element_ids)?st.element_ids.join(','):String(st.sample_ids||'').replace(/\s+/g,'');
          if(sIds){var parts=sIds.split(',');for(var p=0;p<parts.length;p++){if(parts[p]&&allApplyIds.indexOf(parts[p])===-1)allApplyIds.push(parts[p]);}}
          var actCell=sIds?'<button type=""button"" class=""action-btn primary"" style=""padding:3px 8px;font-size:11px;"" onclick=""triggerRevitAction(\'focus\',\''+esc(sIds)+'\',\'\')"">'+esc(trFn('Odakla','Focus'))+'</button>':'-';
          h+='<tr><td>'+esc(st.source)+'</td><td><strong>'+esc(st.title)+'</strong></td><td>'+Number(st.count||0)+'</td><td><code>'+esc(st.sample_ids||'')+'</code></td><td>'+actCell+'</td></tr>';
        }
        h+='</tbody></table>';
        if(allApplyIds.length){
          h+='<div style=""margin-top:10px;display:flex;justify-content:flex-end;""><button type=""button"" class=""action-btn success"" style=""flex:none;padding:6px 14px;"" onclick=""triggerRevitAction(\'autoremediate\',\''+esc(allApplyIds.slice(0,150).join(','))+'\',\'\')"">'+esc(trFn('İncelenen Onarımı Uygula','Apply Reviewed Remediation'))+' ('+allApplyIds.length+')</button></div>';
        }
        host.innerHTML=h;
      }
    }
  }
};
document.addEventListener('click',function(e){var a=e.target.closest?e.target.closest('a'):null;if(!a)return;var href=a.getAttribute('href')||'';
  if(href.indexOf('veltavex://')===0||href.indexOf('revit://veltavex')===0){e.preventDefault();e.stopImmediatePropagation();window.__healthNativeRoute(href);}},true);
</script>";

        /// <summary>
        /// The form StudioRouter discovers: the session opens on the active document at the first call.
        /// </summary>
        public ModelHealthStudio() { }

        /// <summary>
        /// Opens the session on the launch document the first time it is needed and reuses it
        /// afterwards; a missing document throws before anything is stored, so a later call can try
        /// again. Unlike ModelHealthTool, this check does not reject family documents.
        /// </summary>
        private ModelHealthSession Session(ToolLaunchContext context) => _session ??= new ModelHealthSession(context.Doc ?? throw new InvalidOperationException("Model Health Auditor için aktif bir Revit proje belgesi gerekiyor."));

        /// <summary>
        /// Report windows and ModelHealthTool pass an already built session, so Session never
        /// constructs a second one for them.
        /// </summary>
        public ModelHealthStudio(ModelHealthSession session, string? reportHtml = null)
        {
            _session = session;
            _reportHtml = reportHtml;
        }

        /// <summary>
        /// Differs from the route key in the class attribute and equals the ModelHealthTool id.
        /// </summary>
        public string ToolId => "solve.model_health_auditor";

        /// <summary>
        /// Points the page's direct postMessage and location navigations at __healthNativeRoute so
        /// they pick up UI state and the result callback, swaps emojis for SVG icons, then inserts
        /// Bridge before each closing head tag. The bridge is added after the emoji pass, so its
        /// own text is not rewritten; a page without a closing head tag receives the rewrites but
        /// no bridge.
        /// </summary>
        public static string BindHtml(string html)
        {
            return StudioSvgIcons.ReplaceEmojisWithSvg(html
                .Replace("window.chrome.webview.postMessage(url);", "window.__healthNativeRoute(url);")
                .Replace("window.chrome.webview.postMessage(href);", "window.__healthNativeRoute(href);")
                .Replace("window.location.href = url;", "window.__healthNativeRoute(url);"))
                .Replace("</head>", Bridge + "</head>");
        }

        /// <summary>
        /// Validates the session, then returns either the supplied report page or the current
        /// dashboard, bound to the bridge and themed for the web view.
        /// </summary>
        public string RenderInitialHtml(ToolLaunchContext context)
        {
            context.ReportProgress(10, 100, "Model Health oturumu doğrulanıyor...");
            Session(context).Validate(context);
            // Lazy initialisation runs only for the dashboard and only while no scan or summary
            // exists yet, so reopening the studio does not repeat it.
            if (_reportHtml == null && !_session.HasScanned && _session.Summary.Count == 0)
            {
                _session.InitializeLazy(context);
            }
            context.ReportProgress(95, 100, "Model Health Studio arayüzü hazırlanıyor...");
            return ThemeShell.EnhanceStudioHtmlForWebView(BindHtml(_reportHtml ?? _session.DashboardHtml()), "model_health_auditor");
        }

        /// <summary>
        /// Validates against the launch context, then opens a separate studio window that renders
        /// the given page over the shared session; the callback opens the classic dialog on that
        /// same session.
        /// </summary>
        public static void OpenReport(ToolLaunchContext context, ModelHealthSession session, string html, string title)
        {
            session.Validate(context);
            StudioWebViewWindow.Launch(context, new ModelHealthStudio(session, html), title, null, () => new ModelHealthWindow(context, session).ShowDialog(), true);
        }

        /// <summary>
        /// Runs one sub-action sent by the bridge and always returns JSON: either ok true with a
        /// message and optional reload_html, dry-run or selection data, or ok false with a message
        /// when anything throws. Errors therefore reach the page instead of escaping to the caller.
        /// </summary>
        public string ExecuteStudioAction(ToolLaunchContext context, string subAction, IDictionary<string, object?> payload)
        {
            // Returns the payload value as it arrived, or null when the key is absent; callers
            // convert it to text.
            object? Text(string key) => payload.TryGetValue(key, out var value) ? value : null;
            try
            {
                var document = Session(context).Validate(context);
                // Trimmed and lower-cased, so 'Focus ' and 'focus' select the same case.
                var action = subAction.Trim().ToLowerInvariant();
                // Stores the page state before dispatch, so any dashboard rebuilt by this call
                // reflects the state just sent.
                _session.UpdateUiState(payload);
                var extra = TurkishText.ToUnicode(Text("extra"), true);
                // Reads a flag from extra, written as key=value pairs separated by semicolons;
                // only 1 means true, any other value means false, and an absent key gives the
                // fallback. Matching includes the equals sign, so zoom never matches a zoomx pair,
                // and the first matching pair wins. For extra 'zoom=0;isolate=1', Option("zoom",
                // true) is false, Option("isolate", false) is true and Option("highlight", false)
                // is false.
                bool Option(string key, bool fallback)
                {
                    var item = extra.Split(';').FirstOrDefault(s => s.StartsWith(key + "=", StringComparison.Ordinal));
                    return item != null ? item.Substring(key.Length + 1) == "1" : fallback;
                }
                // ids is preferred over selected_row_ids. The sentinel __NONE__, in any letter
                // case, yields an empty list, so actions that need targets fail; any other value
                // is parsed by IdsFrom.
                var ids = string.Equals(TurkishText.ToUnicode(Text("ids") ?? Text("selected_row_ids"), true).Trim(), "__NONE__", StringComparison.OrdinalIgnoreCase) ? new List<long>() : ModelHealthSession.IdsFrom(Text("ids") ?? Text("selected_row_ids"));
                var group = TurkishText.ToUnicode(Text("group_mode"), true);
                // Only a recognised grouping mode replaces the current one; an empty or unknown
                // value leaves it unchanged.
                if (ModelHealthRules.GroupingModes.Contains(group)) _session.GroupingMode = group;

                string message;
                var reload = false;
                // Starts as a success reply; failures never use this dictionary because the catch
                // blocks build their own.
                var response = new Dictionary<string, object?> { ["handled"] = true, ["ok"] = true };
                switch (action)
                {
                    // Rescans the model and reloads the dashboard; the message is whatever status
                    // the scan left behind.
                    case "refresh": context.ReportProgress(10, 100, "Model sağlık denetimi başlatılıyor..."); _session.Refresh(context); message = _session.LastStatus; reload = true; break;
                    case "open_guide":
                        context.ReportProgress(45, 100, "Master Araç Rehberi hazırlanıyor...");
                        OpenReport(context, _session, ModelHealthSession.MasterGuideHtml(), "Master Tool Catalog Guide");
                        message = "Araç kataloğu ve kullanım rehberi açıldı.";
                        break;
                    case "snapshot": context.ReportProgress(30, 100, "Uyarı anlık görüntüsü kaydediliyor..."); message = _session.Snapshot(); reload = true; break;
                    case "set_preflight_profile":
                        context.ReportProgress(15, 100, "Pre-Flight profili değiştiriliyor (" + extra + ")...");
                        _session.SetPreflightProfile(context, extra);
                        message = _session.LastStatus; reload = true;
                        break;
                    case "set_geometry_limit":
                        // 0 or all removes the cap, since a limit of 0 means every warning; a
                        // positive integer sets the cap; anything else, such as 'abc' or '-5',
                        // falls back to 300. With extra '50', the following refresh reads geometry
                        // for the first 50 warnings.
                        var manyTargets = string.Equals(extra, "0", StringComparison.Ordinal) || string.Equals(extra, "all", StringComparison.OrdinalIgnoreCase);
                        var limit = manyTargets ? 0 : (int.TryParse(extra, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedLimit) && parsedLimit > 0 ? parsedLimit : 300);
                        _session.MaxGeometryWarnings = limit;
                        context.ReportProgress(10, 100, limit == 0 ? "Tüm uyarıların geometrileri taranıyor..." : $"İlk {limit} uyarı geometrisiyle yenileniyor...");
                        _session.Refresh(context); message = _session.LastStatus; reload = true; break;
                    case "focus": case "select": case "isolate": case "sectionbox":
                        if (ids.Count == 0) throw new InvalidOperationException("Odaklanılacak geçerli bir eleman seçilmedi.");
                        context.ReportProgress(35, 100, $"Revit görünümü güncelleniyor ({ids.Count} eleman)...");
                        // Zoom is on by default except for select; sectionbox and isolate are
                        // forced by their own actions and otherwise come from the flags; highlight
                        // stays off unless requested. For isolate with extra 'zoom=0', the call
                        // gets zoom false, section box false, isolate true and highlight false.
                        var nav = _session.Navigator.Navigate(document, ids, action != "select" && Option("zoom", true), action == "sectionbox" || Option("sectionbox", false), action == "isolate" || Option("isolate", false), Option("highlight", false));
                        context.ReportProgress(95, 100, "Görünüm güncellemesi tamamlandı.");
                        message = ModelHealthSession.Text(nav, "status_text");
                        break;
                    case "open_view":
                        if (ids.Count == 0) throw new InvalidOperationException("Açılacak geçerli bir görünüş seçilmedi.");
                        context.ReportProgress(45, 100, "Hedef görünüş Revit içinde açılıyor...");
                        // Only the first id is opened, and any further ids are ignored.
                        message = _session.Navigator.OpenView(document, ids[0]);
                        break;
                    case "reset_view":
                        context.ReportProgress(40, 100, "Geçici görünüm ve kesit kutusu sıfırlanıyor...");
                        _session.Navigator.Reset(document); message = "Bu oturumun görünüm vurguları ve kesit kutusu geri alındı."; break;
                    case "export_xlsx":
                        context.ReportProgress(35, 100, "Excel (.xlsx) raporu dışa aktarılıyor...");
                        message = _session.ExportTableDirect(context, "Excel"); break;
                    case "export_csv":
                        context.ReportProgress(35, 100, "CSV raporu dışa aktarılıyor...");
                        message = _session.ExportTableDirect(context, "CSV"); break;
                    case "open_a3_sheet":
                        // The action is refused only when both the scan flag and the summary are
                        // empty, so a session holding either kind of result can produce the sheet.
                        if (!_session.HasScanned && _session.Summary.Count == 0) throw new InvalidOperationException("A3 koordinasyon paftası oluşturmadan önce lütfen 'Model Taramasını Başlat' ile tarama yapın.");
                        context.ReportProgress(45, 100, "A3 uyarı koordinasyon paftası oluşturuluyor...");
                        OpenReport(context, _session, ModelHealthRules.RenderWarningCoordinationSheetHtml(_session.Intelligence, null, _session.Document.Title, "BIM-WRN-A3-001", "R01"), "A3 Warning Coordination Sheet");
                        message = "A3 koordinasyon paftası açıldı.";
                        break;
                    case "open_executive_html":
                        context.ReportProgress(35, 100, "Beş disiplinli yönetici BIM denetimi toplanıyor...");
                        // The scope is disposed after the bundle is collected and the report
                        // window has been launched.
                        using (ExecutiveAuditService.BeginBatchScope(_session.Document, _session.ScanSheetPlacement))
                        {
                            var executiveBundle = ExecutiveAuditService.CollectExecutiveAuditBundle(_session.Document, document.ActiveView, "standard_qa");
                            context.ReportProgress(80, 100, "Yönetici HTML panosu oluşturuluyor...");
                            OpenReport(context, _session, ModelHealthRules.RenderExecutiveHtmlDashboard(executiveBundle), "Executive BIM Audit");
                        }
                        message = "Beş disiplinli yönetici raporu açıldı.";
                        break;
                    case "export_bcf":
                        context.ReportProgress(35, 100, "BCF koordinasyon paketi dışa aktarılıyor...");
                        message = _session.ExportBcf(); break;
                    case "export_executive_bundle":
                        context.ReportProgress(30, 100, "Yönetici BIM denetim paketi oluşturuluyor...");
                        message = _session.ExportExecutiveBundle(context); break;
                    case "delete_unplaced_rooms":
                    case "remediate_underlays":
                    case "autoremediate":
                    case "populate_marks":
                        // Only the literal sentinel is refused here; every other id value goes on
                        // to ReviewRemediation as parsed.
                        if (string.Equals(TurkishText.ToUnicode(Text("ids") ?? Text("selected_row_ids"), true).Trim(), "__NONE__", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Hiçbir uyarı grubu veya eleman seçilmedi. Önce tablodan seçim yapın.");
                        context.ReportProgress(20, 100, "Otomatik onarım hedefleri hazırlanıyor...");
                        var allowDup = Option("allow_dup", false);
                        // Reload is set so that the page receives a dashboard rebuilt after the
                        // remediation.
                        message = _session.ReviewRemediation(context, action, ids, allowDup, string.Equals(TurkishText.ToUnicode(Text("ids") ?? Text("selected_row_ids"), true).Trim(), "__NONE__", StringComparison.OrdinalIgnoreCase)); reload = true; break;
                    case "remediate_dryrun":
                    case "autoremediate_dryrun":
                        if (string.Equals(TurkishText.ToUnicode(Text("ids") ?? Text("selected_row_ids"), true).Trim(), "__NONE__", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Önizleme için seçilen grupta öğe bulunmuyor.");
                        context.ReportProgress(20, 100, "Dry-Run onarım hedefleri hesaplanıyor...");
                        // Both dry-run names are previewed as autoremediate_dryrun, and nothing is
                        // reloaded. The steps, total and summary return in the reply, where
                        // __healthNativeResult turns them into the preview table and its apply
                        // button.
                        var dryPreview = _session.PreviewRemediation(context, "autoremediate_dryrun", ids, Option("allow_dup", false), string.Equals(TurkishText.ToUnicode(Text("ids") ?? Text("selected_row_ids"), true).Trim(), "__NONE__", StringComparison.OrdinalIgnoreCase));
                        message = ModelHealthSession.Text(dryPreview, "summary");
                        reload = false;
                        response["dry_run_steps"] = dryPreview["steps"];
                        response["dry_run_total"] = dryPreview["total"];
                        response["dry_run_summary"] = message;
                        break;
                    case "inspect_revit_selection":
                        context.ReportProgress(40, 100, "Revit seçimi okunuyor...");
                        // Ids are sent as text, which the bridge joins with commas before passing
                        // them to onRevitSelectionInspected.
                        var selIds = document.Selection.GetElementIds().Select(id => Ids.Text(id)).ToList();
                        response["selection_ids"] = selIds;
                        var selCount = selIds.Count;
                        message = selCount + " Revit elemanı seçili."; reload = false; break;
                    case "export_dialog":
                        context.ReportProgress(30, 100, "Dışa aktarma penceresi hazırlanıyor...");
                        message = _session.ExportDialog(context); break;
                    case "print_output_report":
                        if (!_session.HasScanned && _session.Summary.Count == 0) throw new InvalidOperationException("Yazdırılabilir rapor oluşturmadan önce lütfen 'Model Taramasını Başlat' ile tarama yapın.");
                        context.ReportProgress(45, 100, "Etkileşimli Model Health & Pre-Flight raporu hazırlanıyor...");
                        OpenReport(context, _session, ModelHealthReportHtml.RenderAuditAndPreflight(_session.Summary, _session.Preflight, ThemeShell.GetUiLanguage("tr")), "Model Health & Pre-Flight Report");
                        message = "Etkileşimli Model Health & Pre-Flight raporu açıldı.";
                        break;
                    // An unknown action throws and comes back through the generic catch as an ok
                    // false reply.
                    default: throw new ArgumentException($"Tanınmayan Model Health işlemi: {action}");
                }
                context.ReportProgress(96, 100, "Yanıt hazırlanıyor...");
                response["message"] = message;
                // The same text is stored under both keys; the bridge shows status_message_tr
                // first and falls back to message.
                response["status_message_tr"] = message;
                // Only actions that changed the session set reload; the page then receives a
                // freshly bound and themed dashboard.
                if (reload) response["reload_html"] = ThemeShell.EnhanceStudioHtmlForWebView(BindHtml(_session.DashboardHtml()), "model_health_auditor");
                return Json.Serialize(response);
            }
            catch (OperationCanceledException oce)
            {
                // Cancellation is caught before the general handler, which would otherwise match
                // it too. The reply is marked cancelled and uses a default text when the exception
                // carries none.
                var message = string.IsNullOrWhiteSpace(oce.Message) ? "İşlem kullanıcı tarafından durduruldu." : oce.Message;
                return Json.Serialize(new Dictionary<string, object?> { ["handled"] = true, ["ok"] = false, ["cancelled"] = true, ["message"] = message, ["status_message_tr"] = message });
            }
            catch (Exception ex)
            {
                // Any other failure becomes ok false with the text from OperationFailureMessage,
                // and no reload_html is sent.
                return Json.Serialize(new Dictionary<string, object?>
                {
                    ["handled"] = true,
                    ["ok"] = false,
                    ["message"] = Transactions.OperationFailureMessage(ex),
                    ["status_message_tr"] = Transactions.OperationFailureMessage(ex)
                });
            }
        }
    }

    /// <summary>
    /// Launch entry point for the auditor, sharing its id with ModelHealthStudio.ToolId.
    /// </summary>
    [VeltavexTool("solve.model_health_auditor")]
    public sealed class ModelHealthTool : IVeltavexTool
    {
        public string ToolId => "solve.model_health_auditor";
        /// <summary>
        /// Used only by the classic launch: it rejects missing and family documents, then runs a
        /// full refresh before the dialog opens.
        /// </summary>
        private static ModelHealthSession Session(ToolLaunchContext context)
        {
            if (context.Doc == null || context.Doc.IsFamilyDocument) throw new InvalidOperationException("Model Health Auditor için aktif bir Revit proje belgesi gerekiyor.");
            var session = new ModelHealthSession(context.Doc); session.Refresh(context); return session;
        }
        /// <summary>
        /// Starts with lazy initialisation instead of a full refresh and registers the studio under
        /// the route the bridge messages use. It then opens the web view, with a fallback to the
        /// classic dialog on the same session.
        /// </summary>
        public void LaunchStudio(ToolLaunchContext context)
        {
            if (context.Doc == null || context.Doc.IsFamilyDocument) throw new InvalidOperationException("Model Health Auditor için aktif bir Revit proje belgesi gerekiyor.");
            var session = new ModelHealthSession(context.Doc);
            session.InitializeLazy(context);
            var studio = new ModelHealthStudio(session);
            StudioRouter.RegisterHandler(studio, "solve.health");
            StudioWebViewWindow.Launch(context, studio, "Model Health & Warning Intelligence", null, () => new ModelHealthWindow(context, session).ShowDialog(), false);
        }
        public void LaunchClassic(ToolLaunchContext context) => new ModelHealthWindow(context, Session(context)).ShowDialog();
    }

    /// <summary>
    /// Wraps a finding dictionary with a one-line display label built once at construction.
    /// </summary>
    public sealed class ModelHealthFindingChoice
    {
        public Dictionary<string, object?> Finding { get; }
        public string Label { get; }
        public ModelHealthFindingChoice(Dictionary<string, object?> finding)
        {
            Finding = finding;
            var label = ModelHealthSession.Text(finding, "label");
            if (label.Length == 0) label = ModelHealthSession.Text(finding, "description");
            var sev = ModelHealthSession.Text(finding, "severity");
            var status = ModelHealthSession.Text(finding, "status");
            // Severity is shown when present, otherwise status, and label falls back to
            // description. A finding with severity High, label Wall overlap and ids 101 and 102
            // reads '[High] Wall overlap | IDs: 101, 102'.
            Label = "[" + (sev.Length > 0 ? sev : status) + "] " + label + " | IDs: " + string.Join(", ", ModelHealthSession.FindingIds(finding));
        }
    }

    public sealed class ModelHealthWarningGroupChoice
    {
        public Dictionary<string, object?> Group { get; }
        public string Label { get; }
        public ModelHealthWarningGroupChoice(Dictionary<string, object?> group)
        {
            Group = group;
            // Fields are read as text with no fallbacks. A group with highest severity High, title
            // Duplicate instances, 12 warnings and 20 elements reads '[High] Duplicate instances |
            // 12 uyarı / 20 eleman'.
            Label = "[" + ModelHealthSession.Text(group, "highest_severity") + "] " + ModelHealthSession.Text(group, "group_title") + " | " + ModelHealthSession.Text(group, "warning_count") + " uyarı / " + ModelHealthSession.Text(group, "unique_element_count") + " eleman";
        }
    }
}
