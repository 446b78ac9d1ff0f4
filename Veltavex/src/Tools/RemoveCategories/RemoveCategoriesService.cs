/*
 * Classifies Revit categories into model, annotation, analytical and import groups, works out
 * whether a view's assigned template controls a group, and hides or unhides categories on views
 * and templates in two stages. PrepareHide only reads the document and returns a plan of per-pair
 * snapshots. ApplyVisibility takes that plan and checks every snapshot against the live document
 * before writing anything in one transaction; with restoreSnapshot it writes the recorded earlier
 * state back. The remaining methods are read-only: a selection catalog, an active-view template
 * summary, a hidden-category list, and studio inventory rows that
 * RenderCategoryVisibilityHtmlReport turns into an HTML report. Only the plan object carries state
 * from one call to the next.
 */
namespace Veltavex.Tools.RemoveCategories {
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Text.RegularExpressions;
	using Autodesk.Revit.DB;
	using Autodesk.Revit.UI;
	using Veltavex.Shared.Core;
	using Veltavex.Shared.Reports;
	using Veltavex.Shared.Revit;

	/// <summary>
	/// Remove Categories service.
	///
	/// Applies Revit's native <see cref="View.SetCategoryHidden(ElementId,bool)"/> API
	/// to materialise category visibility on views and templates.
	///
	/// Key V/G rule: <b>categories that cannot be hidden on a target, or whose visibility
	/// is controlled by an assigned view template, are reported as unsupported rather
	/// than forced hidden</b>.
	///
	/// <b>Controlled-by-template awareness:</b> template control is detected through the
	/// template's category group parameters
	/// (<c>-1006961</c> = model, <c>-1006962</c> = annotation,
	/// <c>-1006967</c> = analytical, <c>-1006963</c> = imported categories).
	/// </summary>
	public static class RemoveCategoriesService {
		/// <summary>
		/// Each constant is compared against a template's parameter ids after conversion through
		/// new ElementId(...) and Ids.SignedValue. CaptureTemplateState uses them per category, and
		/// InspectActiveViewTemplateLock uses them for the whole active view.
		/// </summary>
		const BuiltInParameter ModelCategoriesParameter=(BuiltInParameter)(-1006961);
		const BuiltInParameter AnnotationCategoriesParameter=(BuiltInParameter)(-1006962);
		const BuiltInParameter ImportedCategoriesParameter=(BuiltInParameter)(-1006963);
		const BuiltInParameter AnalyticalCategoriesParameter=(BuiltInParameter)(-1006967);

		/// <summary>
		/// Built-in category values that are never classified into a Remove Categories group.
		/// </summary>
		static readonly HashSet<BuiltInCategory> ControlledViaAssignedViewCategories = new HashSet<BuiltInCategory> {
			(BuiltInCategory)(-2001352),
			(BuiltInCategory)(-2010001),
			(BuiltInCategory)(-2000982),
		};

		/// <summary>Default Revit transaction label applied to any visibility operation.</summary>
		public const string DefaultTransactionName = "Veltavex - Category Visibility";

		/// <summary>
		/// Builds a safe Revit category id from the planner's stable category key.
		/// The key may be a negative built-in value or an ordinary positive
		/// imported/model category id.
		/// </summary>
		public static ElementId CategoryElementId(object identifier) {
			// CategoryKey turns the identifier into a string, which is then parsed as a long with
			// invariant culture. For example, key "123" becomes an ElementId of value 123. A
			// non-numeric key throws here; GetCategoryGroup catches that, but PrepareHide and
			// ApplyVisibility let it propagate.
			return Ids.FromInt(long.Parse(CategorySelectionPlan.CategoryKey(identifier), CultureInfo.InvariantCulture));
		}

		/// <summary>Re-reads a target by UniqueId and proves it is still a known Revit View.</summary>
		public static View TargetByUniqueId(Document doc, string uniqueId) {
			// A null document is a caller error and throws at once. It is not reported as a
			// missing target.
			if(doc==null) {
				throw new ArgumentNullException("doc");
			}

			Element element=null;
			// Lookup exceptions and an empty UniqueId both leave element null, so every way of
			// failing to resolve ends in the same exception below.
			try {
				if(!string.IsNullOrEmpty(uniqueId)) {
					element=doc.GetElement(uniqueId);
				}
			}
			catch {
				element=null;
			}

			View view=element as View;
			// IsValidObject is false for deleted elements, so a missing, deleted or non-View
			// target all produce one generic error. ApplyVisibility relies on this throw to stop
			// before its transaction opens.
			if(view==null || !view.IsValidObject) {
				throw new ArgumentException("One or more target views or templates are no longer available.");
			}
			return view;
		}

		/// <summary>
		/// Classifies an element category into one of the four Remove Categories UI groups
		/// (annotation / analytical / import / model) together with the template parameter
		/// that controls that group. Returns <c>(null, null)</c> for categories that should
		/// not be surfaced.
		/// </summary>
		public static (string Group, BuiltInParameter? TemplateGroup) GetCategoryGroup(Document doc, object identifier) {
			// A null document returns the unclassified pair instead of throwing; callers treat a
			// null Group as "do not surface or change".
			if(doc==null) {
				return (null, null);
			}

			Category raw;
			// Both an unparsable key and an id with no matching category end here as null, and so
			// as unclassified.
			try { raw=Category.GetCategory(doc, CategoryElementId(identifier)); }
			catch { raw=null; }
			if(raw==null) {
				return (null, null);
			}

			// Walks up the Parent chain to the top-level category, so a subcategory takes its
			// parent's type and id. For example, a subcategory whose parent has no parent stops
			// with current set to that parent. The seen set stops a cycle: meeting a parent key a
			// second time returns unclassified instead of looping forever.
			var current=raw;
			var seen=new HashSet<string>(StringComparer.Ordinal);
			while(true) {
				Category parent=null;
				try { parent=current.Parent; }
				catch { parent=null; }
				if(parent==null) {
					break;
				}

				string parentKey;
				// If the parent id cannot be read, the walk stops and the category reached so far
				// is classified. It is not rejected.
				try { parentKey=CategorySelectionPlan.CategoryKey(Ids.SignedValue(parent.Id)); }
				catch { break; }
				if(!seen.Add(parentKey)) {
					// Self-referential parent metadata: the category is not classified.
					return (null, null);
				}
				current=parent;
			}

			// The excluded built-in categories (-2001352, -2000982, -2010001) are never
			// classified, whatever their parent metadata claims.
			try {
				// Only the top-level id is tested against the excluded set, so subcategories of an
				// excluded category are excluded too. An exception here is swallowed and
				// classification continues.
				var topKey=Ids.SignedValue(current.Id);
				foreach(var recipe in ControlledViaAssignedViewCategories) {
					if(topKey==(long)recipe) {
						return (null, null);
					}
				}
			}
			catch { /* defensive */ }

			CategoryType categoryType;
			try { categoryType=current.CategoryType; }
			catch { return (null, null); }

			// Each group is returned together with the template parameter that governs it.
			// CaptureTemplateState needs both to decide template control.
			if(categoryType==CategoryType.Annotation) {
				return ("annotation", AnnotationCategoriesParameter);
			}
			if(categoryType==CategoryType.AnalyticalModel) {
				return ("analytical", AnalyticalCategoriesParameter);
			}
			if(categoryType==CategoryType.Model) {
				// Import categories live under CategoryType.Model in the Revit API but
				// carry a positive id. Negative built-in categories stay in Model.
				if(Ids.SignedValue(current.Id)>0) {
					return ("import", ImportedCategoriesParameter);
				}
				return ("model", ModelCategoriesParameter);
			}
			// Category types other than the three checked above are not surfaced.
			return (null, null);
		}

