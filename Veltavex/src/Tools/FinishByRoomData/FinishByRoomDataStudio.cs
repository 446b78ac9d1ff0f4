/*
 * Backs a Revit studio web view where the user loads placed rooms with their finish-code
 * parameters, reviews finish codes and finish types per room, and then previews, creates, deletes
 * or exports finish elements for the selected rooms. RenderInitialHtml loads the rows and renders
 * the first page. ExecuteStudioAction then runs each posted action inside ctx.InvokeOnRevit and
 * answers with a JSON response. Between calls the handler keeps the bound document, the reviewed
 * rows, merged options, UI state, the last creation summary, the status banner and a signature of
 * the mapping options. Before anything is created, the reviewed rows are reloaded and checked
 * against the live rooms and types, and the mapping signature must still match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
using Veltavex.Shared.Studio;
using Veltavex.Shared.Tools;
using Veltavex.Tools.ChangeFinishes;
using Veltavex.Tools.ModelHealthAuditor;
namespace Veltavex.Tools.FinishByRoomData
{
	/// <summary>
	/// Four tool ids route to this handler, while ToolId reports only the first one.
	/// </summary>
	[VeltavexTool("solve.finish_by_room_data")]
	[VeltavexTool("solve.finish_by_room")]
	[VeltavexTool("finish_by_room_data")]
	[VeltavexTool("room_finisher")]
	public sealed class FinishByRoomDataStudio : IStudioToolHandler
	{
		/// <summary>
		/// These keys are copied from posted payloads into _uiState and handed back to BindHtml, so
		/// the page can restore its tab, filters, paging and scroll position. Any other key in the
		/// payload is ignored.
		/// </summary>
		private static readonly string[] UiStateKeys = new[] { "active_tab", "search_query", "level_filter", "dept_filter", "match_filter", "owned_filter", "page_size", "page", "scroll_top" };

		public string ToolId => "solve.finish_by_room_data";
		/// <summary>
		/// Bound by RequireDocument on first use. Every later call must arrive for this same
		/// document.
		/// </summary>
		private Document _document;
		/// <summary>
		/// Reviewed room rows. Loading, refreshing or rematching replaces the list, and selection,
		/// code and type edits are written straight into these items.
		/// </summary>
		private List<ScheduleDataItem> _items = new List<ScheduleDataItem>();
		/// <summary>
		/// Options merged from every payload with case-insensitive keys. A later posted value
		/// overwrites an earlier one, and no key is ever removed.
		/// </summary>
		private readonly Dictionary<string, string> _options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, object> _uiState = new Dictionary<string, object>(StringComparer.Ordinal);
		/// <summary>
		/// Result of the last creation run. It is cleared on reload_rooms and passed to the
		/// executive HTML report.
		/// </summary>
		private Dictionary<string, object> _lastExecutionSummary;
		private string _statusBanner;
		/// <summary>
		/// Mapping signature captured when _items were last loaded or rematched. Creation and the
		/// create Dry-Run throw when the current options produce a different string.
		/// </summary>
		private string _mappingSignature;
		/// <summary>
		/// Created on the first sectionbox, focus or isolate action and reused afterwards.
		/// reset_view leaves the view alone while this is still null.
		/// </summary>
		private WarningNavigator _navigator;

		public FinishByRoomDataStudio()
		{
		}

		/// <summary>
		/// Takes rows that are already loaded and copies them into a new list, and copies the
		/// options into the case-insensitive map. It then records the signature so these rows count
		/// as matching the given mapping. Both arguments must be non-null.
		/// </summary>
		internal FinishByRoomDataStudio(Document document, IEnumerable<ScheduleDataItem> items, IDictionary<string, string> options)
		{
			_document = document;
			_items = items.ToList();
			foreach (var kv in options) _options[kv.Key] = kv.Value;
			_mappingSignature = MappingSignature(_options);
		}

		private static bool IsEnglish()
		{
			// The language lookup is given "tr". Only a result equal to "en", ignoring case,
			// switches messages to English; any other value keeps the Turkish text.
			var lang = ThemeShell.GetUiLanguage("tr");
			return string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Reads the language on every call, so a language change applies from the next message
		/// onward.
		/// </summary>
		private static string Loc(string tr, string en)
		{
			return IsEnglish() ? en : tr;
		}

		/// <summary>
		/// Binds the document, loads rows unless some were supplied, and returns the full studio
		/// page. Progress moves from 12 to 88 of 100 before rendering.
		/// </summary>
		public string RenderInitialHtml(ToolLaunchContext ctx)
		{
			var doc = ctx.Doc;
			// With no active model, this returns the generic finish report built from an empty row
			// list plus a message, and it binds no document.
			if (doc == null)
			{
				return FinishSelectionRules.RenderFinishGenerationHtmlReport(Array.Empty<ScheduleDataItem>(), null, Loc("Aktif bir Revit modeli bulunamadı.", "No active Revit model found."));
			}
			ctx.ReportProgress(12, 100, Loc("Mahaller ve kaplama tipleri yükleniyor...", "Loading placed rooms and finish types..."));
			RequireDocument(doc);
			// Rows passed in through the internal constructor are kept as they are; only an empty
			// list triggers a scan of the model.
			if (_items.Count == 0)
			{
				_items = Load(doc, _options, (cur, tot, _) =>
				{
					// Scan progress is mapped onto 12 to 80. For example, 25 of 50 rooms gives 12
					// + round(68 × 0.5) = 46. Math.Max(1, tot) keeps a zero total from dividing by
					// zero.
					ctx.ReportProgress(12 + (int)Math.Round(68.0 * cur / Math.Max(1, tot)), 100,
						Loc($"Mahaller taranıyor ({cur}/{tot})...", $"Scanning rooms ({cur}/{tot})..."));
				}, () => ctx.IsCancelled);
				// The signature is taken after the load, so it describes the options these rows
				// were built with.
				_mappingSignature = MappingSignature(_options);
			}
			ctx.ReportProgress(88, 100, Loc("Finish By Room Data Studio hazırlanıyor...", "Preparing Finish By Room Data Studio..."));
			return Render();
		}

		/// <summary>
		/// The ??= assignment binds the document only on the first call. After that, each caller's
		/// document must Equals the bound one and the bound one must still be valid. Otherwise the
		/// call throws, so rows from one model are never applied to another.
		/// </summary>
		private void RequireDocument(Document doc)
		{
			_document ??= doc;
			if (!_document.IsValidObject || !Equals(_document, doc))
			{
				throw new InvalidOperationException("The original finish document changed. Reopen the tool for the active document.");
			}
		}

		/// <summary>
		/// A missing key returns the fallback. A key that is present but holds an empty string
		/// returns that empty string, not the fallback.
		/// </summary>
		private static string Option(IDictionary<string, string> options, string key, string fallback)
		{
			return options.TryGetValue(key, out var value) ? value : fallback;
		}

		/// <summary>
		/// Serialises eight values in a fixed order, using the same defaults as Load. A missing key
		/// and a key set to its default therefore give the same signature. Changing a parameter
		/// name or an exception list changes the string. Heights and category flags are not part of
		/// it.
		/// </summary>
		private static string MappingSignature(IDictionary<string, string> options)
		{
			return Json.Dumps(new[] {
				Option(options, "floor_param", "Floor Finish"),
				Option(options, "wall_param", "Wall Finish"),
				Option(options, "skirting_param", "Base Finish"),
				Option(options, "ceiling_param", "Ceiling Finish"),
				Option(options, "floor_exceptions", ""),
				Option(options, "wall_exceptions", ""),
				Option(options, "skirting_exceptions", ""),
				Option(options, "ceiling_exceptions", "")
			});
		}

		/// <summary>
		/// Reads every mapping option with its default and hands them to the room scan. Note that
		/// the skirting parameter and its exceptions are passed after the ceiling pair. Progress
		/// and cancellation callbacks are passed through unchanged and may be null.
		/// </summary>
		private static List<ScheduleDataItem> Load(Document doc, IDictionary<string, string> options, Action<int, int, string> progress = null, Func<bool> cancelled = null)
		{
			return RoomFinishOperationService.CreateScheduleItemsFromRooms(
				doc,
				Option(options, "floor_param", "Floor Finish"),
				Option(options, "wall_param", "Wall Finish"),
				Option(options, "ceiling_param", "Ceiling Finish"),
				Option(options, "floor_exceptions", ""),
				Option(options, "wall_exceptions", ""),
				Option(options, "ceiling_exceptions", ""),
				Option(options, "skirting_param", "Base Finish"),
				Option(options, "skirting_exceptions", ""),
				progress,
				cancelled);
		}

		/// <summary>
		/// Copies the nested "ui_state" dictionary first and the top-level keys second, so a
		/// top-level value wins when both are present. Null values never overwrite a stored entry,
		/// which means a key cannot be cleared by posting null.
		/// </summary>
		private void UpdateUiState(IDictionary<string, object> payload)
		{
			if (payload == null) return;
			if (payload.TryGetValue("ui_state", out var stateObj) && stateObj is IDictionary<string, object> stateDict)
			{
				foreach (var key in UiStateKeys)
				{
					if (stateDict.TryGetValue(key, out var val) && val != null)
						_uiState[key] = val;
				}
			}
			foreach (var key in UiStateKeys)
			{
				if (payload.TryGetValue(key, out var val) && val != null)
					_uiState[key] = val;
			}
		}

		/// <summary>
		/// Moves one category's chosen type from a reviewed row to its freshly loaded row. An empty
		/// name clears both the name and the id. Otherwise the previous option is found by its
		/// stored id, or by name when no id applies. The fresh row must still hold that id with the
		/// same UniqueId and name, or the call throws. For example, a stored id of 5 named "Tile A"
		/// needs a fresh entry 5 with the same UniqueId and the name "Tile A".
		/// </summary>
		internal static void CarryTypeSelection(string category, string value, long? selectedId,
			IDictionary<long, FinishTypeOptionItem> previous,
			IDictionary<long, FinishTypeOptionItem> current,
			Action<string> assign, Action<long?> assignId)
		{
			if (string.IsNullOrEmpty(value))
			{
				assign(null);
				assignId(null);
				return;
			}
			FinishTypeOptionItem selected;
			if (selectedId.HasValue && previous.TryGetValue(selectedId.Value, out var previousSelected))
				selected = previousSelected;
			else
			{
				// Taking two is enough to tell one match from several. Two types with the same
				// name leave selected null, and the check below then throws.
				var legacy = previous.Values.Where(t => t.Name == value).Take(2).ToList();
				selected = legacy.Count == 1 ? legacy[0] : null;
			}
			// Comparing UniqueId and Name catches a type that was replaced or renamed while
			// keeping the same id.
			if (selected == null || !current.TryGetValue(selected.Id.Value, out var fresh) || selected.UniqueId != fresh.UniqueId || selected.Name != fresh.Name)
				throw new InvalidOperationException(category + " finish type changed or became unavailable. Refresh and review the selected type.");
			assign(value);
			assignId(selected.Id.Value);
		}

		/// <summary>
		/// Reloads all rooms with the current options, keyed by RoomId. ToDictionary throws if two
		/// rows share an id. Each reviewed row must still match a live, valid Room in this document
		/// with the same UniqueId. The reviewed code edits, type selections and selection flag are
		/// then carried onto the fresh row. The result holds only reviewed rooms, in reviewed
		/// order.
		/// </summary>
		internal static List<ScheduleDataItem> RefreshReviewedItems(Document doc, IEnumerable<ScheduleDataItem> reviewed, IDictionary<string, string> options, bool requireSameMapping)
		{
			var current = Load(doc, options).ToDictionary(i => i.RoomId);
			var next = new List<ScheduleDataItem>();
			foreach (var previous in reviewed)
			{
				if (!current.TryGetValue(previous.RoomId, out var fresh) || fresh.RoomUniqueId != previous.RoomUniqueId ||
					!(previous.NativeRoom is Room nativeRoom) || !nativeRoom.IsValidObject || !Equals(nativeRoom.Document, doc) ||
					nativeRoom.UniqueId != fresh.RoomUniqueId)
					throw new InvalidOperationException("A reviewed room is deleted, unplaced, or changed identity. Reload rooms before creating finishes.");
				foreach (var cat in new[] { "floor", "wall", "skirting", "ceiling" })
				{
					// Builds the default parameter name from the category, so "floor" becomes
					// "Floor Finish" and "skirting" becomes "Base Finish". These match the
					// defaults used by Load and MappingSignature.
					var defaultName = cat == "skirting" ? "Base Finish" : char.ToUpperInvariant(cat[0]) + cat.Substring(1) + " Finish";
					var param = Option(options, cat + "_param", defaultName);
					previous.RawParameters.TryGetValue(param, out var previousRaw);
					fresh.RawParameters.TryGetValue(param, out var freshRaw);
					// A parameter missing from both rows leaves both values null, and that counts
					// as equal. When requireSameMapping is false, as on the preview path, this
					// loop checks nothing.
					if (requireSameMapping && previousRaw != freshRaw)
						throw new InvalidOperationException("A mapped room parameter changed. Refresh the mapping and review the new types before creation.");
				}
				// Preserve only deliberate code overrides against the refreshed mapping.
				void PreserveCode(string key, string defaultParam, string code, Action<string> assign)
				{
					// Recomputes the code that the previously reviewed raw value gives under the
					// current exceptions. If the row's code differs from it, the user edited the
					// code, so that edit is copied onto the fresh row. Otherwise the fresh row
					// keeps its own loaded code. Here the local named fresh is the filtered code
					// string, while the assign callbacks write to the fresh row.
					var param = Option(options, key + "_param", defaultParam);
					// The raw value comes from the reviewed row, not the reloaded one, so the
					// comparison is against what the user saw.
					previous.RawParameters.TryGetValue(param, out var raw);
					var fresh = FinishSelectionRules.FilteredFinishCodes(raw ?? "", Option(options, key + "_exceptions", ""));
					if (code != fresh) assign(code);
				}
				PreserveCode("floor", "Floor Finish", previous.FloorFinish, value => fresh.FloorFinish = value);
				PreserveCode("wall", "Wall Finish", previous.WallFinish, value => fresh.WallFinish = value);
				PreserveCode("skirting", "Base Finish", previous.SkirtingFinish, value => fresh.SkirtingFinish = value);
				PreserveCode("ceiling", "Ceiling Finish", previous.CeilingFinish, value => fresh.CeilingFinish = value);
				// Any type selection that fails the identity checks makes the whole refresh throw,
				// so no partly carried list is returned.
				CarryTypeSelection("Floor", previous.SelectedFloorType, previous.SelectedFloorTypeId, previous.FloorTypesById, fresh.FloorTypesById, value => fresh.SelectedFloorType = value, id => fresh.SelectedFloorTypeId = id);
				CarryTypeSelection("Wall", previous.SelectedWallType, previous.SelectedWallTypeId, previous.WallTypesById, fresh.WallTypesById, value => fresh.SelectedWallType = value, id => fresh.SelectedWallTypeId = id);
				CarryTypeSelection("Skirting", previous.SelectedSkirtingType, previous.SelectedSkirtingTypeId, previous.SkirtingTypesById, fresh.SkirtingTypesById, value => fresh.SelectedSkirtingType = value, id => fresh.SelectedSkirtingTypeId = id);
				CarryTypeSelection("Ceiling", previous.SelectedCeilingType, previous.SelectedCeilingTypeId, previous.CeilingTypesById, fresh.CeilingTypesById, value => fresh.SelectedCeilingType = value, id => fresh.SelectedCeilingTypeId = id);
				// The selection flag is copied from the reviewed row instead of keeping the fresh
				// row's default.
				fresh.IsSelected = previous.IsSelected;
				next.Add(fresh);
			}
			return next;
		}

		/// <summary>
		/// Builds the status banner from a creation summary. Missing counts print as "0". The
		/// skirting, replaced and joined counts go through Convert.ToInt32, which throws on
		/// non-numeric values. For example, {Walls Created: 4, Deleted Owned: 2} gives "Created: 4
		/// wall(s), 0 skirting(s), 0 floor(s), 0 ceiling(s)…", followed by " Updated/replaced: 2
		/// prior element(s)." with no Joined clause.
		/// </summary>
		internal static string SummaryText(IDictionary<string, object> summary)
		{
			string Value(string key) => summary.TryGetValue(key, out var value) ? PyText.Str(value) : "0";
			var skirting = summary.TryGetValue("Skirting Created", out var skirtingValue) ? Convert.ToInt32(skirtingValue, CultureInfo.InvariantCulture) : 0;
			var replaced = summary.TryGetValue("Deleted Owned", out var deletedValue) ? Convert.ToInt32(deletedValue, CultureInfo.InvariantCulture) : 0;
			var joined = summary.TryGetValue("Joined Pairs", out var joinedValue) ? Convert.ToInt32(joinedValue, CultureInfo.InvariantCulture) : 0;
			var text = $"Created: {Value("Walls Created")} wall(s), {skirting} skirting(s), {Value("Floors Created")} floor(s), {Value("Ceilings Created")} ceiling(s). Existing: {Value("Existing Categories")} categories / {Value("Existing Elements")} elements. Needs review: {Value("Needs Review")}.";
			if (replaced > 0) text += $" Updated/replaced: {replaced} prior element(s).";
			if (joined > 0) text += $" Joined: {joined} pair(s).";
			// A string is itself an IEnumerable of chars, so it is excluded here to avoid
			// splitting a single reason into characters.
			if (summary.TryGetValue("Review Reasons", out var reasons) && reasons is System.Collections.IEnumerable reasonList && !(reasons is string))
			{
				var items = reasonList.Cast<object>().Select(PyText.Str).ToList();
				if (items.Count > 0) text += " " + string.Join("; ", items);
			}
			// The Cancelled prefix is added last so that it comes before all other text.
			if (summary.TryGetValue("Cancelled", out var cancelled) && PyText.Truthy(cancelled)) text = "Cancelled. " + text;
			return text;
		}

		/// <summary>
		/// Turns the action and options into creation settings. A single create_* action turns on
		/// only its own category. create_all forces walls, floors and ceilings, and adds skirting
		/// only when the create_skirting option is true. run, update_owned and dryrun_create follow
		/// the options, defaulting to walls, floors and ceilings on and skirting off.
		/// </summary>
		private RoomFinishOperationService.RoomFinishCreationOptions BuildCreationOptions(string action)
		{
			// Replacing owned elements is on for update_owned, or for any action when the
			// update_owned option is "true".
			var replaceOwned = action == "update_owned" || Boolean("update_owned", false);
			var createWalls = action == "create_walls" || action == "create_all"
				|| ((action == "run" || action == "update_owned" || action == "dryrun_create") && Boolean("create_walls", true));
			var createSkirting = action == "create_skirting" || (action == "create_all" && Boolean("create_skirting", false))
				|| ((action == "run" || action == "update_owned" || action == "dryrun_create") && Boolean("create_skirting", false));
			var createFloors = action == "create_floors" || action == "create_all"
				|| ((action == "run" || action == "update_owned" || action == "dryrun_create") && Boolean("create_floors", true));
			var createCeilings = action == "create_ceilings" || action == "create_all"
				|| ((action == "run" || action == "update_owned" || action == "dryrun_create") && Boolean("create_ceilings", true));
			// This is reached, for example, by run with all four category options set to false, or
			// by any action not named above.
			if (!createWalls && !createSkirting && !createFloors && !createCeilings)
				throw new ArgumentException("Select at least one finish category.");
			// Heights fall back to 3000, 100 and 2700 mm, and the floor offset to 0. Boolean
			// throws on any text other than true or false, so a malformed flag stops creation
			// before the service is called.
			return new RoomFinishOperationService.RoomFinishCreationOptions
			{
				CreateWalls = createWalls,
				CreateSkirting = createSkirting,
				CreateFloors = createFloors,
				CreateCeilings = createCeilings,
				WallHeightMm = Length("wall_height_mm", 3000.0, true),
				SkirtingHeightMm = Length("skirting_height_mm", 100.0, true),
				CeilingHeightMm = Length("ceiling_height_mm", 2700.0, true),
				FloorOffsetMm = Length("floor_offset_mm", 0.0, false),
				JoinWalls = Boolean("join_walls", false),
				ExcludeCurtainWalls = Boolean("exclude_curtain_walls", true),
				ExcludeColumns = Boolean("exclude_columns", false),
				IncludeLinked = Boolean("include_linked", true),
				CutFloorOpenings = Boolean("cut_floor", true),
				DoorThreshold = Boolean("door_threshold", false),
				SkipExisting = Boolean("skip_existing", true),
				UpdateOwned = replaceOwned
			};
		}

		/// <summary>
		/// Normalises the action by trimming and lowercasing it, and rejects unknown names before
		/// touching state. Options and UI state are merged before the Revit call, so they persist
		/// even if the action later fails. The body runs on the Revit thread, and each branch sets
		/// html. Cancellation becomes a JSON reply with cancelled set to true; other exceptions
		/// propagate to the caller.
		/// </summary>
		public string ExecuteStudioAction(ToolLaunchContext ctx, string subAction, IDictionary<string, object> payload)
		{
			var action = (subAction ?? "").Trim().ToLowerInvariant();
			var allowed = new HashSet<string>(new[] { "reload_rooms", "find_elements", "preview", "dryrun_create", "dryrun_delete", "refresh_report",
				"pick_rooms", "select_in_model", "sectionbox", "focus", "isolate", "reset_view", "export_csv", "export_xlsx", "export_html_report",
				"create_all", "create_walls", "create_skirting", "create_floors", "create_ceilings", "run", "update_owned", "delete_owned",
				"set_row_override" }, StringComparer.Ordinal);
			if (!allowed.Contains(action)) throw new ArgumentException("Unknown Finish By Room Data action: " + action);
			// Because options merge before the action runs, a mapping option posted together with
			// a create action already changes the signature, and creation then throws.
			var updates = ChangeFinishesStudio.ExtractOptionsMap(payload);
			foreach (var kv in updates) _options[kv.Key] = kv.Value;
			UpdateUiState(payload);
			string html = null;
			try
			{
				ctx.InvokeOnRevit(uiApp =>
				{
					Dictionary<string, object> completedThisAction = null;
					var doc = uiApp.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No active Revit document.");
					RequireDocument(doc);
					// The cancel probe is built once per call and handed to every long-running
					// service call below.
					var ownerCancelled = HostCancellation(ctx);
					// The view actions and reload_rooms come before the empty-rows guard, so they
					// work even with no rows loaded.
					if (action == "reset_view")
					{
						if (uiApp.ActiveUIDocument != null && _navigator != null) 
							_navigator.Reset(uiApp.ActiveUIDocument);
						_statusBanner = Loc("Görünüm kesit kutusu / izolasyon sıfırlandı.", "View section box / isolation reset.");
						html = Response(doc, preserveEditor: true);
						return;
					}
					if (action == "sectionbox" || action == "focus" || action == "isolate")
					{
						// The row id defaults to 0. The room must be among the reviewed rows, and
						// the model element with that id must still carry the reviewed UniqueId.
						var id = Ids.SafeValue(payload.TryGetValue("row_id", out var rowId) ? rowId : null, 0L);
						if (!_items.Any(i => i.RoomId == id && doc.GetElement(Ids.Create(id))?.UniqueId == i.RoomUniqueId))
							throw new ArgumentException("The requested room is outside the reviewed list or changed identity.");
						// The navigator is created once with this document and then reused by
						// later view actions and by reset_view.
						if (_navigator == null) _navigator = new WarningNavigator(doc);
						if (uiApp.ActiveUIDocument != null)
							_navigator.Navigate(uiApp.ActiveUIDocument, new[] { id }, zoom: true,
								sectionBox: action == "sectionbox", isolate: action == "isolate");
						_statusBanner = Loc($"Görünüm ({action}): Mahal #{id} odaklandı.", $"View ({action}): focused Room #{id}.");
						html = Response(doc, preserveEditor: true);
						return;
					}
					// Reloading replaces every row, which drops selections, code and type edits,
					// and the previous creation summary.
					if (action == "reload_rooms")
					{
						ctx.ReportProgress(15, 100, Loc("Yerleşik mahaller ve parametreler yenileniyor...", "Reloading placed rooms and finish parameters..."));
						_items = Load(doc, _options, (cur, tot, _) =>
						{
							// Scan progress is mapped onto 15 to 85 of 100, using the same
							// zero-total guard as the initial load.
							ctx.ReportProgress(15 + (int)Math.Round(70.0 * cur / Math.Max(1, tot)), 100,
								Loc($"Mahaller taranıyor ({cur}/{tot})...", $"Scanning rooms ({cur}/{tot})..."));
						}, ownerCancelled);
						_mappingSignature = MappingSignature(_options);
						_lastExecutionSummary = null;
						_statusBanner = Loc($"Modelden {_items.Count} yerleşik mahal yüklendi.", $"Loaded {_items.Count} placed room(s) from model.");
						ctx.ReportProgress(92, 100, Loc("Tablo oluşturuluyor...", "Updating studio grid..."));
						html = Response(doc);
						return;
					}
					// Every action below works on reviewed rows, so they must be loaded first.
					if (_items.Count == 0) throw new InvalidOperationException("Load and review rooms before this action.");
					// Selection is applied before the preview branch captures selected keys, so a
					// freshly posted selection is the one that is kept.
					ApplySelection(payload);
					if (action == "find_elements" || action == "preview")
					{
						ctx.ReportProgress(20, 100, Loc("Mahal parametreleri ve kaplama eşleşmeleri kontrol ediliyor...", "Checking room parameters and finish type matches..."));
						ctx.ThrowIfCancelled();
						// Selection is remembered by UniqueId because a reload produces new item
						// objects. It is reapplied after the refresh below.
						var selectedKeys = new HashSet<string>(_items.Where(i => i.IsSelected).Select(i => i.RoomUniqueId), StringComparer.Ordinal);
						// If the mapping is unchanged, posted edits are applied, carried onto
						// fresh rows without the unchanged-parameter check, and type matches are
						// recomputed. That path still throws for deleted rooms or unavailable
						// types. If the mapping changed, a full reload discards all edits and only
						// selection is restored.
						if (_mappingSignature == MappingSignature(_options))
						{
							ApplyCodeSelections(payload);
							ApplyTypeSelections(payload);
							_items = RefreshReviewedItems(doc, _items, _options, false);
							RoomFinishOperationService.RefreshScheduleItemsTypeMatches(doc, _items, Option(_options, "floor_exceptions", ""), Option(_options, "wall_exceptions", ""), Option(_options, "ceiling_exceptions", ""), Option(_options, "skirting_exceptions", ""));
						}
						else _items = Load(doc, _options, (cur, tot, _) => ctx.ReportProgress(20 + (int)Math.Round(65.0 * cur / Math.Max(1, tot)), 100, Loc($"Mahal eşleşmeleri taranıyor ({cur}/{tot})...", $"Rematching rooms ({cur}/{tot})...")), ownerCancelled);
						_mappingSignature = MappingSignature(_options);
						foreach (var item in _items) item.IsSelected = selectedKeys.Contains(item.RoomUniqueId);
						ctx.ReportProgress(92, 100, Loc("Önizleme yenileniyor...", "Refreshing preview..."));
						_statusBanner = Loc("Güncel mahal parametreleri ve kaplama tipleri yeniden eşleştirildi.", "Room parameters and finish types rematched.");
						html = Response(doc);
						return;
					}
					// Edits one row. A posted type id takes precedence over a type name, and a
					// code edit is applied independently of both. An unknown category makes the
					// setter throw. The editor stays open because preserveEditor is true.
					if (action == "set_row_override")
					{
						var id = Ids.SafeValue(payload.TryGetValue("row_id", out var rawId) ? rawId : null, 0L);
						// SingleOrDefault also throws if two reviewed rows share this id.
						var row = _items.SingleOrDefault(i => i.RoomId == id) ?? throw new InvalidOperationException("The override room is not in the reviewed list.");
						var cat = payload.TryGetValue("edit_cat", out var rawCat) ? PyText.Str(rawCat) : "";
						if (payload.TryGetValue("edit_type_id", out var rawTypeId))
							SetTypeId(row, cat, rawTypeId);
						else if (payload.TryGetValue("edit_type", out var rawType))
							SetType(row, cat, rawType == null ? null : PyText.Str(rawType));
						if (payload.TryGetValue("edit_code", out var rawCode))
							SetCode(row, cat, PyText.Str(rawCode));
						_statusBanner = Loc("Kaplama tipi seçimi güncellendi.", "Finish type selection updated.");
						html = Response(doc, preserveEditor: true);
						return;
					}
					// For the remaining actions, posted code and type edits land on the rows
					// before the action runs.
					ApplyCodeSelections(payload);
					ApplyTypeSelections(payload);
					if (action == "pick_rooms" || action == "select_in_model")
					{
						// Only the currently selected rows are picked in the model; the return
						// value is the count reported in the banner.
						var ids = _items.Where(i => i.IsSelected).Select(i => i.RoomId).ToList();
						var count = RoomFinishOperationService.SelectElementsInModel(uiApp.ActiveUIDocument, ids, true);
						_statusBanner = Loc($"Modelde {count} mahal seçildi.", $"Selected {count} room(s) in Revit.");
					}
					else if (action == "dryrun_create")
					{
						// The Dry-Run applies the same gates as creation: a matching signature, a
						// non-empty selection, refreshed rows with unchanged parameters, and
						// options from BuildCreationOptions. Its summary is returned under
						// dryrun_impact and does not change _items.
						if (_mappingSignature != MappingSignature(_options)) throw new InvalidOperationException("Mapping options changed. Refresh and review the room mapping before Dry-Run preview.");
						var selected = _items.Where(i => i.IsSelected).ToList();
						if (selected.Count == 0) throw new InvalidOperationException("Select at least one room to preview finishes.");
						ctx.ReportProgress(15, 100, Loc("3B kaplama Dry-Run analizi çalışıyor...", "Running 3D finish Dry-Run preflight..."));
						var refreshedSelection = RefreshReviewedItems(doc, selected, _options, true);
						var finishOptions = BuildCreationOptions(action);
						var summary = RoomFinishOperationService.DryRunFinishesForRoomsWithOptions(doc, refreshedSelection,
							finishOptions, ownerCancelled,
							(cur, tot, _) => ctx.ReportProgress(20 + (int)Math.Round(70.0 * cur / Math.Max(1, tot)), 100, Loc($"Dry-Run önizleme ({cur}/{tot})...", $"Dry-Run preflight ({cur}/{tot})...")));
						var total = Convert.ToInt32(summary["total_planned_categories"], CultureInfo.InvariantCulture);
						var review = Convert.ToInt32(summary["needs_review"], CultureInfo.InvariantCulture);
						_statusBanner = Loc($"Dry-Run hazır: {selected.Count} mahal için {total} kaplama kategorisi planlandı ({review} uyarı).", $"Dry-Run ready: {total} finish category build(s) planned across {selected.Count} room(s) ({review} warning(s)).");
						ctx.ReportProgress(95, 100, Loc("Dry-Run özeti hazır.", "Dry-Run summary ready."));
						html = Response(doc, preserveEditor: true, extra: new Dictionary<string, object> { { "dryrun_impact", summary } });
						return;
					}
					else if (action == "dryrun_delete")
					{
						// Owned counts are refreshed on every row, and the impact is computed from
						// records of all rows. The mapping signature is not checked on this path.
						ctx.ReportProgress(25, 100, Loc("Silinecek sahipli kaplamalar analiz ediliyor...", "Analyzing owned finish elements to delete..."));
						ctx.ThrowIfCancelled();
						RoomFinishOperationService.RefreshOwnedStatusCounts(doc, _items);
						var delImpact = FinishByRoomDataReportHtml.ComputeDryRunImpact(
							_items.Select(FinishByRoomDataReportHtml.RecordFromItem).Cast<IDictionary<string, object>>().ToList(), _options, "delete_owned",
							ThemeShell.GetUiLanguage("tr"));
						var delCount = Convert.ToInt32(delImpact["owned_to_delete"], CultureInfo.InvariantCulture);
						_statusBanner = Loc(
							$"Silme Dry-Run hazır: seçili mahallerde {delCount} sahipli kaplama elemanı silinmek üzere tespit edildi.",
							$"Delete Dry-Run ready: {delCount} owned finish element(s) targeted across selected rooms.");
						ctx.ReportProgress(95, 100, Loc("Silme önizlemesi hazır.", "Delete preview ready."));
						html = Response(doc, preserveEditor: true, extra: new Dictionary<string, object> { { "dryrun_impact", delImpact } });
						return;
					}
					else if (action == "export_csv" || action == "export_xlsx")
					{
						var isExcel = action == "export_xlsx";
						var extension = isExcel ? "xlsx" : "csv";
						var filter = isExcel ? "Excel (*.xlsx)|*.xlsx" : "CSV (*.csv)|*.csv";
						ctx.ReportProgress(25, 100, Loc("Mahal kaplama verileri dışa aktarıma hazırlanıyor...", "Preparing room finish data for export..."));
						ctx.ThrowIfCancelled();
						var defaultName = $"FinishByRoomData_Report.{extension}";
						// A non-blank export_path in the posted options skips the file dialog. If
						// the picker returns an empty path, nothing is written, the banner is left
						// unchanged, and the shared response below is returned.
						var path = updates.TryGetValue("export_path", out var savedPath) && !string.IsNullOrWhiteSpace(savedPath)
							? savedPath
							: ReportExport.PickExportFile(extension, defaultName, isExcel ? "Finish By Room Data Excel" : "Finish By Room Data CSV", filter, "finish_by_room_data");
						if (!string.IsNullOrEmpty(path))
						{
							{
								ctx.ReportProgress(65, 100, Loc("Dosya dışa aktarılıyor...", "Writing export file..."));
								// The order of these field names sets the column order of the
								// exported file.
								var fields = new[] { "RoomId", "RoomNumber", "RoomName", "Department", "Level", "AreaSqm", "PerimeterMm", "FloorCode", "SelectedFloorType", "WallCode", "SelectedWallType", "SkirtingCode", "SelectedSkirtingType", "CeilingCode", "SelectedCeilingType", "OwnedStatus" };
								// Each extended record is converted to an ordinal-keyed object
								// dictionary, which is the shape ReportExport expects.
								var records = RoomFinishReportRules.CsvExtended(_items.Select(RoomFinishReportRules.ExtendedRecord).ToList()).Select(row => row.ToDictionary(kv => kv.Key, kv => (object)kv.Value, StringComparer.Ordinal)).ToList();
								ReportExport.ExportReport(fields, records, path, isExcel ? "Excel" : "CSV", null, "Finish By Room Data", ownerCancelled);
								_statusBanner = (isExcel ? "Excel (XLSX)" : "CSV") + Loc(" kaydedildi: ", " saved: ") + Path.GetFileName(path);
							}
						}
					}
					else if (action == "export_html_report")
					{
						ctx.ReportProgress(25, 100, Loc("Yazdırılabilir yönetici HTML raporu oluşturuluyor...", "Building printable executive HTML report..."));
						ctx.ThrowIfCancelled();
						// The timestamp uses local time with the invariant culture, so the default
						// file name does not depend on regional settings.
						var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
						var defaultName = $"FinishByRoomData_Executive_Report_{ts}.html";
						var path = updates.TryGetValue("export_path", out var savedPath) && !string.IsNullOrWhiteSpace(savedPath)
							? savedPath
							: ReportExport.PickExportFile("html", defaultName, Loc("Yönetici HTML Raporu Kaydet", "Save Executive HTML Report"), "HTML (*.html)|*.html", "finish_by_room_data");
						if (!string.IsNullOrEmpty(path))
						{
							var reportHtml = FinishByRoomDataReportHtml.RenderExecutiveHtml(
								_items.Select(FinishByRoomDataReportHtml.RecordFromItem).Cast<IDictionary<string, object>>().ToList(),
								_options, _lastExecutionSummary,
								doc.Title ?? "Revit BIM Model",
								ThemeShell.GetUiLanguage("tr"));
							// The file is written in full through UserConfig.AtomicWrite; the
							// chosen path is then echoed back to the page under export_path.
							UserConfig.AtomicWrite(path, reportHtml);
							ctx.ReportProgress(95, 100, Loc("Yönetici raporu kaydedildi.", "Executive report saved."));
							_statusBanner = Loc("Yazdırılabilir HTML rapor kaydedildi: ", "Printable HTML report saved: ") + Path.GetFileName(path);
							html = Response(doc, preserveEditor: true, extra: new Dictionary<string, object> { { "export_path", path } });
							return;
						}
						else
						{
							_statusBanner = Loc("HTML rapor dışa aktarımı iptal edildi.", "HTML report export cancelled.");
							html = Response(doc, preserveEditor: true);
							return;
						}
					}
					else if (action == "delete_owned")
					{
						// Deletes owned finishes on the selected rows only. Categories come from
						// the create_* options, which all default to true here, whereas skirting
						// defaults to false during creation.
						var selected = _items.Where(i => i.IsSelected).ToList();
						if (selected.Count == 0) throw new InvalidOperationException("Select at least one room to delete owned finishes.");
						var categories = new List<string>();
						if (Boolean("create_walls", true)) categories.Add("walls");
						if (Boolean("create_skirting", true)) categories.Add("skirting");
						if (Boolean("create_floors", true)) categories.Add("floors");
						if (Boolean("create_ceilings", true)) categories.Add("ceilings");
						// If all four flags are false, the delete falls back to every known
						// category instead of running with an empty list.
						if (categories.Count == 0) categories.AddRange((FinishIdentity.AllCategories));
						ctx.ReportProgress(25, 100, Loc($"Sahipli kaplamalar siliniyor ({selected.Count} mahal)...", $"Deleting owned finishes ({selected.Count} room(s))..."));
						var result = RoomFinishOperationService.DeleteOwnedFinishesForItems(doc, selected, categories, ownerCancelled);
						var deleted = Convert.ToInt32(result["deleted_count"], CultureInfo.InvariantCulture);
						var skipped = Convert.ToInt32(result["skipped_unowned"], CultureInfo.InvariantCulture);
						ctx.ReportProgress(82, 100, Loc("Sahipli kaplama sayıları yenileniyor...", "Refreshing owned finish counts..."));
						// Counts are refreshed on all rows, so any previously selected rows show
						// their updated owned status.
						RoomFinishOperationService.RefreshOwnedStatusCounts(doc, _items);
						_statusBanner = Loc($"Sahipli kaplamalar silindi: {deleted} eleman silindi, {skipped} sahipsiz eleman korundu.", $"Owned finishes deleted: {deleted} element(s) removed, {skipped} unowned element(s) preserved.");
					}
					else if (action == "run" || action == "update_owned" || action == "create_all" || action == "create_walls" || action == "create_skirting" || action == "create_floors" || action == "create_ceilings")
					{
						// Creation requires the same mapping the rows were reviewed with, at least
						// one selected row, and refreshed rows whose mapped parameters are
						// unchanged.
						if (_mappingSignature != MappingSignature(_options)) throw new InvalidOperationException("Mapping options changed. Refresh and review the room mapping before creation.");
						var selected = _items.Where(i => i.IsSelected).ToList();
						if (selected.Count == 0) throw new InvalidOperationException("Select at least one room to create finishes.");
						var refreshedSelection = RefreshReviewedItems(doc, selected, _options, true);
						var finishOptions = BuildCreationOptions(action);
						_lastExecutionSummary = RoomFinishOperationService.ApplyFinishesToRoomsWithOptions(doc, refreshedSelection,
							finishOptions, ownerCancelled,
							(done, total) => ctx.ReportProgress(done, total, Loc($"Mahal kaplamaları oluşturuluyor ({done}/{total})...", $"Generating room finishes ({done}/{total})...")));
						// The refreshed selection holds new item objects, while _items still holds
						// the reviewed ones, so owned counts are refreshed on _items for the grid.
						RoomFinishOperationService.RefreshOwnedStatusCounts(doc, _items);
						_statusBanner = SummaryText(_lastExecutionSummary);
						// Marks the creation as done. If building the response below fails, the
						// error is then reported as a completed operation with its created count.
						completedThisAction = _lastExecutionSummary;
					}
					// This shared response serves the branches that fall through: picking rooms,
					// CSV or Excel export, deletion and creation.
					try
					{
						html = Response(doc, preserveEditor: action == "set_row_override");
					}
					catch (Exception ex) when (completedThisAction != null)
					{
						// Adds up the four created counts, treating missing keys as 0. For
						// example, 3 walls, 0 skirtings, 2 floors and 2 ceilings give 7.
						var created = new[] { "Walls Created", "Skirting Created", "Floors Created", "Ceilings Created" }.Sum(key => completedThisAction.TryGetValue(key, out var value) ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : 0);
						throw new CompletedOperationError(ex, new Dictionary<string, object> { { "created", created } });
					}
				});
				return html;
			}
			catch (OperationCanceledException cancel)
			{
				// A blank cancellation message is replaced by the localised default text.
				var m = string.IsNullOrWhiteSpace(cancel.Message)
					? Loc("İşlem kullanıcı tarafından iptal edildi; değişiklikler geri alındı.", "Operation cancelled by user; no changes retained.")
					: cancel.Message;
				_statusBanner = m;
				// This short reply carries no state, choices or meta, so the page keeps its
				// current grid.
				return Json.Dumps(new Dictionary<string, object>(StringComparer.Ordinal)
				{
					{ "ok", false },
					{ "cancelled", true },
					{ "status", m },
					{ "message", m },
					{ "status_message_tr", m }
				});
			}
		}

		/// <summary>
		/// The context's cancel flag and that of the studio window hosting this handler; where WPF
		/// cannot load there is no such window (as when Application.Current is null).
		/// </summary>
		private Func<bool> HostCancellation(ToolLaunchContext ctx)
		{
			// If loading the window type throws FileNotFoundException, only the context's own
			// cancel flag is checked.
			try { return WindowCancellation(ctx); }
			catch (FileNotFoundException) { return () => ctx.IsCancelled; }
		}

		private Func<bool> WindowCancellation(ToolLaunchContext ctx)
		{
			// The window is looked up once, when the probe is built. The returned lambda checks
			// both flags on each call. A null window leaves only the context flag in effect.
			var window = System.Windows.Application.Current?.Windows.OfType<StudioWebViewWindow>().FirstOrDefault(w => ReferenceEquals(w.Handler, this));
			return () => ctx.IsCancelled || window?.IsOperationCancelled == true;
		}

		/// <summary>
		/// A missing key gives the fallback. bool.TryParse accepts "true" or "false" in any case,
		/// but an empty string throws instead of falling back.
		/// </summary>
		private bool Boolean(string key, bool fallback)
		{
			if (!_options.TryGetValue(key, out var raw)) return fallback;
			if (bool.TryParse(raw, out var value)) return value;
			throw new ArgumentException(key + " must be true or false.");
		}

		/// <summary>
		/// A missing or blank value gives the fallback. Parse errors are rethrown as
		/// ArgumentException naming the key. Because BuildMeta calls this too, an invalid height
		/// also makes every Response fail.
		/// </summary>
		private double Length(string key, double fallback, bool positive)
		{
			if (!_options.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw)) return fallback;
			try { return FinishSelectionRules.ParseStudioLengthMm(raw, fallback, !positive, !positive); }
			catch (Exception e) { throw new ArgumentException(key + " must be a finite " + (positive ? "positive " : "") + "length in mm (" + e.Message + ")."); }
		}

		/// <summary>
		/// Accepts either the selectedIds or the selected_ids key; if neither is present, the
		/// current selection is left untouched. Every id is checked before any flag changes, so a
		/// bad list leaves the previous selection as it was. Duplicate ids collapse in the set.
		/// </summary>
		private void ApplySelection(IDictionary<string, object> payload)
		{
			if (!payload.TryGetValue("selectedIds", out var raw) && !payload.TryGetValue("selected_ids", out raw)) return;
			var explicitKeys = FinishSelectionRules.ResolveSelectionKeysWithNoneGuard(raw);
			// An explicit empty list must be treated as "No selection", never "all reviewed rows".
			if (explicitKeys != null && explicitKeys.Count == 0)
			{
				foreach (var item in _items) item.IsSelected = false;
				return;
			}
			// A null result from the guard falls through to this list check.
			if (!(raw is System.Collections.IEnumerable values) || raw is string)
				throw new ArgumentException("Selected room identities must be a list.");
			var selected = new HashSet<long>();
			foreach (var value in values)
			{
				var id = Ids.SafeValue(value, 0L);
				// Each id must be positive and belong to a reviewed row.
				if (id <= 0 || !_items.Any(i => i.RoomId == id)) throw new ArgumentException("A selected room is outside the reviewed list.");
				selected.Add(id);
			}
			foreach (var item in _items) item.IsSelected = selected.Contains(item.RoomId);
		}

		/// <summary>
		/// Checks the name against the row's name-to-id map for that category and requires a
		/// positive id. A null or empty name clears the selection. Only the name field is written;
		/// the type id field is not touched.
		/// </summary>
		private static void SetType(ScheduleDataItem item, string category, string name)
		{
			var legalNames = category == "Floor" ? item.FloorTypeIdsByName : category == "Wall" ? item.WallTypeIdsByName : category == "Skirting" ? item.SkirtingTypeIdsByName : category == "Ceiling" ? item.CeilingTypeIdsByName : throw new ArgumentException("Finish category must be Floor, Wall, Skirting or Ceiling.");
			if (!string.IsNullOrEmpty(name) && (!legalNames.TryGetValue(name, out var selectedId) || selectedId <= 0))
				throw new ArgumentException("The requested finish type is unavailable for " + category + ".");
			if (category == "Floor") item.SelectedFloorType = string.IsNullOrEmpty(name) ? null : name;
			else if (category == "Wall") item.SelectedWallType = string.IsNullOrEmpty(name) ? null : name;
			else if (category == "Skirting") item.SelectedSkirtingType = string.IsNullOrEmpty(name) ? null : name;
			else item.SelectedCeilingType = string.IsNullOrEmpty(name) ? null : name;
		}

		/// <summary>
		/// The raw value must be plain digits, because NumberStyles.None rejects signs, spaces and
		/// separators. It must also be positive and one of the row's option ids. For example,
		/// "1234" passes, while " 1234" or "+1234" throw. Null or empty clears the id, and the name
		/// field is not touched.
		/// </summary>
		internal static void SetTypeId(ScheduleDataItem item, string category, object raw)
		{
			var legalIds = category == "Floor" ? item.FloorTypesById
				: category == "Wall" ? item.WallTypesById
				: category == "Skirting" ? item.SkirtingTypesById
				: category == "Ceiling" ? item.CeilingTypesById
				: throw new ArgumentException("Finish category must be Floor, Wall, Skirting or Ceiling.");
			long? selectedId = null;
			if (raw != null && PyText.Str(raw).Length > 0)
			{
				if (!long.TryParse(PyText.Str(raw), NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0 || !legalIds.ContainsKey(id))
					throw new ArgumentException("The requested finish type identity is unavailable for " + category + ".");
				selectedId = id;
			}
			if (category == "Floor") item.SelectedFloorTypeId = selectedId;
			else if (category == "Wall") item.SelectedWallTypeId = selectedId;
			else if (category == "Skirting") item.SelectedSkirtingTypeId = selectedId;
			else item.SelectedCeilingTypeId = selectedId;
		}

		/// <summary>
		/// The code text itself is not validated; an empty string is stored as is.
		/// </summary>
		private static void SetCode(ScheduleDataItem item, string category, string code)
		{
			if (category == "Floor") item.FloorFinish = code;
			else if (category == "Wall") item.WallFinish = code;
			else if (category == "Skirting") item.SkirtingFinish = code;
			else if (category == "Ceiling") item.CeilingFinish = code;
			else throw new ArgumentException("Finish category must be Floor, Wall, Skirting or Ceiling.");
		}

		/// <summary>
		/// Expects row_codes to be a list of objects, each with a room_id and optional Floor, Wall,
		/// Skirting or Ceiling keys, where null becomes "". Rows are applied in order, so an
		/// exception partway through leaves the earlier rows changed.
		/// </summary>
		private void ApplyCodeSelections(IDictionary<string, object> payload)
		{
			if (!payload.TryGetValue("row_codes", out var rows)) return;
			if (!(rows is System.Collections.IEnumerable list) || rows is string) throw new ArgumentException("Finish code overrides must be a list.");
			foreach (var row in list)
			{
				if (!(row is IDictionary<string, object> dict)) throw new ArgumentException("Finish code override must be an object.");
				var rid = Ids.SafeValue(dict.TryGetValue("room_id", out var rid0) ? rid0 : null, 0L);
				var target = _items.SingleOrDefault(i => i.RoomId == rid) ?? throw new ArgumentException("A finish code room is outside the reviewed list.");
				foreach (var category in new[] { "Floor", "Wall", "Skirting", "Ceiling" })
					if (dict.TryGetValue(category, out var code))
						SetCode(target, category, code == null ? "" : PyText.Str(code));
			}
		}

		/// <summary>
		/// For each category, a key such as "FloorId" is preferred over the plain name key. As with
		/// codes, a failure partway through keeps the changes already made to earlier rows.
		/// </summary>
		private void ApplyTypeSelections(IDictionary<string, object> payload)
		{
			if (!payload.TryGetValue("row_types", out var rows)) return;
			if (!(rows is System.Collections.IEnumerable list) || rows is string) throw new ArgumentException("Finish type overrides must be a list.");
			foreach (var row in list)
			{
				if (!(row is IDictionary<string, object> dict)) throw new ArgumentException("Finish override must be an object.");
				var rid = Ids.SafeValue(dict.TryGetValue("room_id", out var rid0) ? rid0 : null, 0L);
				var target = _items.SingleOrDefault(i => i.RoomId == rid) ?? throw new ArgumentException("A finish override room is outside the reviewed list.");
				foreach (var key in new[] { "Floor", "Wall", "Skirting", "Ceiling" })
				{
					if (dict.TryGetValue(key + "Id", out var rawId))
						SetTypeId(target, key, rawId);
					else if (dict.TryGetValue(key, out var type))
						SetType(target, key, type == null ? null : PyText.Str(type));
				}
			}
		}

		/// <summary>
		/// Builds, per room id, each category's options sorted by name (ordinal) and then by id,
		/// plus the selected ids as strings or null. ToDictionary throws on duplicate room ids.
		/// </summary>
		private Dictionary<string, object> NativeChoices()
		{
			object Options(IDictionary<long, FinishTypeOptionItem> map) => map.Values.OrderBy(u => u.Name, StringComparer.Ordinal).ThenBy(u => u.Id.Value)
				.Select(u => new Dictionary<string, object>
				{
					["id"] = u.Id.Value.ToString(CultureInfo.InvariantCulture),
					["name"] = u.Name,
					["uid"] = u.UniqueId
				}).ToList();
			return _items.ToDictionary(i => i.RoomId.ToString(CultureInfo.InvariantCulture), i => (object)new Dictionary<string, object>
			{
				["Floor"] = Options(i.FloorTypesById), ["Wall"] = Options(i.WallTypesById), ["Skirting"] = Options(i.SkirtingTypesById), ["Ceiling"] = Options(i.CeilingTypesById),
				["FloorId"] = i.SelectedFloorTypeId?.ToString(CultureInfo.InvariantCulture), ["WallId"] = i.SelectedWallTypeId?.ToString(CultureInfo.InvariantCulture),
				["SkirtingId"] = i.SelectedSkirtingTypeId?.ToString(CultureInfo.InvariantCulture), ["CeilingId"] = i.SelectedCeilingTypeId?.ToString(CultureInfo.InvariantCulture)
			}, StringComparer.Ordinal);
		}

		/// <summary>
		/// Gathers per-row skirting and owned-count data, the union of skirting type names, a
		/// quantity takeoff and the room parameter names. Render passes cachedRoomParams so the
		/// parameter names are collected only once per page.
		/// </summary>
		private Dictionary<string, object> BuildMeta(Document doc, IReadOnlyList<string> cachedRoomParams = null)
		{
			var records = _items.Select(RoomFinishReportRules.ExtendedRecord).ToList();
			var skirtingNames = new HashSet<string>(StringComparer.Ordinal);
			var by = new Dictionary<string, object>(StringComparer.Ordinal);
			foreach (var item in _items)
			{
				// Null types and blank names are skipped. A selected skirting name is added even
				// when it is missing from the available list.
				foreach (var type in item.AvailableSkirtingTypes)
				{
					if (type != null && !string.IsNullOrWhiteSpace(type.Name))
						skirtingNames.Add(type.Name);
				}
				if (!string.IsNullOrWhiteSpace(item.SelectedSkirtingType))
					skirtingNames.Add(item.SelectedSkirtingType);
				by[item.RoomId.ToString(CultureInfo.InvariantCulture)] = new Dictionary<string, object>(StringComparer.Ordinal)
				{
					["scode"] = item.SkirtingFinish, ["stype"] = item.SelectedSkirtingType ?? "", ["area"] = item.AreaSqm,
					["perim"] = item.PerimeterMm, ["dept"] = item.RoomDepartment,
					["owned_w"] = item.OwnedWallsCount, ["owned_s"] = item.OwnedSkirtingCount,
					["owned_f"] = item.OwnedFloorsCount, ["owned_c"] = item.OwnedCeilingsCount,
					["owned_total"] = item.OwnedTotalCount, ["owned_status"] = item.OwnedStatus
				};
			}
			// Heights are converted from millimetres to metres, so 3000 mm becomes 3.0 and 100 mm
			// becomes 0.1.
			var wallHeight = 0.001 * Length("wall_height_mm", 3000.0, true);
			var skirtingHeight = 0.001 * Length("skirting_height_mm", 100.0, true);
			var selectedRecords = _items.Where(i => i.IsSelected).Select(RoomFinishReportRules.ExtendedRecord).ToList();
			// The takeoff covers the selected rows, or all rows when none are selected.
			var qto = RoomFinishReportRules.TakeoffWithSkirting(selectedRecords.Count > 0 ? selectedRecords : records, 8.0, 5.0, 6.0, 5.0, wallHeight, skirtingHeight);
			// The parameter list is empty when there is no document or it is no longer valid.
			var roomParams = cachedRoomParams ?? (doc == null || !doc.IsValidObject
				? (IReadOnlyList<string>)Array.Empty<string>()
				: RoomFinishOperationService.CollectRoomParameterNames(doc));
			return new Dictionary<string, object>(StringComparer.Ordinal)
			{
				["rows"] = by,
				["finish_types"] = new Dictionary<string, object>(StringComparer.Ordinal) { ["Skirting"] = skirtingNames.OrderBy(n => n, StringComparer.Ordinal).ToList() },
				["qto"] = qto,
				["room_params"] = roomParams
			};
		}

		/// <summary>
		/// Wraps the shared response envelope. Extra entries are written last, so they can replace
		/// any standard key.
		/// </summary>
		private string Response(Document doc, bool preserveEditor = false, IDictionary<string, object> extra = null)
		{
			var response = new Dictionary<string, object>(StringComparer.Ordinal)
			{
				["ok"] = true,
				["status"] = _statusBanner,
				["message"] = _statusBanner,
				["preserve_editor"] = preserveEditor,
				["state"] = RoomFinishStudioReportRules.State(_items.Select(RoomFinishStudioReportRules.Record)),
				["choices"] = NativeChoices(),
				["meta"] = BuildMeta(doc)
			};
			if (extra != null)
				foreach (var kv in extra) response[kv.Key] = kv.Value;
			return Json.Dumps(response);
		}

		/// <summary>
		/// Public static pass-through to the HTML binder, with all arguments handed on unchanged.
		/// </summary>
		public static string BindHtml(string baseHtml, IDictionary<string, string> options = null, IReadOnlyList<string> roomParams = null, string statusBanner = null, string choicesJson = null, string metaJson = null, string lang = "tr", IDictionary<string, object> uiState = null)
		{
			return FinishByRoomDataStudioHtml.BindHtml(baseHtml, options, roomParams, statusBanner, choicesJson, metaJson, lang, uiState);
		}

		/// <summary>
		/// Builds the full page from the row hints, options, room parameters, banner, choices and
		/// meta JSON, and UI state, then adapts it for the web view. The room parameter names are
		/// collected once and reused by BuildMeta.
		/// </summary>
		private string Render()
		{
			var lang = ThemeShell.GetUiLanguage("tr");
			var hints = RoomFinishStudioReportRules.Html(_items.Select(RoomFinishStudioReportRules.Record), language: lang);
			var roomParams = _document != null && _document.IsValidObject ? RoomFinishOperationService.CollectRoomParameterNames(_document) : (IReadOnlyList<string>)Array.Empty<string>();
			return ThemeShell.EnhanceStudioHtmlForWebView(BindHtml(hints, _options, roomParams, _statusBanner, Json.Dumps(NativeChoices()), Json.Dumps(BuildMeta(_document, roomParams)), lang, _uiState), "finish_by_room_data", null, lang);
		}

	}
}
