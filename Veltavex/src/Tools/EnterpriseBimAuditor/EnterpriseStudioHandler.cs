using System;
using System.Collections.Generic;
using System.Linq;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;
using Veltavex.Tools.ModelHealthAuditor;

namespace Veltavex.Tools.EnterpriseBimAuditor;

/// <summary>
/// Studio handler of the Enterprise page: answers the tool_action messages its script posts
/// (sub_action plus ids, extra and the collected UI state) on the shared EnterpriseSession.
/// </summary>
[VeltavexTool("solve.enterprise75")]
public sealed class EnterpriseStudio : IStudioToolHandler
{
    /// <summary>
    /// Stays null under the parameterless constructor until Session first runs.
    /// </summary>
    private EnterpriseSession _session;
    /// <summary>
    /// When set, RenderInitialHtml returns this in place of the studio page.
    /// </summary>
    private readonly string? _reportHtml;

    /// <summary>
    /// The form StudioRouter discovers: the session opens on the active document at the first call.
    /// </summary>
    public EnterpriseStudio() { }

    /// <summary>
    /// OpenReport uses this constructor so that a report window shares the caller's session.
    /// </summary>
    public EnterpriseStudio(EnterpriseSession session, string? reportHtml = null)
    {
        _session = session;
        _reportHtml = reportHtml;
    }

    /// <summary>
    /// ToolId also tags the reload_html built after actions.
    /// </summary>
    public string ToolId => "solve.enterprise_bim_auditor";

    private EnterpriseSession Session(ToolLaunchContext context)
    {
        // Once a session is created or supplied, it is reused for every later call. All actions of
        // this handler therefore share one audit state.
        if (_session != null) return _session;
        // A missing document and family documents are both refused before any session is made.
        if (context.Doc == null || context.Doc.IsFamilyDocument) throw new InvalidOperationException("Enterprise Auditor için aktif Revit projesi gerekiyor.");
        var session = new EnterpriseSession(context.Doc);
        session.InitializeLazy(context);
        // The session is stored only after InitializeLazy returns. If initialization throws,
        // nothing is cached and the next call starts again.
        return _session = session;
    }

    public string RenderInitialHtml(ToolLaunchContext context)
    {
        // Validate runs before either page is rendered.
        Session(context).Validate(context);
        return _reportHtml ?? _session.StudioHtml();
    }

    /// <summary>Each report opens in its own studio window on the same session.</summary>
    public static void OpenReport(ToolLaunchContext context, EnterpriseSession session, string html, string title)
    {
        session.Validate(context);
        // The delegate builds an EnterpriseWindow on the same session and shows it modally
        // whenever the studio window invokes it.
        StudioWebViewWindow.Launch(context, new EnterpriseStudio(session, html), title, null, () => new EnterpriseWindow(context, session).ShowDialog(), true);
    }

    /// <summary>
    /// The RIBA LOD stage gates and the discipline profiles the page offers, keyed as in bepProfileSelect.
    /// A discipline profile runs a suite's engines, or those of the catalogue domains its key names.
    /// </summary>
    public static Dictionary<string, object?> BuildPresetProfiles()
    {
        // The five RIBA LOD keys come first, and the four discipline keys are added after them.
        var profiles = new[] { "LOD200", "LOD300", "LOD350", "LOD400", "LOD500" }
            .ToDictionary(key => key, key => (object?)Enterprise75Catalog.BuildStageGateEngineProfilesForRibaLod(key), StringComparer.Ordinal);
        // Domains are matched by prefix. The ESG profile's "sustainability_" therefore also takes
        // in every engine whose domain starts with "sustainability_life_safety", so it contains
        // every engine of the fire and life-safety profile.
        List<string> Domains(string prefix) => Enterprise75Catalog.Engines().Where(e => EnterpriseEvidence.S(e["domain"]).StartsWith(prefix, StringComparison.Ordinal)).Select(e => EnterpriseEvidence.S(e["engine_id"])).ToList();
        // Each discipline entry carries stage, title_tr, engine_count and engine_ids.
        // run_bep_profile and the page's ENT_PRESETS read these keys.
        foreach (var (key, title, engineIds) in new[] {
            ("ISO19650_CDE", "ISO 19650 CDE Disiplini", EnterpriseSuiteCatalog.GetSuite(EnterpriseSuiteCatalog.SuiteBepGovernance).EngineIds.ToList()),
            ("MEP_SYSTEMS", "MEP Sistem Koordinasyonu", EnterpriseSuiteCatalog.GetSuite(EnterpriseSuiteCatalog.SuiteMepClash).EngineIds.ToList()),
            ("FIRE_LIFE_SAFETY", "Yangın & Can Güvenliği", Domains("sustainability_life_safety")),
            ("SUSTAINABILITY_ESG", "Sürdürülebilirlik & ESG", Domains("sustainability_")) })
            profiles[key] = new Dictionary<string, object?>(StringComparer.Ordinal) { ["stage"] = key, ["title_tr"] = title, ["engine_count"] = engineIds.Count, ["engine_ids"] = engineIds };
        // A new dictionary is built on every call. run_bep_profile and Render each get their own
        // copy.
        return profiles;
    }