		/// <summary>
		/// Snapshot of the controlling template state for one target / category pair.
		/// </summary>
		public static CategorySelectionPlan.TemplateLockSnapshot CaptureTemplateState(
			Document doc, View target, object identifier) {
			// The group is resolved first so every snapshot records it, even when no template is
			// involved. Controlled starts false and TemplateId starts at the "-1" placeholder.
			var group=GetCategoryGroup(doc, identifier);
			var state=new CategorySelectionPlan.TemplateLockSnapshot {
				TargetId=Ids.Text(target.Id),
				IsTemplate=target.IsTemplate,
				TemplateId="-1",
				TemplateUid=null,
				Group=group.Group,
				Controlled=false,
			};
			// A template target is not itself governed by another template here, so its snapshot
			// stays uncontrolled with the placeholder template fields.
			if(target.IsTemplate) {
				return state;
			}

			ElementId templateId;
			try { templateId=target.ViewTemplateId; }
			catch { templateId=ElementId.InvalidElementId; }
			// Ids of zero or below mean no template is assigned; InvalidElementId has value -1 and
			// also lands here.
			if(templateId==null || Ids.SignedValue(templateId)<=0) {
				return state;
			}

			Element templateElement=null;
			try { templateElement=doc.GetElement(templateId); }
			catch { templateElement=null; }
			var templateView=templateElement as View;
			// An assigned template id that does not resolve to a valid view is treated as
			// controlling. PrepareHide then skips the pair rather than write to it.
			if(templateView==null || !templateView.IsValidObject) {
				// Template id assigned is not a valid view - be defensive.
				state.Controlled=true;
				return state;
			}

			// The template's id and UniqueId go into the snapshot. ApplyVisibility compares the
			// whole snapshot with Equals, so a different template assigned later can make that
			// comparison fail.
			state.TemplateId=Ids.Text(templateView.Id);
			state.TemplateUid=templateView.UniqueId;

			// A category with no group cannot be matched to a template parameter, so it counts as
			// controlled and is skipped rather than changed.
			if(group.Group==null || !group.TemplateGroup.HasValue) {
				// Unmapped category: we cannot classify the template group, so
				// refuse to claim the controller.
				state.Controlled=true;
				return state;
			}

			try {
				// The group counts as controlled when the template lists its parameter and does
				// not mark it non-controlled. It also counts as controlled when the parameter is
				// not listed at all. For example, with source {-1006961, -1006962} and
				// nonControlled {-1006961}, the model group is free and the annotation group is
				// controlled.
				var source=new HashSet<long>(templateView.GetTemplateParameterIds().Select(pid => Ids.SignedValue(pid)));
				var nonControlled=new HashSet<long>(templateView.GetNonControlledTemplateParameterIds().Select(pid => Ids.SignedValue(pid)));
				var groupId=Ids.SignedValue(new ElementId(group.TemplateGroup.Value));
				if(source.Contains(groupId)) {
					state.Controlled=!nonControlled.Contains(groupId);
				}
				else {
					state.Controlled=true;
				}
			}
			catch {
				// Any failure to read the template's parameter lists counts as controlled.
				state.Controlled=true;
			}
			return state;
		}

		// ---- Prepare / Apply / Restore --------------------------------------------------

		/// <summary>Builds a preview plan; callers must apply it or discard it.</summary>
		public static CategorySelectionPlan.VisibilityOperationPlan PrepareHide(
			Document doc, IEnumerable<View> targets, IEnumerable<object> categoryIds,
			Action<int, int> progress=null, Func<bool> isCancelled=null, bool hidden=true) {
			// Unlike the read-only helpers, preparation requires a document and throws on null.
			if(doc==null) {
				throw new ArgumentNullException("doc");
			}

			// Targets are filtered for null or invalid views and deduplicated by UniqueId, keeping
			// first-seen order. A view passed twice is planned only once.
			var materialisedTargets=new List<View>();
			var seenUniqueIds=new HashSet<string>(StringComparer.Ordinal);
			foreach(var view in targets ?? Enumerable.Empty<View>()) {
				if(view==null || !view.IsValidObject || !seenUniqueIds.Add(view.UniqueId)) continue;
				materialisedTargets.Add(view);
			}
			// Keys are normalised, deduplicated and sorted ordinally, so snapshot order does not
			// depend on input order. For example, keys "10", "-2" and "-1" sort as "-1", "-2",
			// "10", because '-' sorts before the digits.
			var categories=(categoryIds ?? Enumerable.Empty<object>())
				.Select(CategorySelectionPlan.CategoryKey)
				.Distinct(StringComparer.Ordinal)
				.OrderBy(k => k, StringComparer.Ordinal)
				.ToList();
			var plan=new CategorySelectionPlan.VisibilityOperationPlan {
				DocumentTag=doc,
				TargetCount=materialisedTargets.Count,
				DesiredHidden=hidden,
			};
			// Total is at least 1 so a progress consumer never sees zero. Three targets and four
			// keys give 12; no targets or no keys give 1.
			var total=Math.Max(materialisedTargets.Count*categories.Count, 1);
			var processed=0;
			foreach(var target in materialisedTargets) {
				foreach(var key in categories) {
					processed++;
					// Progress is reported before the cancellation check. Cancelling throws
					// VisibilityCancelled and returns no plan; nothing has been written, because
					// this method only reads.
					progress?.Invoke(processed, total);
					if(isCancelled!=null && isCancelled()) {
						throw new VisibilityCancelled("Category visibility preparation was cancelled.");
					}

					var categoryId=CategoryElementId(key);
					bool canHide;
					try { canHide=target.CanCategoryBeHidden(categoryId); }
					catch { canHide=false; }
					// Pairs the view cannot hide are counted as unsupported and get no snapshot.
					if(!canHide) {
						plan.Unsupported++;
						continue;
					}

					var template=CaptureTemplateState(doc, target, key);
					// A template-locked pair is counted in TemplateLocked and also in Unsupported,
					// so Unsupported includes every locked pair.
					if(template.Controlled) {
						plan.TemplateLocked++;
						plan.Unsupported++;
						continue;
					}

					// Every supported pair gets a snapshot, but only pairs whose current state
					// differs from the desired one go to Changes. For example, with hidden=true
					// and before=true the pair counts as Unchanged and is never written.
					var before=target.GetCategoryHidden(categoryId);
					var snapshot=new CategorySelectionPlan.VisibilitySnapshot {
						TargetUniqueId=target.UniqueId,
						CategoryId=key,
						Before=before,
						After=hidden,
						Template=template,
					};
					plan.Snapshots.Add(snapshot);
					if(before==hidden) plan.Unchanged++;
					else plan.Changes.Add(snapshot);
				}
			}
			// DocumentTag holds the document reference; ApplyVisibility refuses the plan for any
			// other document.
			return plan;
		}

