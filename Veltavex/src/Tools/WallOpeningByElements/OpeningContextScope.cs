/*
 * Captures the host project's active view, its phase and its active design option, plus a snapshot
 * of each selected linked instance: its phase mapping, link display mode and placement. Candidate
 * walls, linked and host sources, and existing openings are then classified against that context;
 * ineligible ones are logged as exclusions and accepted ones are remembered. RecordCreated puts
 * each new opening's creation phase on the host phase and records which wall hosts it. Validate
 * re-derives every check and compares it with the remembered state, throwing on the first drift.
 * Describe reports the captured context and the exclusion counts.
 */
using Autodesk.Revit.DB;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.WallOpeningByElements;

internal sealed class OpeningContextScope
{
    /// <summary>
    /// Snapshot of one linked instance. Transform holds twelve doubles: the origin, then the X, Y
    /// and Z basis vectors, each as X, Y, Z. Validate compares a fresh capture with this snapshot.
    /// </summary>
    private sealed class LinkState
    {
        internal Document Document = null!;
        internal string Uid = "", PhaseUid = "", PhaseName = "", Display = "", ContainerStatus = "";
        internal long Id, TypeId, PhaseId;
        internal double[] Transform = Array.Empty<double>();
    }
    private readonly Document _document;
    private readonly string _viewUid, _phaseUid;
    private readonly long _phaseId, _optionId;
    private readonly Dictionary<string, LinkState> _links = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a wall UniqueId to the array from OpeningRetention.WallState, which Validate compares
    /// element by element with SequenceEqual.
    /// </summary>
    private readonly Dictionary<string, double[]> _walls = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by (link UniqueId, element UniqueId). The value is always true; only the keys are
    /// read.
    /// </summary>
    private readonly Dictionary<(string, string), bool> _sources = new();
    private readonly HashSet<string> _hostSources = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a created opening's UniqueId to its hosting wall's UniqueId.
    /// </summary>
    private readonly Dictionary<string, string> _outputs = new(StringComparer.Ordinal);
    private readonly HashSet<string> _coverage = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by (kind, key), so classifying the same candidate again overwrites its entry instead
    /// of adding a second one. Describe counts entries by these kind strings.
    /// </summary>
    private readonly Dictionary<(string, string), Dictionary<string, object?>> _exclusions = new();
    /// <summary>
    /// The view, phase and option fields are assigned before any link is captured, because
    /// CaptureLink calls ValidateHost, which reads them. A view whose phase parameter does not
    /// resolve to a Phase fails construction.
    /// </summary>
    internal OpeningContextScope(Document document, IEnumerable<RevitLinkInstance> links)
    {
        _document = document;
        if (!document.IsValidObject || document.IsFamilyDocument) throw new ArgumentException("An open host project is required");
        var view = document.ActiveView;
        if (view is null || !view.IsValidObject || view.IsTemplate) throw new ArgumentException("A valid non-template phased model view is required");
        var phaseParameter = view.get_Parameter(BuiltInParameter.VIEW_PHASE);
        if (phaseParameter is not { StorageType: StorageType.ElementId } || document.GetElement(phaseParameter.AsElementId()) is not Phase phase)
            throw new ArgumentException("The host view has no explicit phase; choose a phased model view");
        _viewUid = view.UniqueId; _phaseId = Ids.Value(phase.Id); _phaseUid = phase.UniqueId;
        // SignedValue is used both here and in ValidateHost, so the stored and re-read option ids
        // go through the same conversion.
        _optionId = Ids.SignedValue(DesignOption.GetActiveDesignOptionId(document));
        foreach (var link in links)
        {
            // A link given twice fails construction instead of silently replacing the first
            // snapshot.
            if (_links.ContainsKey(link.UniqueId)) throw new ArgumentException("Duplicate selected link instance");
            _links[link.UniqueId] = CaptureLink(link);
        }
    }
    /// <summary>
    /// Elements outside any design option yield -1.
    /// </summary>
    private static long Option(Element element) => element.DesignOption is null ? -1 : Ids.Value(element.DesignOption.Id);
    /// <summary>
    /// Checks that the same view, by UniqueId, is still active and that its phase parameter still
    /// holds the captured id. It also checks that the id still resolves to the same phase UniqueId
    /// and that the active option id is unchanged. Returns the view so CaptureLink can pass it to
    /// Display.
    /// </summary>
    private View ValidateHost()
    {
        if (!_document.IsValidObject || _document.GetElement(_viewUid) is not View view || _document.ActiveView?.UniqueId != _viewUid)
            throw new InvalidOperationException("The original host view is no longer active; restart Wall Penetrations");
        if (view.get_Parameter(BuiltInParameter.VIEW_PHASE) is not { } parameter || Ids.SignedValue(parameter.AsElementId()) != _phaseId ||
            _document.GetElement(Ids.Create(_phaseId))?.UniqueId != _phaseUid || Ids.SignedValue(DesignOption.GetActiveDesignOptionId(_document)) != _optionId)
            throw new InvalidOperationException("Host view phase or active design option changed; restart Wall Penetrations");
        return view;
    }
    /// <summary>
    /// The view template owns link overrides only when it controls parameter TemplateParameter and
    /// that id is absent from its non-controlled list; otherwise the view's own settings apply.
    /// Instance overrides are read first, falling back to the link type. The result joins owner
    /// UniqueId, mode, type fallback and visibility type, for example "&lt;view
    /// uid&gt;|view|False|ByHostView" for an untemplated view with instance overrides.
    /// </summary>
    private string Display(View view, RevitLinkInstance link)
    {
        var owner = view; string mode = "view";
        if (view.ViewTemplateId != ElementId.InvalidElementId)
        {
            if (_document.GetElement(view.ViewTemplateId) is not View template || !template.IsValidObject || !template.IsTemplate)
                throw new InvalidOperationException("The assigned view template is unavailable");
            const long TemplateParameter = -1006965;
            bool controlled = template.GetTemplateParameterIds().Any(id => Ids.SignedValue(id) == TemplateParameter);
            bool host = template.GetNonControlledTemplateParameterIds().Any(id => Ids.SignedValue(id) == TemplateParameter);
            if (controlled && !host) { owner = template; mode = "template"; }
        }
        var settings = owner.GetLinkOverrides(link.Id);
        bool type = false;
        if (settings is null) { settings = owner.GetLinkOverrides(link.GetTypeId()); type = true; }
        if (settings is null) throw new InvalidOperationException("Cannot prove effective linked-model display settings");
        // The settings object is disposed once its visibility type has been read.
        using (settings)
        {
            // Only the ByHostView visibility type passes; it is compared by enum name.
            if (settings.LinkVisibilityType.ToString() != "ByHostView")
                throw new InvalidOperationException("Selected link uses custom/linked-view display; use By Host View to prove its phase/option context");
            return owner.UniqueId + "|" + mode + "|" + type + "|" + settings.LinkVisibilityType.ToString();
        }
    }
    /// <summary>
    /// Runs both at construction and in every Validate call. Checks in order: host context, a
    /// loaded link in this document, a matching design option, the container phase status, the link
    /// type, the phase map and a finite transform.
    /// </summary>
    private LinkState CaptureLink(RevitLinkInstance? link)
    {
        var host = ValidateHost();
        if (link is null || !link.IsValidObject || !Equals(link.Document, _document) || link.GetLinkDocument() is not { IsValidObject: true } source)
            throw new InvalidOperationException("Selected link is unavailable or unloaded");
        if (Option(link) != _optionId) throw new InvalidOperationException("Selected link belongs to a different active design option");
        // A link with phases takes its status in the host phase. Only NotApplicable, New or
        // Existing pass, so a link that is, for example, Demolished in that phase throws.
        string container = link.HasPhases() ? link.GetPhaseStatus(Ids.Create(_phaseId)).ToString() : "NotApplicable";
        if (container is not ("NotApplicable" or "New" or "Existing"))
            throw new InvalidOperationException("Selected link container is not present in the host phase");
        if (_document.GetElement(link.GetTypeId()) is not RevitLinkType type)
            throw new InvalidOperationException("Selected link type is unavailable");
        IDictionary<ElementId, ElementId>? map = type.GetPhaseMap();
        // The host phase must map to a Phase that exists in the linked document; that mapped phase
        // is what linked sources are classified against.
        if (map is null || !map.TryGetValue(Ids.Create(_phaseId), out var phaseId) || source.GetElement(phaseId) is not Phase mappedPhase)
            throw new InvalidOperationException("Selected link has no valid phase map for the host view");
        var transform = link.GetTransform() ?? throw new InvalidOperationException("Selected link has no placed transform");
        double[] values;
        // The finally block disposes the transform even when the nonfinite check throws.
        try
        {
            values = new[] { transform.Origin, transform.BasisX, transform.BasisY, transform.BasisZ }
            .SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray();
            if (values.Any(v => double.IsNaN(v) || double.IsInfinity(v))) throw new InvalidOperationException("Selected link transform is nonfinite");
        }
        finally { transform.Dispose(); }
        // Display is computed last, only after every other check has passed.
        return new LinkState { Document = source, Uid = link.UniqueId, Id = Ids.Value(link.Id), TypeId = Ids.Value(type.Id),
            PhaseId = Ids.Value(mappedPhase.Id), PhaseUid = mappedPhase.UniqueId, PhaseName = mappedPhase.Name, Display = Display(host, link), ContainerStatus = container, Transform = values };
    }
    /// <summary>
    /// Classifies a host element by its status in the host phase, or "None" if it has no phases,
    /// along with the active option and the element's own option. The returned dictionary carries
    /// the eligible, status and reason keys read by Accept and Validate. Room wording in the reason
    /// is rewritten for this context.
    /// </summary>
    private Dictionary<string, object?> HostDecision(Element? element)
    {
        if (element is null || !element.IsValidObject || !Equals(element.Document, _document)) throw new InvalidOperationException("Host candidate is unavailable or belongs to another document");
        var d = FinishAssociationRules.ClassifyCandidate(element.HasPhases() ? element.GetPhaseStatus(Ids.Create(_phaseId)).ToString() : "None", _optionId, Option(element));
        d["reason"] = ((string)d["reason"]!).Replace("room phase", "host view phase").Replace("this option room", "this active design option"); return d;
    }
    private Dictionary<string, object?> SourceDecision(LinkState link, Element? element)
    {
        if (element is null || !element.IsValidObject || !Equals(element.Document, link.Document)) throw new InvalidOperationException("Linked source no longer belongs to its mapped document");
        // Passing -1 for both option arguments leaves options out of this classification; the
        // primary-option rule is applied next instead.
        var d = FinishAssociationRules.ClassifyCandidate(element.HasPhases() ? element.GetPhaseStatus(Ids.Create(link.PhaseId)).ToString() : "None", -1, -1);
        // Only demotes candidates that are otherwise eligible and sit in a non-primary option.
        // Main-model elements, which have a null DesignOption, stay eligible.
        if (Equals(d["eligible"], true) && element.DesignOption is { IsPrimary: false })
        { d["eligible"] = false; d["status"] = "option_excluded"; d["reason"] = "Secondary linked design option is outside the Main Model/primary source policy"; }
        d["reason"] = ((string)d["reason"]!).Replace("room phase", "mapped linked phase"); return d;
    }
    /// <summary>
    /// A phase_review status aborts the whole run with a kind-prefixed message. Any other
    /// ineligible outcome is logged as an exclusion and returns false.
    /// </summary>
    private bool Accept(string kind, string key, Dictionary<string, object?> decision)
    {
        if (Equals(decision["status"], "phase_review")) throw new InvalidOperationException(kind + ": " + decision["reason"]);
        if (!Equals(decision["eligible"], true)) _exclusions[(kind, key)] = new() { ["kind"] = kind, ["source"] = key, ["status"] = decision["status"], ["reason"] = decision["reason"] };
        return Equals(decision["eligible"], true);
    }
    /// <summary>
    /// An accepted wall's state is snapshotted now so Validate can detect later geometry changes.
    /// </summary>
    internal bool WallEligible(Wall wall) { if (!Accept("host wall", wall.UniqueId, HostDecision(wall))) return false; _walls[wall.UniqueId] = OpeningRetention.WallState(wall); return true; }
    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException for a link that was not passed to the
    /// constructor.
    /// </summary>
    internal bool SourceEligible(RevitLinkInstance link, Element element) { var state = _links[link.UniqueId]; if (!Accept("linked source", link.UniqueId + "/" + element.UniqueId, SourceDecision(state, element))) return false; _sources[(link.UniqueId, element.UniqueId)] = true; return true; }
    internal bool HostSourceEligible(Element element) { if (!Accept("host source", element.UniqueId, HostDecision(element))) return false; _hostSources.Add(element.UniqueId); return true; }
    internal bool CoverageEligible(Element element) { if (!Accept("existing opening", element.UniqueId, HostDecision(element))) return false; _coverage.Add(element.UniqueId); return true; }
    /// <summary>
    /// A native Opening whose phases cannot be edited skips the phase adjustment and goes straight
    /// to validation. Any other target with phases must not be demolished and is moved to the host
    /// phase if it was created elsewhere.
    /// </summary>
    internal void RecordCreated(Element target, Wall wall)
    {
        ValidateHost();
        if (Option(target) != _optionId) throw new InvalidOperationException("New opening has a different design option");
        if (target is not Opening || target.ArePhasesModifiable())
        {
            if (target.HasPhases())
            {
                if (target.DemolishedPhaseId != ElementId.InvalidElementId) throw new InvalidOperationException("New opening is already demolished");
                ElementId wanted = Ids.Create(_phaseId);
                if (target.CreatedPhaseId != wanted)
                {
                    if (!target.ArePhasesModifiable() || !target.IsPhaseCreatedValid(wanted)) throw new InvalidOperationException("New opening cannot use the requested creation phase; use a phase-editable sleeve");
                    target.CreatedPhaseId = wanted;
                    // The document is regenerated after the creation phase changes and before
                    // ValidateCreated reads it.
                    _document.Regenerate();
                }
            }
        }
        ValidateCreated(target, wall); _outputs[target.UniqueId] = wall.UniqueId;
    }
    /// <summary>
    /// The target must be valid in the host document, its wall must still be eligible, its option
    /// must match, and it must be hosted by that wall and have phases.
    /// </summary>
    private void ValidateCreated(Element target, Wall wall, bool committed = false)
    {
        if (target is null || !target.IsValidObject || !Equals(target.Document, _document) ||
            !Equals(HostDecision(wall)["eligible"], true) || Option(target) != _optionId) throw new InvalidOperationException("Created opening is outside the original host context");
        Element? host = target is Opening o ? o.Host : (target as FamilyInstance)?.Host;
        if (host?.UniqueId != wall.UniqueId || !target.HasPhases()) throw new InvalidOperationException("Created opening lost its host or phase context");
        if (target is Opening && !target.ArePhasesModifiable())
        {
            // While the document is still modifiable and committed is false, phase checks on
            // native cuts are deferred. Once committed, a cut's created and demolished phases must
            // equal the wall's, and its host-phase status must be New or Existing.
            if (!committed && _document.IsModifiable) return;
            string status = target.GetPhaseStatus(Ids.Create(_phaseId)).ToString();
            if (target.CreatedPhaseId != wall.CreatedPhaseId || target.DemolishedPhaseId != wall.DemolishedPhaseId || status is not ("New" or "Existing"))
                throw new InvalidOperationException("Committed native cut did not inherit its exact host phases");
            return;
        }
        // Every other target must be created exactly in the host phase and not demolished.
        if (Ids.SignedValue(target.CreatedPhaseId) != _phaseId || target.DemolishedPhaseId != ElementId.InvalidElementId) throw new InvalidOperationException("Opening did not retain the requested host view phase");
    }
    /// <summary>
    /// Checks run in order: host, links, linked sources, host sources, walls, coverage openings,
    /// created outputs. The first mismatch throws; otherwise the method returns true.
    /// </summary>
    internal bool? Validate(bool committed = false)
    {
        ValidateHost();
        foreach (var state in _links.Values)
        {
            // A deleted link instance casts to null, and CaptureLink then throws as unavailable.
            var current = CaptureLink(_document.GetElement(state.Uid) as RevitLinkInstance);
            if (!Equals(current.Document, state.Document) || current.TypeId != state.TypeId || current.PhaseUid != state.PhaseUid || current.Display != state.Display || !current.Transform.SequenceEqual(state.Transform))
                throw new InvalidOperationException("Selected link document, mapping, display or placement changed");
        }
        foreach (var source in _sources.Keys)
            if (!Equals(SourceDecision(_links[source.Item1], _links[source.Item1].Document.GetElement(source.Item2))["eligible"], true)) throw new InvalidOperationException("Linked source phase/option changed");
        foreach (var source in _hostSources) if (!Equals(HostDecision(_document.GetElement(source))["eligible"], true)) throw new InvalidOperationException("Host MEP source phase/option changed");
        foreach (var item in _walls)
        {
            // A missing wall, a changed wall state or a wall that is no longer eligible all throw
            // the same error.
            if (_document.GetElement(item.Key) is not Wall w || !item.Value.SequenceEqual(OpeningRetention.WallState(w)) || !Equals(HostDecision(w)["eligible"], true))
                throw new InvalidOperationException("Prepared host wall geometry or context changed");
        }
        foreach (var source in _coverage) if (!Equals(HostDecision(_document.GetElement(source))["eligible"], true)) throw new InvalidOperationException("Existing opening used as coverage changed context");
        // If the wall has been deleted, the null reaches HostDecision inside ValidateCreated,
        // which throws once the target itself has passed its checks.
        foreach (var item in _outputs) ValidateCreated(_document.GetElement(item.Key), (_document.GetElement(item.Value) as Wall)!, committed);
        return true;
    }
    /// <summary>
    /// The view id and phase name are read from the current document through the stored UniqueIds,
    /// so a renamed phase shows its current name. Exclusion counts are grouped by the kind strings
    /// passed to Accept.
    /// </summary>
    internal Dictionary<string, object?> Describe() => new()
    {
        ["host"] = new Dictionary<string, object?> { ["view_id"] = Ids.Value(_document.GetElement(_viewUid).Id), ["phase_id"] = _phaseId, ["phase"] = ((Phase)_document.GetElement(_phaseUid)).Name, ["active_option_id"] = _optionId, ["scope"] = "New/Existing model elements; not graphical visibility" },
        ["links"] = _links.Values.Select(l => new Dictionary<string, object?> { ["link_id"] = l.Id, ["link_uid"] = l.Uid, ["host_phase_id"] = _phaseId, ["linked_phase_id"] = l.PhaseId, ["linked_phase"] = l.PhaseName, ["display"] = l.Display, ["link_container_phase_status"] = l.ContainerStatus, ["option_policy"] = "Main Model and primary linked options", ["visibility_claim"] = false }).ToList(),
        ["excluded_host_walls"] = _exclusions.Count(k => k.Key.Item1 == "host wall"),
        ["excluded_host_sources"] = _exclusions.Count(k => k.Key.Item1 == "host source"),
        ["excluded_linked_sources"] = _exclusions.Count(k => k.Key.Item1 == "linked source"),
        ["excluded_existing_openings"] = _exclusions.Count(k => k.Key.Item1 == "existing opening"),
        ["exclusions"] = _exclusions.Values.ToList(),
        ["visibility_claim"] = false,
        ["native_cut_phase_policy"] = "Native wall openings inherit host wall creation/demolition phases. Use an editable sleeve for a phase-specific cut."
    };
}