    /// <summary>
    /// Returns JSON in every case: ok, message, and reload_html after actions that change the
    /// audit, or the dry_run_* preview fields the page's result callback draws.
    /// </summary>
    public string ExecuteStudioAction(ToolLaunchContext context, string subAction, IDictionary<string, object> payload)
    {
        // A null payload or a missing key passes null to ToUnicode. The result is always trimmed.
        string Text(string key) => TurkishText.ToUnicode(payload != null && payload.TryGetValue(key, out var value) ? value : null, true).Trim();
        try
        {
            var session = Session(context);
            var document = session.Validate(context);
            // A null subAction becomes an empty string. That reaches the default case, throws, and
            // comes back as ok=false.
            var action = (subAction ?? "").Trim().ToLowerInvariant();
            // The page's collected UI state is handed over before the switch, so it is stored even
            // when the action then fails.
            session.UpdateUiState(payload);
            // extra is "value;key=1;...": the leading value (an engine, suite, profile or tool id
            // list) and the page's options.
            var extraParts = Text("extra").Split(';');
            // For an extra of "id_a,id_b;zoom=1;isolate=0", the argument is "id_a,id_b" and the
            // remaining parts are options.
            var argument = extraParts[0].Trim();
            bool Option(string key, bool fallback)
            {
                // The first part that starts with key= wins. Only the value "1" gives true, so
                // "zoom=0" and "zoom=yes" both give false. An absent key gives the fallback.
                var item = extraParts.Skip(1).FirstOrDefault(s => s.Trim().StartsWith(key + "=", StringComparison.Ordinal));
                return item != null ? item.Trim().Substring(key.Length + 1) == "1" : fallback;
            }
            // This line can only switch the option on. An absent or "0" option leaves the
            // session's current setting as it is.
            if (Option("include_sheet_viewport", false)) session.IncludeSheetViewportInBatch = true;
            // Empty entries are dropped, so "a,,b" gives two ids and an empty argument gives none.
            var engineIds = argument.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            var ids = ModelHealthSession.IdsFrom(Text("ids"));

            string message;
            var reload = false;
            // handled is true on every path, including the error replies in the catch blocks.
            var response = new Dictionary<string, object?> { ["handled"] = true, ["ok"] = true };
            switch (action)
            {
                case "refresh":
                    session.Refresh(context); message = session.LastStatus; reload = true; break;
                case "run_suite":
                    session.RunSuite(context, argument); message = session.LastStatus; reload = true; break;
                case "run_stage":
                    session.RunStage(context, argument); message = session.LastStatus; reload = true; break;
                case "run_engine":
                    // Only the first id is run. Any further ids in the argument are ignored.
                    if (engineIds.Count == 0) throw new InvalidOperationException("Çalıştırılacak motor seçilmedi.");
                    var result = session.Run(context, engineIds[0]);
                    response["engine_id"] = engineIds[0];
                    // A missing score or missing element ids come back as null.
                    response["score"] = EnterpriseEvidence.Get(result, "score", null);
                    response["element_ids"] = EnterpriseEvidence.Get(result, "element_ids", null);
                    message = session.LastStatus; reload = true; break;
                case "run_batch_engines":
                    if (engineIds.Count == 0) throw new InvalidOperationException("Çalıştırılacak motor seçilmedi.");
                    session.RunEnginesBatch(context, engineIds, "Seçili motorlar"); message = session.LastStatus; reload = true; break;
                case "run_bep_profile":
                    // The argument is upper-cased, so "lod350" finds LOD350. A key that
                    // BuildPresetProfiles does not produce throws.
                    if (!BuildPresetProfiles().TryGetValue(argument.ToUpperInvariant(), out var profile))
                        throw new ArgumentException("Tanınmayan BEP / RIBA profili: " + argument);
                    var gate = (Dictionary<string, object?>)profile!;
                    session.RunEnginesBatch(context, ((List<string>)gate["engine_ids"]!), EnterpriseEvidence.S(gate["title_tr"]));
                    message = session.LastStatus; reload = true; break;
                case "dryrun_engine":
                case "dryrun_batch_engines":
                    // The preview never changes the model, so the page keeps its state and draws
                    // the steps from the reply.
                    var preview = session.Preview(context, engineIds);
                    message = EnterpriseEvidence.S(preview["summary"]);
                    response["dry_run_steps"] = preview["steps"];
                    response["total_targets"] = preview["total_targets"];
                    response["conflicts"] = preview["conflicts"];
                    response["target_engine_ids"] = preview["target_engine_ids"];
                    response["dry_run_summary"] = message;
                    break;
                case "remediate_engine":
                case "remediate_batch_engines":
                    // One engine or many take the same path, and the argument alone decides the
                    // scope.
                    message = session.Review(context, engineIds); reload = true; break;
                case "remediate_model_fixes":
                case "remediate_all":
                    // Model fixes always; comment stamps only when the page's stamp box is ticked.
                    // remediate_all takes every engine run so far.
                    var includeStamps = Option("include_stamps", false);
                    // remediate_all ignores the argument and uses ExecutedEngineIds instead.
                    var scope = action == "remediate_all" ? session.ExecutedEngineIds.ToList() : engineIds;
                    message = session.Review(context, scope.Where(id =>
                    {
                        var kind = EnterpriseSuiteCatalog.GetRemediationKind(id);
                        // Engines of any other remediation kind are left out, whatever ids the
                        // page sent.
                        return kind == "MODEL_FIX" || (includeStamps && kind == "AUDIT_STAMP");
                    }));
                    reload = true; break;
                case "focus": case "select": case "isolate": case "sectionbox":
                    if (ids.Count == 0) throw new InvalidOperationException("Odaklanılacak geçerli bir eleman seçilmedi.");
                    // Zoom defaults to on, but select never zooms. The sectionbox and isolate
                    // actions force their own flag on. Otherwise each flag follows the option the
                    // page appended.
                    var nav = session.Navigator.Navigate(document, ids, action != "select" && Option("zoom", true), action == "sectionbox" || Option("sectionbox", false), action == "isolate" || Option("isolate", false), true);
                    message = ModelHealthSession.Text(nav, "status_text");
                    break;
                case "reset_view":
                    session.Navigator.Reset(document); message = "Bu oturumun görünüm vurguları ve kesit kutusu geri alındı."; break;
                case "open_dedicated_tool":
                    // The authorization check runs before the launch, and its refusal text becomes
                    // the error message.
                    if (!Veltavex.Core.AccessControl.IsToolAuthorized(argument, out var refusal, null)) throw new UnauthorizedAccessException(refusal);
                    if (!ToolRegistry.TryLaunch(argument, context)) throw new InvalidOperationException("Araç bulunamadı: " + argument);
                    message = "Araç açıldı: " + argument; break;
                case "open_guide":
                    // Opening a report leaves reload false, so the page in this window stays as it
                    // is.
                    OpenReport(context, session, ModelHealthSession.MasterGuideHtml(), "Veltavex Araç Rehberi");
                    message = "Araç kataloğu ve kullanım rehberi açıldı."; break;
                case "print_output_report":
                    OpenReport(context, session, session.ReportHtml(), "Enterprise Denetim Raporu");
                    message = "Enterprise denetim raporu açıldı."; break;
                case "export_csv":
                    message = session.Export(false); break;
                case "export_xlsx":
                    message = session.ExportXlsx(); break;
                case "export_bundle":
                    message = session.Export(true); break;
                case "inspect_revit_selection":
                    // The current Revit selection is returned as text ids. The page puts the first
                    // one into its search box.
                    var selection = document.Selection.GetElementIds().Select(id => Ids.Text(id)).ToList();
                    response["selection_ids"] = selection;
                    message = selection.Count + " Revit elemanı seçili."; break;
                // An unknown action throws into the catch below and comes back as ok=false.
                default: throw new ArgumentException("Tanınmayan Enterprise işlemi: " + action);
            }
            // Both keys carry the same text. The page's result callback reads status_message_tr
            // first.
            response["message"] = message;
            response["status_message_tr"] = message;
            // This is rendered after the action, so the new page reflects the results just
            // produced.
            if (reload) response["reload_html"] = ThemeShell.EnhanceStudioHtmlForWebView(session.StudioHtml(), ToolId);
            return Json.Serialize(response);
        }
        catch (OperationCanceledException oce)
        {
            var message = string.IsNullOrWhiteSpace(oce.Message) ? "İşlem kullanıcı tarafından durduruldu." : oce.Message;
            // Cancellation is reported with ok=false and cancelled=true. A default message is used
            // when the exception has none.
            return Json.Serialize(new Dictionary<string, object?> { ["handled"] = true, ["ok"] = false, ["cancelled"] = true, ["message"] = message, ["status_message_tr"] = message });
        }
        catch (Exception ex)
        {
            var message = Transactions.OperationFailureMessage(ex);
            // Every other failure also returns JSON rather than throwing, so the page's callback
            // always receives a reply.
            return Json.Serialize(new Dictionary<string, object?> { ["handled"] = true, ["ok"] = false, ["message"] = message, ["status_message_tr"] = message });
        }
    }
}