		/// <summary>Applies a previously prepared preview inside one Revit transaction.</summary>
		public static int ApplyVisibility(
			Document doc, CategorySelectionPlan.VisibilityOperationPlan plan,
			bool restoreSnapshot=false,
			Action<int, int> progress=null, Func<bool> isCancelled=null,
			string transactionName=null) {
			if(doc==null) throw new ArgumentNullException("doc");
			if(plan==null) throw new ArgumentNullException("plan");
			// The plan is tied to one document through the reference stored by PrepareHide.
			if(!object.Equals(plan.DocumentTag, doc)) throw new ArgumentException("Visibility history belongs to another document.");
			// When restoring, only the pairs that were changed are checked. When applying, every
			// supported snapshot is checked if there are any, so drift on an unchanged pair also
			// aborts.
			var snapshots=restoreSnapshot ? plan.Changes
				: plan.Snapshots.Count>0 ? plan.Snapshots : plan.Changes;
			// Revalidate every change before entering the Revit transaction so a
			// stale History snapshot cannot partially apply.
			var resolvedChanges=new List<(View View, ElementId Category, string Key, bool Before, bool After)>();
			// Each snapshot must still resolve to a view, still be hideable, have an equal and
			// uncontrolled template state, and still hold the expected hidden value. Any mismatch
			// throws ArgumentException before the transaction opens.
			foreach(var snapshot in snapshots) {
				if(isCancelled!=null && isCancelled()) {
					throw new VisibilityCancelled("Category visibility validation was cancelled; no views were modified.");
				}
				var view=TargetByUniqueId(doc, snapshot.TargetUniqueId);
				var categoryId=CategoryElementId(snapshot.CategoryId);
				bool canHide;
				try { canHide=view.CanCategoryBeHidden(categoryId); }
				catch { canHide=false; }
				if(!canHide) throw new ArgumentException("A category can no longer be hidden or restored in a target view.");
				var template=CaptureTemplateState(doc, view, snapshot.CategoryId);
				if(template.Controlled || !template.Equals(snapshot.Template)) {
					throw new ArgumentException("View template visibility control changed since this operation. Refresh the tool and try again.");
				}
				// Applying expects the Before value to be current, and restoring expects the After
				// value. With Before=false and After=true, apply needs the category visible now
				// and restore needs it hidden.
				var expectedCurrent=restoreSnapshot ? snapshot.After : snapshot.Before;
				if(view.GetCategoryHidden(categoryId)!=expectedCurrent) {
					throw new ArgumentException("Category visibility changed since this operation. Use Revit Undo or refresh the tool.");
				}
			}
			// Only Changes are written, even when validation covered all snapshots. Each view is
			// resolved again and paired with its parsed category id.
			foreach(var change in plan.Changes) {
				var view=TargetByUniqueId(doc, change.TargetUniqueId);
				var categoryId=CategoryElementId(change.CategoryId);
				resolvedChanges.Add((view, categoryId, change.CategoryId, change.Before, change.After));
			}

			// With nothing to write, no transaction is opened and 0 is returned.
			if(resolvedChanges.Count==0) {
				return 0;
			}
			var label=!string.IsNullOrWhiteSpace(transactionName)
				? transactionName
				: DefaultTransactionName;

			// Re-reads every written pair and throws if any value differs from the one just set.
			// It runs inside the transaction after regeneration, and again in the second delegate
			// passed to ExecuteChecked, which returns true once all values match.
			void VerifyRetained() {
				foreach(var item in resolvedChanges) {
					var expected=restoreSnapshot ? item.Before : item.After;
					if(item.View.GetCategoryHidden(item.Category)!=expected) {
						throw new InvalidOperationException("Revit did not retain all category visibility changes.");
					}
				}
			}

			Transactions.ExecuteChecked(doc, label, () => {
				for(var i=0; i<resolvedChanges.Count; i++) {
					// Progress counts written pairs, from 1 up to resolvedChanges.Count, and
					// cancellation is checked before each write.
					progress?.Invoke(i+1, resolvedChanges.Count);
					if(isCancelled!=null && isCancelled()) {
						throw new VisibilityCancelled("Category visibility update was cancelled; no views were modified.");
					}
					var item=resolvedChanges[i];
					// Applying writes After and restoring writes Before, the inverse of the values
					// checked in validation.
					var expected=restoreSnapshot ? item.Before : item.After;
					item.View.SetCategoryHidden(item.Category, expected);
				}
				// The document is regenerated before verification so the reads reflect the writes
				// just made.
				doc.Regenerate();
				VerifyRetained();
			}, () => {
				VerifyRetained();
				return true;
			}, null);
			// Returns the number of view/category pairs written. Validated snapshots that were not
			// in Changes are not counted.
			return resolvedChanges.Count;
		}

