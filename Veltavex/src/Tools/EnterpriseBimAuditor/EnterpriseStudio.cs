/*
 * Shows a WPF window that lists catalog engines and model-health findings from an
 * EnterpriseSession, and lets the user filter them, run engines, jump to model elements, open
 * reports and export. The constructor loads the XAML and calls Populate. Populate builds the full
 * list of choices from the catalog summary, the session's synthesis scores and statuses, and its
 * health findings, then calls Filter to narrow that list into the ListBox. Each event handler runs
 * through Guard, which validates the session inside a progress scope and reports status or errors.
 * Handlers that change session data call Populate again, and the _updating flag makes Guard ignore
 * handlers that fire while Populate rewrites controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Veltavex.Tools.ModelHealthAuditor;
using Veltavex.Shared.Core;
using Veltavex.Shared.Tools;
using Veltavex.Shared.Ui;

namespace Veltavex.Tools.EnterpriseBimAuditor;

/// <summary>
/// One list row wrapping a raw record. A non-empty EngineId marks a catalog engine, and an empty
/// one marks a health finding; later filters and actions branch on this. IsSelected raises
/// PropertyChanged so check states shown in the UI follow changes made in code.
/// </summary>
public sealed class EnterpriseChoice(Dictionary<string, object?> record, string id, string display) : INotifyPropertyChanged {
    private bool _selected;
    public event PropertyChangedEventHandler? PropertyChanged;
    public bool IsSelected { get => _selected; set { _selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); } }
    public Dictionary<string, object?> Record { get; } = record;
    public string EngineId { get; } = id;
    public string DisplayText { get; } = display;
}

public sealed class EnterpriseWindow : PyXamlWindow {
    /// <summary>
    /// _updating is true only while Populate runs, so selection or text events raised by its
    /// control updates are dropped by Guard.
    /// </summary>
    private readonly ToolLaunchContext _context; private readonly EnterpriseSession _session; private bool _updating;
    public EnterpriseWindow(ToolLaunchContext context, EnterpriseSession session) : base("Veltavex.Tools.EnterpriseBimAuditor.ui.xaml", context.MainWindowHandle, applyStyle: true) { _context = context; _session = session; ((UIElement)C<Border>("webViewHostBorder")).Visibility = Visibility.Collapsed; ((UIElement)C<Grid>("classicWpfRootGrid")).Visibility = Visibility.Visible; Populate(); }
    /// <summary>
    /// Holds every row whatever the current filter; check state lives on these objects, so it
    /// survives refiltering.
    /// </summary>
    private readonly List<EnterpriseChoice> _all = [];
    /// <summary>
    /// Resolves a named XAML control and throws if it is absent, so a renamed control fails loudly
    /// instead of returning null.
    /// </summary>
    private T C<T>(string name) where T : class => (this.Find<T>(name)) ?? throw new InvalidOperationException("Missing Enterprise control: " + name);
    private ListBox List => C<ListBox>("enterpriseEnginesListBox");
    private void Text(string name, string value) => C<TextBlock>(name).Text = value;
    /// <summary>
    /// Does nothing while the window initializes or Populate is running. Otherwise it starts window
    /// progress, routes session progress callbacks to the window, and validates the session before
    /// the action, so any exception from validation skips the action. Cancellation shows its
    /// message, or a default one, as a cancel; every other exception becomes an error status plus
    /// an alert.
    /// </summary>
    private void Guard(Action action) { if (IsInitializing || _updating) return; VeltavexTheme.BeginWindowOperation(this, "Enterprise BIM işlemi yürütülüyor...", 10, false); try { using (_context.PushProgressScope(new Action<int, int, string>((cur, tot, ph) => {
                    VeltavexTheme.UpdateWindowProgress(this, cur, tot, ph, true);
                    return;
                }))) {
                    _session.Validate(_context);
                    action();
                }
                // Status is written after the progress scope is disposed and reflects whatever the
                // action left in LastStatus.
                Text("statusTextBlock", _session.LastStatus);
                VeltavexTheme.CompleteWindowProgress(this, string.IsNullOrWhiteSpace(_session.LastStatus) ? "İşlem tamamlandı." : _session.LastStatus);
} catch (OperationCanceledException ex) { var message = string.IsNullOrWhiteSpace(ex.Message) ? "İşlem iptal edildi." : ex.Message; Text("statusTextBlock", message); VeltavexTheme.CancelWindowProgress(this, message); } catch (Exception ex) { var message = Veltavex.Shared.Revit.Transactions.OperationFailureMessage(ex); Text("statusTextBlock", message); VeltavexTheme.SetWindowProgressError(this, message); Shared.Ui.Alerts.Error(message, "Enterprise Auditor"); } }
    private void Populate() { _updating = true; try {
            // Both dictionaries are keyed by engine id; an engine missing from statuses counts as
            // NOT_RUN.
            var scores = EnterprisePortfolioRules.Dict(EnterpriseEvidence.Get(_session.Synthesis, "engine_scores_by_id"));
            var statuses = EnterprisePortfolioRules.Dict(EnterpriseEvidence.Get(_session.Synthesis, "engine_statuses_by_id"));
            _all.Clear();
            // An engine that has not run shows a pending label and no score. Otherwise the row
            // text joins status, wave, title and score; status S with score 82 in wave 3 gives
            // "[S] Dalga 3 | title | 82/100".
            foreach (Dictionary<string, object?> r in EnterpriseEvidence.Rows(Enterprise75Catalog.GetEnterprise75CatalogSummary()["engines"])) { var id = EnterpriseEvidence.S(r["engine_id"]); var st = EnterpriseEvidence.S(EnterpriseEvidence.Get(statuses, id, "NOT_RUN")); var disp = st == "NOT_RUN" ? "BEKLEMEDE" : st; var sc = st == "NOT_RUN" ? "Çalıştırılmadı" : EnterpriseEvidence.S(EnterpriseEvidence.Get(scores, id, 0)) + "/100"; _all.Add(new EnterpriseChoice(r, id, "[" + disp + "] Dalga " + EnterpriseEvidence.S(r["wave"]) + " | " + EnterpriseEvidence.S(r["title_tr"]) + " | " + sc)); }
            foreach (Dictionary<string, object?> f in EnterpriseEvidence.Rows(EnterpriseEvidence.Get(_session.Health, "findings"))) _all.Add(new EnterpriseChoice(f, "", "[" + EnterpriseEvidence.S(EnterpriseEvidence.Get(f, "severity")) + "] " + EnterpriseEvidence.S(EnterpriseEvidence.Get(f, "label")) + " | " + EnterpriseEvidence.S(EnterpriseEvidence.Get(f, "status"))));
            // The run count comes from session results, and the text shows it over a fixed total
            // of 75.
            var ran = _session.Results.Count;
            Text("scoreSummaryText", ran > 0 ? "Portföy Puanı: " + EnterpriseEvidence.S(EnterpriseEvidence.Get(_session.Synthesis, "readiness_score")) + "/100" : "Portföy Puanı: Beklemede (0/75)");
            Text("engineSummaryText", $"Taranan: {ran}/75 motor | {EnterpriseEvidence.S(EnterpriseEvidence.Get(_session.Synthesis, "status"))} | Veri: {EnterpriseEvidence.S(EnterpriseEvidence.Get(_session.Synthesis, "data_status"))}");
            // Filter reapplies the current combo and search choices to the rebuilt list.
            Filter(); Text("statusTextBlock", _session.LastStatus);
} finally { _updating = false; } }
    /// <summary>
    /// The wave_ tag gives an inclusive range: "wave_2_4" keeps engines in waves 2 to 4, and
    /// "wave_3" gives low = high = 3. The actionable tag keeps only findings with needs_action set,
    /// and domain_ compares the suffix with the record's domain. The guide tag opens a report,
    /// which closes this window, and leaves the list empty. The search text is ASCII-folded and
    /// matched against the folded display text plus every record value.
    /// </summary>
    private void Filter() { var tag = EnterpriseEvidence.S(C<ComboBox>("waveFilterComboBox").SelectedItem is ComboBoxItem item ? item.Tag : null); var query = TurkishText.TrAsciiFold(C<TextBox>("searchTextBox").Text); IEnumerable<EnterpriseChoice> matches; if (tag == "actionable") matches = _all.Where(x => x.EngineId.Length == 0 && EnterpriseEvidence.B(EnterpriseEvidence.Get(x.Record, "needs_action"))); else if (tag == "remediable_engines") matches = _all.Where(x => EnterpriseEvidence.B(EnterpriseEvidence.Get(x.Record,"supports_remediation")));
        else if (tag.StartsWith("wave_",StringComparison.Ordinal)) { var p=tag.Substring(5).Split('_'); var low=int.Parse(p[0]);var high=p.Length>1?int.Parse(p[1]):low; matches=_all.Where(x=>x.EngineId.Length>0&&EnterpriseEvidence.N(x.Record["wave"])>=low&&EnterpriseEvidence.N(x.Record["wave"])<=high); }
        else if (tag.StartsWith("domain_",StringComparison.Ordinal)) matches=_all.Where(x=>EnterpriseEvidence.S(EnterpriseEvidence.Get(x.Record,"domain"))==tag.Substring(7));
        else if (tag=="ribbon_tools_guide") { OpenReport(ModelHealthSession.MasterGuideHtml(),"21 Şerit Aracı Rehberi"); matches=Array.Empty<EnterpriseChoice>(); }
else matches=_all; if (query.Length>0) matches=matches.Where(x=>TurkishText.TrAsciiFold(x.DisplayText+" "+string.Join(" ",x.Record.Values.Select(EnterpriseEvidence.S))).Contains(query)); List.ItemsSource=matches.ToList(); }
    /// <summary>
    /// Checked rows anywhere in _all take precedence; with none checked, the highlighted row is
    /// used, and with neither the list is empty.
    /// </summary>
    private List<EnterpriseChoice> Selected() { var s=_all.Where(c=>c.IsSelected).ToList(); return s.Count>0 ? s : List.SelectedItem is EnterpriseChoice c ? new(){c} : []; }
    /// <summary>
    /// Engines map to ids through the session. Findings use all_element_ids, then element_ids, then
    /// a lone element_id wrapped in an array. Duplicates across rows are removed.
    /// </summary>
    private List<long> SelectedIds() => Selected().SelectMany(c=>c.EngineId.Length>0?_session.EngineIds(c.EngineId):ModelHealthSession.IdsFrom(EnterpriseEvidence.Get(c.Record,"all_element_ids")??EnterpriseEvidence.Get(c.Record,"element_ids")??new object?[]{EnterpriseEvidence.Get(c.Record,"element_id")})).Distinct().ToList();
    private void refresh_click(object sender, RoutedEventArgs e)=>Guard(()=>{_session.Refresh(_context);Populate();});
    private void wave_filter_changed(object sender, SelectionChangedEventArgs e)=>Guard(Filter);
    private void search_text_changed(object sender, TextChangedEventArgs e)=>Guard(Filter);
    /// <summary>
    /// Checks only the rows now visible, while deselect below clears every row, hidden ones
    /// included.
    /// </summary>
    private void select_all_click(object sender, RoutedEventArgs e)=>Guard(()=>{foreach(EnterpriseChoice c in List.Items)c.IsSelected=true;});
    private void deselect_all_click(object sender, RoutedEventArgs e)=>Guard(()=>{foreach(EnterpriseChoice c in _all)c.IsSelected=false;});
    /// <summary>
    /// Engine keys are read first, with finding keys as fallbacks, so the same panel describes
    /// either kind of row.
    /// </summary>
    private void engine_selection_changed(object sender, SelectionChangedEventArgs e) => Guard(() => { if (List.SelectedItem is not EnterpriseChoice c) return; Text("detailTitleText", c.DisplayText); Text("detailPurposeText", "Ne İşe Yarar: " + EnterpriseEvidence.S(EnterpriseEvidence.Get(c.Record, "purpose_tr", EnterpriseEvidence.Get(c.Record, "status", "")))); Text("detailHowItWorksText", "Nasıl Çalışır: " + EnterpriseEvidence.S(EnterpriseEvidence.Get(c.Record, "how_it_works_tr", EnterpriseEvidence.Get(c.Record, "detail", "")))); Text("detailRemediationText", "Düzeltme / Aksiyon: " + EnterpriseEvidence.S(EnterpriseEvidence.Get(c.Record, "remediation_tr", EnterpriseEvidence.Get(c.Record, "remediation_action", "inspect")))); });
    /// <summary>
    /// Picks the run set in order: checked engines as a batch, then the single highlighted engine,
    /// then every engine row in the filtered list. Findings are never run, and Populate refreshes
    /// scores afterwards.
    /// </summary>
    private void run_selected_engine_click(object sender, RoutedEventArgs e)=>Guard(()=>{var batch=_all.Where(c=>c.IsSelected&&c.EngineId.Length>0).Select(r=>r.EngineId).ToList();if(batch.Count>0)_session.RunEnginesBatch(_context,batch,"Seçili motorlar",true);else if(List.SelectedItem is EnterpriseChoice c&&c.EngineId.Length>0)_session.Run(_context,c.EngineId);else{var filtered=List.Items.Cast<EnterpriseChoice>().Where(c=>c.EngineId.Length>0).Select(c=>c.EngineId).ToList();if(filtered.Count>0)_session.RunEnginesBatch(_context,filtered,"Filtrelenen aşama",true);}Populate();});
    private void select_finding_click(object sender, RoutedEventArgs e)=>Guard(()=>_session.Navigator.Navigate(_session.Validate(_context),SelectedIds(),false,false,false,true));
    /// <summary>
    /// Same navigation as selecting, but with the second and fifth flags set to true.
    /// </summary>
    private void isolate_finding_click(object sender, RoutedEventArgs e)=>Guard(()=>_session.Navigator.Navigate(_session.Validate(_context),SelectedIds(),true,false,true,true));
    /// <summary>
    /// Closes this window before handing the HTML to the studio, so the report replaces it.
    /// </summary>
    private void OpenReport(string html,string title){Close();EnterpriseStudio.OpenReport(_context,_session,html,title);}
    private void render_output_report_click(object sender, RoutedEventArgs e) => Guard(() => OpenReport(_session.Html(), "Enterprise Denetim Raporu"));
    private void open_master_guide_click(object sender, RoutedEventArgs e) => Guard(() => OpenReport(ModelHealthSession.MasterGuideHtml(), "Veltavex Araç Rehberi"));
    private void open_html_dashboard_click(object sender, RoutedEventArgs e) => render_output_report_click(sender, e);
    private void export_csv_click(object sender, RoutedEventArgs e)=>Guard(()=>_session.Export(false));
    private void export_bundle_click(object sender, RoutedEventArgs e)=>Guard(()=>_session.Export(true));
    /// <summary>
    /// Only engine ids from the selection are passed to review; findings are dropped.
    /// </summary>
    private void remediate_click(object sender, RoutedEventArgs e)=>Guard(()=>{_session.Review(_context,Selected().Where(r=>r.EngineId.Length>0).Select(r=>r.EngineId),false);Populate();});
    private void close_click(object sender, RoutedEventArgs e) => Close();
}