		/// <summary>
		/// Inspect the current active view's template and report which category groups
		/// it controls, returning one dictionary ready for the panel.
		/// </summary>
		public static Dictionary<string, object> InspectActiveViewTemplateLock(Document doc) {
			// These defaults are returned unchanged on every early exit: unlocked, placeholder ids
			// and no groups.
			var result=new Dictionary<string, object>(StringComparer.Ordinal) {
				["is_locked"]=false,
				["active_view_id"]="-",
				["active_view_name"]="-",
				["template_id"]="-1",
				["template_name"]=string.Empty,
				["controlled_groups"]=new List<object>(),
				["warning_tr"]=string.Empty,
			};
			if(doc==null) {
				return result;
			}
			View activeView=null;
			try { activeView=doc.ActiveView; }
			catch { activeView=null; }
			if(activeView==null || !activeView.IsValidObject) {
				return result;
			}
			result["active_view_id"]=Ids.Text(activeView.Id);
			result["active_view_name"]=TurkishText.ToUnicode(activeView.Name, collapseWhitespace: true);
			// An active view that is itself a template reports only its id and name and is never
			// marked locked.
			if(activeView.IsTemplate) {
				return result;
			}

			ElementId templateId;
			try { templateId=activeView.ViewTemplateId; }
			catch { templateId=ElementId.InvalidElementId; }
			// As in CaptureTemplateState, ids of zero or below mean no template is assigned.
			if(templateId==null || Ids.SignedValue(templateId)<=0) {
				return result;
			}

			Element templateElement=null;
			try { templateElement=doc.GetElement(templateId); }
			catch { templateElement=null; }
			var templateView=templateElement as View;
			if(templateView==null || !templateView.IsValidObject) {
				return result;
			}

			var templateName=TurkishText.ToUnicode(templateView.Name, collapseWhitespace: true);
			result["template_id"]=Ids.Text(templateView.Id);
			result["template_name"]=templateName;

			var controlledGroups=new List<object>();
			try {
				var source=new HashSet<long>(templateView.GetTemplateParameterIds().Select(pid => Ids.SignedValue(pid)));
				var nonControlled=new HashSet<long>(templateView.GetNonControlledTemplateParameterIds().Select(pid => Ids.SignedValue(pid)));
				// Here a group counts only when the template lists its parameter and does not mark
				// it non-controlled. A parameter the template does not list is not reported.
				foreach(var pair in new[] {
					("Model Categories", ModelCategoriesParameter),
					("Annotation Categories", AnnotationCategoriesParameter),
					("Analytical Categories", AnalyticalCategoriesParameter),
					("Imported Categories", ImportedCategoriesParameter),
				}) {
					var groupId=Ids.SignedValue(new ElementId(pair.Item2));
					if(source.Contains(groupId) && !nonControlled.Contains(groupId)) {
						// The template lists this parameter and does not leave it uncontrolled.
						controlledGroups.Add(pair.Item1);
					}
				}
			}
			catch {
				// A template that cannot expose parameter ids still counts as a lock
				// because the API reports an assigned template.
				controlledGroups.Add("V/G Overrides");
			}

			// The lock flag, group list and warning text are set only when at least one group was
			// found.
			if(controlledGroups.Count>0) {
				result["is_locked"]=true;
				result["controlled_groups"]=controlledGroups;
				result["warning_tr"]=
					$"Aktif görünüm '{TurkishText.ToUnicode(activeView.Name, collapseWhitespace: true)}', '{templateName}' View Template'i tarafından kontrol ediliyor " +
					$"({string.Join(", ", controlledGroups.Select(c => c?.ToString()))}). " +
					"Doğrudan görünüm yerine şablonu güncelleyin veya 'Şablonu da Güncelle' seçeneğini kullanın.";
			}
			return result;
		}

		/// <summary>
		/// Inspect every visibility-enabled category in the document and group them
		/// under the four Remove Categories tabs.
		/// </summary>
		public static Dictionary<string, Dictionary<string, CategorySelectionPlan.CategorySelectionRecord>> BuildAvailableSelectionCatalog(Document doc) {
			// All four tabs are always present, even when empty or when the document is null.
			var catalog=new Dictionary<string, Dictionary<string, CategorySelectionPlan.CategorySelectionRecord>>(StringComparer.Ordinal) {
				["model_categories"]=new Dictionary<string, CategorySelectionPlan.CategorySelectionRecord>(StringComparer.Ordinal),
				["annotation_categories"]=new Dictionary<string, CategorySelectionPlan.CategorySelectionRecord>(StringComparer.Ordinal),
				["analytical_categories"]=new Dictionary<string, CategorySelectionPlan.CategorySelectionRecord>(StringComparer.Ordinal),
				["import_categories"]=new Dictionary<string, CategorySelectionPlan.CategorySelectionRecord>(StringComparer.Ordinal),
			};
			if(doc?.Settings?.Categories==null) {
				return catalog;
			}
			foreach(Category cat in doc.Settings.Categories) {
				if(cat==null) {
					continue;
				}
				bool allowsHide;
				// Visibility control is judged against the document's active view, and any
				// exception counts as not allowed.
				try { allowsHide=cat.get_AllowsVisibilityControl(doc.ActiveView); }
				catch { allowsHide=false; }
				if(!allowsHide) {
					continue;
				}

				var tabKey=ResolveSelectionGroupKey(cat);
				if(tabKey==null) {
					continue;
				}

				long catId;
				try { catId=Ids.SignedValue(cat.Id); }
				catch { continue; }
				// Ids 0 and -1 are skipped; -1 is the value of InvalidElementId.
				if(catId==0 || catId==-1) {
					continue;
				}

				var key=CategorySelectionPlan.CategoryKey(catId);
				var catName=TurkishText.ToUnicode(cat.Name, collapseWhitespace: true);
				// The indexer overwrites, so a key seen again keeps only the last record written
				// for it.
				catalog[tabKey][key]=new CategorySelectionPlan.CategorySelectionRecord {
					Id=key,
					Name=catName,
					HasParentProvenance=true,
					ParentId=null,
					ParentName=null,
				};

				// Subcategories flatten one level deep under the parent's tab.
				try {
					// Subcategories go into the parent's tab whatever their own type is, with
					// ParentId set to the parent's key. Only one level is read, and their own
					// visibility-control flag is not checked.
					if(cat.SubCategories!=null && !cat.SubCategories.IsEmpty) {
						foreach(Category sub in cat.SubCategories) {
							if(sub==null) {
								continue;
							}
							long subId;
							try { subId=Ids.SignedValue(sub.Id); }
							catch { continue; }
							if(subId==0 || subId==-1) {
								continue;
							}
							var subKey=CategorySelectionPlan.CategoryKey(subId);
							var subName=TurkishText.ToUnicode(sub.Name, collapseWhitespace: true);
							catalog[tabKey][subKey]=new CategorySelectionPlan.CategorySelectionRecord {
								Id=subKey,
								Name=subName,
								HasParentProvenance=true,
								ParentId=key,
								ParentName=catName,
							};
						}
					}
				}
				catch {
					// Defensive: a subcategory iteration failure never drops the
					// parent category from the catalog.
				}
			}
			return catalog;
		}

		/// <summary>
		/// Local catalog group resolver: maps the Revit Category.CategoryType values
		/// plus the import category heuristic to a Remove Categories tab group key.
		/// </summary>
		internal static string ResolveSelectionGroupKey(Category cat) {
			if(cat==null) {
				return null;
			}
			// The name is normalised before IsImportCategory tests its suffixes.
			var catId=Ids.SignedValue(cat.Id);
			var name=TurkishText.ToUnicode(cat.Name, collapseWhitespace: true);

			// The checks run in order: annotation, then analytical, then model, where model splits
			// into import or model. Other types appear only if they look like imports; otherwise
			// null excludes them from catalogs and inventories.
			if(cat.CategoryType==CategoryType.Annotation) {
				return "annotation_categories";
			}
			if(cat.CategoryType==CategoryType.AnalyticalModel) {
				return "analytical_categories";
			}
			if(cat.CategoryType==CategoryType.Model) {
				// Imported CAD categories live under the Model category type with a
				// positive id or a CAD file extension suffix.
				if(IsImportCategory(catId, name)) {
					return "import_categories";
				}
				return "model_categories";
			}
			// Other category types only surface when they look like imports.
			if(IsImportCategory(catId, name)) {
				return "import_categories";
			}
			return null;
		}

		/// <summary>
		/// The higher-level Remove Categories tab label for one category; anything not
		/// annotation, analytical or import is labelled Model.
		/// </summary>
		internal static string ResolveCategoryTabLabel(Category cat) {
			// A null group also falls to the default, so excluded categories are labelled "Model".
			var group=ResolveSelectionGroupKey(cat);
			switch(group) {
				case "annotation_categories": return "Annotation";
				case "analytical_categories": return "Analytical";
				case "import_categories": return "Imports";
				default: return "Model";
			}
		}

		/// <summary>
		/// Any positive id counts as an import. Otherwise the trimmed, lower-cased name is tested,
		/// so "Site Plan.DWG " matches the ".dwg" suffix and returns true.
		/// </summary>
		static bool IsImportCategory(long categoryId, string categoryName) {
			if(categoryId>0) {
				return true;
			}
			var lowerName=(categoryName ?? string.Empty).Trim().ToLowerInvariant();
			return lowerName.EndsWith(".dwg", StringComparison.Ordinal)
				|| lowerName.EndsWith(".dxf", StringComparison.Ordinal)
				|| lowerName.EndsWith(".sat", StringComparison.Ordinal)
				|| lowerName.Contains("imports in families");
		}

		// ---- Diagnostics ---

		/// <summary>
		/// Find every category currently hidden in any of the supplied target views/templates.
		/// </summary>
		public static List<long> CollectHiddenCategoryIdsInTargets(Document doc, IEnumerable<View> targets) {
			// A set merges results across all targets, so a category hidden in any one target
			// appears once.
			var hiddenIds=new HashSet<long>();
			if(doc?.Settings?.Categories==null) {
				return new List<long>();
			}
			var safeTargets=(targets ?? Enumerable.Empty<View>()).Where(v => v!=null && v.IsValidObject).ToList();
			if(safeTargets.Count==0) {
				return new List<long>();
			}
			var candidates=new List<ElementId>();
			// Candidates are every top-level category and its direct subcategories, whether or not
			// they allow visibility control. Failures while reading subcategories are ignored.
			foreach(Category cat in doc.Settings.Categories) {
				if(cat==null) continue;
				candidates.Add(cat.Id);
				try {
					if(cat.SubCategories!=null && !cat.SubCategories.IsEmpty) {
						foreach(Category sub in cat.SubCategories) {
							if(sub!=null) candidates.Add(sub.Id);
						}
					}
				}
				catch {
				}
			}
			// Pairs that cannot be hidden, or whose state cannot be read, count as visible. For
			// example, a category hidden in view A but visible in view B is still returned.
			foreach(var view in safeTargets) {
				foreach(var categoryId in candidates) {
					bool canHide;
					try { canHide=view.CanCategoryBeHidden(categoryId); }
					catch { canHide=false; }
					if(!canHide) continue;
					var isHidden=false;
					try { isHidden=view.GetCategoryHidden(categoryId); }
					catch { isHidden=false; }
					if(isHidden) hiddenIds.Add(Ids.SignedValue(categoryId));
				}
			}
			// Ids are returned in ascending numeric order.
			return hiddenIds.OrderBy(id => id).ToList();
		}

		// ---- Studio helpers (HTML report orchestration + active-view activation) ---

		/// <summary>
		/// Open a project view as the Revit active view from the Category Visibility
		/// Studio. Templates are rejected so the caller never opens a view template.
		/// </summary>
		public static string OpenTargetView(
			Autodesk.Revit.UI.UIDocument uiDoc, long viewId, string lang="tr") {
			// Only "en", trimmed and in any case, selects English; every other value, including
			// null, gives Turkish messages.
			var isEn=string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
			if(uiDoc==null || uiDoc.Document==null) {
				throw new InvalidOperationException("No active UIDocument.");
			}
			// Ids of zero or below are rejected before any lookup.
			if(viewId<=0) {
				throw new ArgumentException(isEn ? "No valid view ID provided." : "Geçerli bir görünüm kimliği belirtilmedi.");
			}
			var view=uiDoc.Document.GetElement(Ids.Create(viewId)) as View;
			if(view==null || !view.IsValidObject) {
				throw new ArgumentException(isEn ? "Target view could not be found in the active document." : "Hedef görünüm aktif dokümanda bulunamadı.");
			}
			if(view.IsTemplate) {
				throw new ArgumentException(
					isEn ? "View Templates cannot be activated as a drawing view; choose a project view."
						: "View Template açılamaz; yalnızca proje görünümleri aktif görünüm olarak açılabilir.");
			}
			// Assigning ActiveView switches the open view in the Revit UI. The returned message
			// falls back to the numeric id when the view has no name.
			uiDoc.ActiveView=view;
			var safeName=TurkishText.ToUnicode(view.Name ?? viewId.ToString(CultureInfo.InvariantCulture), collapseWhitespace: true);
			if(isEn) {
				return $"Activated view '{safeName}' (ID: {viewId}).";
			}
			return $"'{safeName}' görünümü aktif olarak açıldı (ID: {viewId}).";
		}

		// ---- Studio (inventory + HTML render) --------------------

		/// <summary>
		/// Walk the model's category tree and categorise visibility-enabled
		/// categories + candidate targets for the Category Visibility Studio.
		/// Two flat plain-dictionary lists: category rows and target rows.
		/// </summary>
		public static (List<Dictionary<string, object>> Categories, List<Dictionary<string, object>> Targets)
			CollectStudioInventory(Document doc, Action<int, int, string> progress=null, Func<bool> isCancelled=null) {
			var categories=new List<Dictionary<string, object>>();
			var targets=new List<Dictionary<string, object>>();
			if(doc==null) {
				return (categories, targets);
			}

			// The active view is read once and used for every category state label.
			View active=null;
			try { active=doc.ActiveView; }
			catch { active=null; }

			// ===== Category tree (visibility-control-allowed categories) =====
			if(doc.Settings?.Categories!=null) {
				var totalSeen=0;
				foreach(Category cat in doc.Settings.Categories) {
					totalSeen++;
					// Every 25th category checks cancellation and reports progress as min(45, 10 +
					// n/10). At n=250 that is 35; from n=350 on it stays at 45.
					if(totalSeen%25==0) {
						if(isCancelled!=null && isCancelled()) {
							throw new VisibilityCancelled("Category inventory scan was cancelled.");
						}
						progress?.Invoke(Math.Min(45, 10 + (totalSeen/10)), 100, null);
					}
					if(cat==null) {
						continue;
					}
					bool allows;
					// The visibility-control and grouping filters match
					// BuildAvailableSelectionCatalog, so both list the same top-level categories.
					try { allows=cat.get_AllowsVisibilityControl(doc.ActiveView); }
					catch { allows=false; }
					if(!allows) {
						continue;
					}
					var group=ResolveSelectionGroupKey(cat);
					if(group==null) {
						continue;
					}
					var tabLabel=ResolveCategoryTabLabel(cat);
					var tabLower=tabLabel.ToLowerInvariant();
					long catId;
					try { catId=Ids.SignedValue(cat.Id); }
					catch { continue; }
					if(catId==0 || catId==-1) continue;
					var key=CategorySelectionPlan.CategoryKey(catId);
					var catName=TurkishText.ToUnicode(cat.Name, collapseWhitespace: true);

					int subCount=0;
					try {
						if(cat.SubCategories!=null && !cat.SubCategories.IsEmpty) {
							subCount=cat.SubCategories.Size;
						}
					}
					catch { subCount=0; }

					// The state is Visible by default, Unsupported when the active view cannot
					// hide the category, Hidden when it is hidden, and Unknown on an exception.
					// With no active view every row stays Visible.
					string stateLabel="Visible";
					if(active!=null) {
						try {
							if(!active.CanCategoryBeHidden(cat.Id)) stateLabel="Unsupported";
							else if(active.GetCategoryHidden(cat.Id)) stateLabel="Hidden";
						} catch { stateLabel="Unknown"; }
					}

					categories.Add(new Dictionary<string, object>(StringComparer.Ordinal) {
						["category_id"]=key,
						["category_name"]=catName,
						["parent_name"]=tabLabel,
						["category_group"]=tabLower,
						["subcategory_count"]=subCount,
						["active_state"]=stateLabel,
					});

					// Sub-category rows are flattened into the same report (parent label
					// stored alongside so group filtering keeps them in the right tab).
					try {
						// Subcategory rows keep the parent's tab in category_group and carry "Tab
						// › Parent" as parent_name, so tab filtering keeps them with the parent.
						if(cat.SubCategories!=null && !cat.SubCategories.IsEmpty) {
							foreach(Category sub in cat.SubCategories) {
								if(sub==null) continue;
								long subId;
								try { subId=Ids.SignedValue(sub.Id); }
								catch { continue; }
								if(subId==0 || subId==-1) continue;
								var subKey=CategorySelectionPlan.CategoryKey(subId);
								var subName=TurkishText.ToUnicode(sub.Name, collapseWhitespace: true);
								string subState="Visible";
								if(active!=null) {
									try {
										if(!active.CanCategoryBeHidden(sub.Id)) subState="Unsupported";
										else if(active.GetCategoryHidden(sub.Id)) subState="Hidden";
									} catch { subState="Unknown"; }
								}
								categories.Add(new Dictionary<string, object>(StringComparer.Ordinal) {
									["category_id"]=subKey,
									["category_name"]=subName,
									["parent_name"]=$"{tabLabel} › {catName}",
									["category_group"]=tabLower,
									["subcategory_count"]=0,
									["active_state"]=subState,
								});
							}
						}
					}
					catch {
						// Non-fatal: the report shows the top-level category without subs.
					}
				}
			}

			if(isCancelled!=null && isCancelled()) {
				throw new VisibilityCancelled("Category inventory scan was cancelled.");
			}
			// Rows are sorted by folded parent_name and then by folded name, with ordinal
			// comparison on the folded text.
			categories=categories
				.OrderBy(r => TurkishText.TrFold(r["parent_name"]?.ToString()), StringComparer.Ordinal)
				.ThenBy(r => TurkishText.TrFold(r["category_name"]?.ToString()), StringComparer.Ordinal)
				.ToList();

			// ===== Target inventory (project views + every View Template) =====
			var ignoreTypes=new HashSet<ViewType> {
				ViewType.Schedule, ViewType.DrawingSheet, ViewType.Report,
				ViewType.ProjectBrowser, ViewType.Undefined, ViewType.ColumnSchedule, ViewType.SystemBrowser,
				ViewType.PanelSchedule, ViewType.Internal,
			};
			// View scanning moves progress from 50 toward 80 as 50 + round(30 × seen / total),
			// checked every 40 views. For 40 of 200 views that gives 56.
			int progressState=50;
			var allViews=new FilteredElementCollector(doc).OfClass(typeof(View)).ToElements();
			var viewsTotal=Math.Max(1, allViews.Count);
			var viewsSeen=0;
			foreach(var element in allViews) {
				viewsSeen++;
				if(viewsSeen%40==0) {
					if(isCancelled!=null && isCancelled()) throw new VisibilityCancelled("Target view inventory scan was cancelled.");
					progress?.Invoke(progressState + (int)Math.Round(30.0 * viewsSeen / viewsTotal), 100, null);
				}
				var view=element as View;
				if(view==null || !view.IsValidObject) {
					continue;
				}
				try {
					if(ignoreTypes.Contains(view.ViewType)) {
						continue;
					}
				}
				catch {
					continue;
				}
				var name=TurkishText.ToUnicode(view.Name, collapseWhitespace: true);
				// Views whose normalised name is empty are skipped.
				if(string.IsNullOrEmpty(name)) continue;
				var kind=view.IsTemplate ? "View Template" : "View";
				var viewTypeName=view.ViewType.ToString();
				string templateName="-";
				bool templateLocked=false;
				if(!view.IsTemplate) {
					try {
						ElementId tid=view.ViewTemplateId;
						// template_locked is true whenever an assigned template resolves to a
						// view. Which groups it controls is not checked here.
						if(tid!=null && Ids.SignedValue(tid)>0) {
							var tv=doc.GetElement(tid) as View;
							if(tv!=null) {
								templateName=TurkishText.ToUnicode(tv.Name, collapseWhitespace: true);
								templateLocked=true;
							}
						}
					}
					catch {
					}
				}
				targets.Add(new Dictionary<string, object>(StringComparer.Ordinal) {
					["target_id"]=Ids.Text(view.Id),
					["target_name"]=name,
					["kind"]=kind,
					["view_type"]=viewTypeName,
					["template_name"]=templateName,
					["template_locked"]=templateLocked,
				});
			}

			// View Templates first, then project views, each sorted by name.
			targets=targets
				.OrderBy(r => (string.Equals(r["kind"]?.ToString(), "View Template", StringComparison.Ordinal) ? 0 : 1))
				.ThenBy(r => TurkishText.TrFold(r["target_name"]?.ToString()), StringComparer.Ordinal)
				.ToList();

			return (categories, targets);
		}

		/// <summary>
		/// Render the Category Visibility Studio HTML from a precomputed inventory plus
		/// the role-based preset list. Returns a Dictionary with keys
		/// <c>html</c>, <c>output_path</c>, and <c>summary</c>.
		///
		/// <paramref name="lang"/> switches report texts to English for "en";
		/// anything else renders Turkish.
		/// </summary>
		public static Dictionary<string, object> RenderCategoryVisibilityHtmlReport(
			IEnumerable<IDictionary<string, object>> categoryRecords,
			IEnumerable<IDictionary<string, object>> targetRecords,
			string outputPath=null, bool openBrowser=false, string lang="tr") {
			var isEn=string.Equals((lang ?? string.Empty).Trim(), "en", StringComparison.OrdinalIgnoreCase);
			// T returns the English text when isEn is set, and the Turkish text otherwise.
			string T(string tr, string en) { return isEn ? en : tr; }
			string htmlLang=isEn ? "en" : "tr";

			var categories=(categoryRecords ?? Enumerable.Empty<IDictionary<string, object>>()).ToList();
			var targets=(targetRecords ?? Enumerable.Empty<IDictionary<string, object>>()).ToList();
			// The counts and presets come from CategorySelectionPlan; the summary keys read below
			// must be present in what it returns.
			var summary=CategorySelectionPlan.SummarizeCategoryVisibilityMatrix(categories, targets);
			var presets=CategorySelectionPlan.RecommendRoleBasedCategoryVisibilityPresets();

			int catCount=Convert.ToInt32(summary["category_count"], CultureInfo.InvariantCulture);
			int tgtCount=Convert.ToInt32(summary["target_count"], CultureInfo.InvariantCulture);
			int tplCount=Convert.ToInt32(summary["template_target_count"], CultureInfo.InvariantCulture);
			int viewCount=Convert.ToInt32(summary["view_target_count"], CultureInfo.InvariantCulture);
			int menaiTotal=Convert.ToInt32(summary["total_combinations"], CultureInfo.InvariantCulture);

			var execSummary=new List<ExecutiveKpi> {
				new ExecutiveKpi {
					Label=T("Kategoriler", "Categories"),
					Value=catCount.ToString(CultureInfo.InvariantCulture),
					Sub=T("Model, Annotation, Analytical & Imports", "Model, Annotation, Analytical & Imports"),
					Tone="info"
				},
				new ExecutiveKpi {
					Label=T("Hedefler", "Targets"),
					Value=tgtCount.ToString(CultureInfo.InvariantCulture),
					Sub=$"{tplCount} {T("şablon", "templates")} / {viewCount} {T("görünüm", "views")}",
					Tone="good"
				},
				new ExecutiveKpi {
					Label=T("Matris Hücresi", "Combinations"),
					Value=menaiTotal.ToString(CultureInfo.InvariantCulture),
					Sub=T("V/G Matris Hücresi", "V/G Matrix Cells"),
					Tone="info"
				},
				new ExecutiveKpi {
					Label=T("Disiplin Presetleri", "Role V/G Presets"),
					Value=presets.Count.ToString(CultureInfo.InvariantCulture),
					Sub=T("Disiplin Şablonları", "Discipline Templates"),
					Tone="good"
				},
			};

			// Category table rows.
			var categoryRows=categories.Select(c => {
				// Missing fields get defaults: an empty id or name, "Model" for parent_name, and
				// "Visible" for the state.
				string id, name;
				object vid, vname;
				id=TurkishText.ToUnicode(
					c.TryGetValue("category_id", out vid)?vid:string.Empty, collapseWhitespace: true);
				name=TurkishText.ToUnicode(
					c.TryGetValue("category_name", out vname)?vname:string.Empty, collapseWhitespace: true);
				string parentName;
				object pn;
				parentName=TurkishText.ToUnicode(
					c.TryGetValue("parent_name", out pn)?pn:"Model", collapseWhitespace: true);
				string group;
				object g;
				long cid;
				// A row with no category_group is classified from its parent name, its id parsed
				// as a long, and its name; an unparsable id is passed as -1.
				group=c.TryGetValue("category_group", out g) && g!=null
					? TurkishText.ToUnicode(g, collapseWhitespace: true)
					: CategorySelectionPlan.ClassifyCategoryTab(
						parentName, long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out cid)?cid:-1L, name);
				object subs, stat;
				return new Dictionary<string, object>(StringComparer.Ordinal) {
					["element_id"]=id,
					["category_name"]=name,
					["category_group"]=group,
					["parent_name"]=parentName,
					["subcategory_count"]=Convert.ToString(c.TryGetValue("subcategory_count", out subs) && subs!=null?subs:0, CultureInfo.InvariantCulture),
					["active_state"]=TurkishText.ToUnicode(
						c.TryGetValue("active_state", out stat)?stat:"Visible", collapseWhitespace: true),
				};
			}).ToList();

			// Target rows copy only the displayed fields; template_locked from the inventory is
			// not carried into the table.
			var targetRows=targets.Select(t => {
				object tid, tname, kind, vtype, tpname;
				return new Dictionary<string, object>(StringComparer.Ordinal) {
					["element_id"]=TurkishText.ToUnicode(
						t.TryGetValue("target_id", out tid)?tid:string.Empty, collapseWhitespace: true),
					["target_name"]=TurkishText.ToUnicode(
						t.TryGetValue("target_name", out tname)?tname:string.Empty, collapseWhitespace: true),
					["kind"]=TurkishText.ToUnicode(
						t.TryGetValue("kind", out kind)?kind:"View", collapseWhitespace: true),
					["view_type"]=TurkishText.ToUnicode(
						t.TryGetValue("view_type", out vtype)?vtype:"-", collapseWhitespace: true),
					["template_name"]=TurkishText.ToUnicode(
						t.TryGetValue("template_name", out tpname)?tpname:"-", collapseWhitespace: true),
				};
			}).ToList();

			// Preset rows.
			var presetRows=presets.Select(p => new Dictionary<string, object>(StringComparer.Ordinal) {
				["preset_id"]=p.PresetId,
				["title_tr"]=p.TitleTr,
				["categories"]=string.Join(", ", p.CategoriesToHide),
				["rationale_tr"]=p.RationaleTr,
			}).ToList();

			var sections=new List<ExecutiveReportSection>();
			sections.Add(new ExecutiveReportSection {
				Title=T("Model, Annotation, Analytical & Import Kategorileri", "Model, Annotation, Analytical & Import Categories"),
				Subtitle=T("Sekmelerden kategori grubunu daraltabilir, arama yapabilir ve satır işaretleyebilirsiniz.", "Filter by category group tab, search live, and check rows to hide or unhide."),
				Columns=new List<ExecutiveReportColumn> {
					new ExecutiveReportColumn { Key="element_id", Label=T("Kategori ID", "Category ID"), Mono=true },
					new ExecutiveReportColumn { Key="category_name", Label=T("Kategori / Alt Kategori", "Category / Subcategory") },
					new ExecutiveReportColumn { Key="category_group", Label=T("Sekme", "Tab"), Badge=true },
					new ExecutiveReportColumn { Key="parent_name", Label=T("Grup / Üst Kategori", "Group / Parent"), Badge=true },
					new ExecutiveReportColumn { Key="subcategory_count", Label=T("Alt Kategori", "Subcategories"), Mono=true },
					new ExecutiveReportColumn { Key="active_state", Label=T("Aktif Görünüm", "Active View"), Badge=true },
				},
				Rows=categoryRows,
			});
			sections.Add(new ExecutiveReportSection {
				Title=T("Hedef Görünümler & View Template'ler", "Target Views & View Templates"),
				Subtitle=T("Görünürlük değişikliğinin uygulanacağı hedef görünüm ve şablonlar; proje görünümleri doğrudan açılabilir.", "Target views and templates for V/G changes; project views can be opened directly."),
				Columns=new List<ExecutiveReportColumn> {
					new ExecutiveReportColumn { Key="element_id", Label=T("Görünüm / Şablon ID", "View / Template ID"), Mono=true },
					new ExecutiveReportColumn { Key="target_name", Label=T("Görünüm / Şablon Adı", "View / Template Name") },
					new ExecutiveReportColumn { Key="kind", Label=T("Hedef Türü", "Target Type"), Badge=true },
					new ExecutiveReportColumn { Key="view_type", Label=T("Disiplin / Tip", "Discipline / Type") },
					new ExecutiveReportColumn { Key="template_name", Label=T("Atanmış Şablon", "Assigned Template") },
				},
				Rows=targetRows,
			});
			sections.Add(new ExecutiveReportSection {
				Title=T("Disiplin Bazlı V/G Presetleri", "Role-Based V/G Presets"),
				Subtitle=T("Mimari baskı, statik kalıp, MEP koordinasyon ve yangın paftaları için önerilen gizleme setleri.", "Recommended visibility hiding presets for architectural, structural, MEP, and egress deliverables."),
				Columns=new List<ExecutiveReportColumn> {
					new ExecutiveReportColumn { Key="preset_id", Label="Preset ID", Mono=true, Badge=true },
					new ExecutiveReportColumn { Key="title_tr", Label=T("Disiplin Senaryosu", "Discipline Scenario") },
					new ExecutiveReportColumn { Key="categories", Label=T("Gizlenecek Kategoriler", "Categories to Hide"), Mono=true },
					new ExecutiveReportColumn { Key="rationale_tr", Label=T("Teknik Gerekçe", "Technical Rationale") },
				},
				Rows=presetRows,
			});

			// The report is built first, and the gauge card is then spliced into the finished
			// HTML.
			var html=HtmlReportBuilder.BuildExecutiveHtmlReport(
				T("Remove Categories — V/G Görünürlük Stüdyosu", "Remove Categories — V/G Visibility Studio"),
				$"{catCount} {T("Kategori", "Categories")} | {tgtCount} {T("Görünüm & Şablon", "Views & Templates")}",
				execSummary, sections, "VELTAVEX BIM", null);

			var gaugeSvg=CategorySelectionPlan.RenderCategoryVisibilityMatrixGaugeSvg(catCount, tgtCount, htmlLang);
			var gaugeCard=
				"<div class='card prm-rc-gauge-card'><h2>" + PyText.HtmlEscape(
					T("Kategori & Hedef Matrisi Özeti", "Category & Target Matrix Summary"), true) + "</h2>" +
				gaugeSvg + "</div>";
			var anchor="<div class='card'><h2>";
			// The gauge goes in front of the first card heading. If that exact markup is absent,
			// the report is saved without the gauge.
			var insertAt=html.IndexOf(anchor, StringComparison.Ordinal);
			if(insertAt>=0) {
				html=html.Insert(insertAt, gaugeCard);
			}

			// The return value of SaveAndOpenHtmlReport is stored under output_path next to the
			// final HTML and the summary.
			var saved=HtmlReportBuilder.SaveAndOpenHtmlReport(html, "veltavex_remove_categories", outputPath, openBrowser);
			return new Dictionary<string, object>(StringComparer.Ordinal) {
				["html"]=html,
				["output_path"]=saved,
				["summary"]=summary,
			};
		}
	}
}
