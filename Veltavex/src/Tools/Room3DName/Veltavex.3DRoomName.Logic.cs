/*
 * Synchronises one 3D label family instance per Revit room. It finds placed rooms in a chosen
 * scope, matches existing labels to rooms through an extensible-storage field that holds the
 * room's UniqueId, and then creates, updates or deletes label instances to match. SyncRoomLabels
 * builds a list of jobs outside any transaction, and each job carries a JSON snapshot of its room.
 * It rechecks those snapshots before the transaction, inside it, and again just before each job
 * runs, and then checks the committed result. BuildDryRunPlan and BuildPreviewRecords run the same
 * collection and planning without changing the document. Many Revit reads are wrapped in try/catch
 * and fall back to InvalidElementId or empty strings, so read failures show up as ineligibility
 * rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Veltavex.Shared.Core;
using Veltavex.Shared.Reports;
using Veltavex.Shared.Revit;
using Ids = Veltavex.Shared.Revit.Ids;

namespace Veltavex.Tools.Room3DName
{
    /// <summary>
    /// The class keeps no per-call state; its only static data are the schema GUID and the list of
    /// text-size parameter names. The sync, family-load, delete and section-box paths wrap their
    /// changes in Transactions.ExecuteChecked. The public helpers that write to elements
    /// (ApplyCreationContext, WriteOwnerUniqueId) must be called while a transaction is already
    /// open.
    /// </summary>
    public static class Room3DNameService
    {
        //---------------------------------------------------------------
        // Validation and Safe Access Helpers
        // --------------------------------------------------------------
        public static ElementId SafeElementId(Element element)
        {
            // Null input, a null Id and an exception while reading Id all collapse to
            // InvalidElementId. Callers across the class therefore compare against
            // InvalidElementId and never null-check the result.
            if (element == null) return ElementId.InvalidElementId;
            try { return element.Id ?? ElementId.InvalidElementId; }
            catch { return ElementId.InvalidElementId; }
        }

        public static ElementId ActiveDesignOptionId(Document doc)
        {
            if (doc == null) return ElementId.InvalidElementId;
            // InvalidElementId is what every caller treats as "no active design option". It covers
            // a null document and a throwing API call as well as the value the API itself returns.
            try { return DesignOption.GetActiveDesignOptionId(doc) ?? ElementId.InvalidElementId; }
            catch { return ElementId.InvalidElementId; }
        }

        public static ElementId ElementDesignOptionId(Element element)
        {
            if (element == null) return ElementId.InvalidElementId;
            // A main-model element has a null DesignOption, which SafeElementId maps to
            // InvalidElementId. Main-model elements and read failures therefore produce the same
            // value, and option comparisons elsewhere treat them alike.
            try { return SafeElementId(element.DesignOption); }
            catch { return ElementId.InvalidElementId; }
        }

        public static ElementId ElementPhaseId(Element element)
        {
            if (element == null) return ElementId.InvalidElementId;

            try
            {
                // CreatedPhaseId takes precedence. The parameter probes below are reached only
                // when it throws or yields no valid id.
                ElementId createdPhaseId = element.CreatedPhaseId;
                if (createdPhaseId != null && createdPhaseId != ElementId.InvalidElementId)
                    return createdPhaseId;
            }
            catch
            {
            }

            // The array order sets the precedence of the two numeric built-in parameter ids. The
            // second id is also the one GetRoomContext reads from rooms, and the first is the one
            // ApplyCreationContext writes as a fallback.
            var candidateIds = new[]
            {
                (BuiltInParameter)(-1012100L),
                (BuiltInParameter)(-1012113L)
            };

            foreach (var paramId in candidateIds)
            {
                // Each probe has its own try, so a parameter that throws does not stop the next
                // candidate from being tried.
                try
                {
                    Parameter param = element.get_Parameter(paramId);
                    if (param != null && param.HasValue)
                    {
                        ElementId id = param.AsElementId();
                        if (id != null && id != ElementId.InvalidElementId)
                            return id;
                    }
                }
                catch { }
            }

            return ElementId.InvalidElementId;
        }
             


        //--------------------------------------------------------------
        // Context Phase / Design Option Extraction

        public static RoomContextInfo GetRoomContext(Document doc, Element room)
        {
            // A room's phase comes only from the single built-in parameter id below, not from
            // CreatedPhaseId. Any failure leaves InvalidElementId, which CheckCreationEligibility
            // later treats as "no phase" and rejects.
            ElementId roomPhaseId = ElementId.InvalidElementId;
            try
            {
                Parameter param = room.get_Parameter((BuiltInParameter)(-1012113L));
                if (param != null && param.HasValue)
                {
                    roomPhaseId = param.AsElementId() ?? ElementId.InvalidElementId;
                }
            }
            catch
            {
                roomPhaseId = ElementId.InvalidElementId;
            }

            // A phase id that no longer resolves to an element in the document is discarded.
            // Without this, a dangling id would pass the "has phase" checks and then fail later in
            // GetPhaseStatus or in the phase assignment.
            if (roomPhaseId != ElementId.InvalidElementId)
            {
                try
                {
                    if (doc.GetElement(roomPhaseId) == null)
                        roomPhaseId = ElementId.InvalidElementId;
                }
                catch
                {
                    roomPhaseId = ElementId.InvalidElementId;
                }
            }

            // These three ids form the context that every eligibility check and every post-commit
            // verification compares against. ActiveOptionId is copied in once, so later
            // comparisons use the option that was active when the context was captured.
            return new RoomContextInfo
            {
                RoomPhaseId = roomPhaseId,
                RoomOptionId = ElementDesignOptionId(room),
                ActiveOptionId = ActiveDesignOptionId(doc)
            };
        }

        /// <summary>
        /// Checks if an element can be safely modified in the current session/working share (non-workshared or checked out).
        /// </summary>
        public static bool IsElementEditable(Document doc, ElementId elementId)
        {
            if (doc == null || elementId == null || elementId == ElementId.InvalidElementId)
                return false;

            bool isWorkshared = false;
            try
            {
                isWorkshared = doc.IsWorkshared;
            }
            catch
            {
                isWorkshared = false;
            }

            // A document that is not workshared counts as editable for any valid id. Checkout
            // checks apply only to workshared documents.
            if (!isWorkshared)
                return true;

            // Only two states block editing: an element owned by another user, and an element
            // deleted in central. Any other checkout or update status, including "not owned",
            // counts as editable. An exception from either worksharing call counts as not
            // editable.
            try
            {
                if (WorksharingUtils.GetCheckoutStatus(doc, elementId) == CheckoutStatus.OwnedByOtherUser)
                    return false;

                if (WorksharingUtils.GetModelUpdatesStatus(doc, elementId) == ModelUpdatesStatus.DeletedInCentral)
                    return false;
            }
            catch
            {
                return false;
            }

            return true;
        }

        public static (bool eligible, string reason) CheckCandidateEligibility(Document doc, Element candidate, RoomContextInfo context)
        {
            // Eligibility is decided in two stages. Hard gates come first: the element exists and
            // is valid, it is not in a group or assembly, it is not pinned, its design option
            // matches the active one, it is editable, and the context has a phase. After that,
            // Room3DNameMath.ClassifyCandidateEligibility decides from the phase status and the
            // option ids. Only Item1 (eligible) and Item3 (reason) of its result are returned.
            ElementId instanceId = SafeElementId(candidate);
            bool exists = false;
            if (candidate != null && instanceId != ElementId.InvalidElementId)
            {
                try
                {
                    exists = candidate.IsValidObject && doc.GetElement(instanceId) != null;
                }
                catch
                {
                    exists = false;
                }
            }

            bool isGroup = false;
            bool isAssembly = false;
            bool isPinned = false;
            // The group, assembly and pin reads run only for an element that exists, and each has
            // its own try. A read that throws leaves its flag false, so that one property does not
            // block the element.
            if (exists && candidate != null)
            {
                try
                {
                    ElementId g = candidate.GroupId;
                    isGroup = g != null && g != ElementId.InvalidElementId;
                }
                catch { }
                try
                {
                    ElementId a = candidate.AssemblyInstanceId;
                    isAssembly = a != null && a != ElementId.InvalidElementId;
                }
                catch { }
                try
                {
                    isPinned = candidate.Pinned;
                }
                catch { }
            }

            ElementId optionId = ElementDesignOptionId(candidate);

            // A mismatch can only arise while a design option is active. For example, with active
            // option 5, a label in the main model (Invalid) or in option 7 counts as not
            // modifiable. With no active option, nothing is blocked here, even for a label that
            // sits inside an option.
            bool optionNotModifiable = context.ActiveOptionId != ElementId.InvalidElementId && optionId != context.ActiveOptionId;
            bool editable = exists && IsElementEditable(doc, instanceId);
            bool hasRoomPhase = context.RoomPhaseId != ElementId.InvalidElementId;

            // Every hard-gate failure returns the same fixed sentence rather than a reason code.
            // Reason codes such as "pinned_label", which PlanManagedLabels looks for, can only
            // come from the classifier below.
            if (exists == false || isGroup == true || isAssembly == true || isPinned == true || optionNotModifiable == true || editable == false || hasRoomPhase == false)
            {
                return (false, "Label is unavailable or not editable in the room context.");
            }

            // The phase status is taken relative to the context's room phase and passed as its
            // enum name. Option ids are passed as signed numbers, with -1 as the SignedOr fallback
            // for ids that have no usable value.
            var classification = Room3DNameMath.ClassifyCandidateEligibility(
                candidate.GetPhaseStatus(context.RoomPhaseId).ToString(),
                context.RoomOptionId.SignedOr(-1L),
                optionId.SignedOr(-1L));

            return (classification.Item1, classification.Item3);
        }

        public static (bool eligible, string reason) CheckCreationEligibility(Document doc, Element room, RoomContextInfo context)
        {
            // Creation eligibility gates on the room itself: it must be editable and have a
            // resolved phase. The classifier then weighs the document's read-only flag against the
            // room's design option and the active one.
            ElementId instanceId = SafeElementId(room);
            bool editable = IsElementEditable(doc, instanceId);

            bool hasRoomPhase = context.RoomPhaseId != ElementId.InvalidElementId;

            if (editable == false || hasRoomPhase == false)
            {
                return (false, "Room is unavailable or not editable.");
            }

            var classification = Room3DNameMath.ClassifyCreationEligibility(
                doc.IsReadOnly,
                context.RoomOptionId.SignedOr(-1L),
                context.ActiveOptionId.SignedOr(-1L));

            return (classification.Item1, classification.Item3);
        }

        private static bool ActiveOptionMismatch(bool hasActiveOption, bool hasRoomOption, bool optionMismatch)
        {
            return !optionMismatch;
        }

        public static void ApplyCreationContext(Document doc, Element instance, RoomContextInfo context)
        {
            // A design option mismatch is fatal; the method never tries to move the instance into
            // another option. The new instance takes the option that was active when it was
            // created, so callers rely on the room-versus-active-option match that the creation
            // eligibility checks.
            if (ElementDesignOptionId(instance) != context.RoomOptionId)
                throw new InvalidOperationException("Created element design option does not match source room.");

            ElementId phaseId = context.RoomPhaseId;
            if (phaseId == ElementId.InvalidElementId)
                throw new InvalidOperationException("Source room phase is missing.");

            // Phase alignment proceeds in stages. First the CreatedPhaseId setter is tried and the
            // result re-read through ElementPhaseId, which catches a setter that does not take
            // effect. Failing that, the first built-in phase parameter id from ElementPhaseId is
            // written directly. A final comparison then throws if neither route produced the
            // room's phase.
            if (ElementPhaseId(instance) != phaseId)
            {
                bool success = false;
                try
                {
                    instance.CreatedPhaseId = phaseId;
                    success = (ElementPhaseId(instance) == phaseId);
                }
                catch
                {
                    success = false;
                }

                if (!success)
                {
                    Parameter param = null;
                    try
                    {
                        param = instance.get_Parameter((BuiltInParameter)(-1012100L));
                    }
                    catch { }

                    // A missing or read-only fallback parameter cannot be written, so the method
                    // throws rather than leave the instance in a phase other than the room's.
                    if (param == null || param.IsReadOnly)
                        throw new InvalidOperationException("Created element phase cannot be aligned to source room.");
                    param.Set(phaseId);
                }

                if (ElementPhaseId(instance) != phaseId)
                    throw new InvalidOperationException("Created element phase does not match source room.");
            }
        }

        // --------------------------------------------------------------
        // Robust Family Asset Resolver
        // --------------------------------------------------------------
        public static string ResolveDefaultFamilyAssetPath()
        {
            // Lookup order is as follows: a Tools/Room3DName folder beside the assembly, the
            // assembly folder itself, the same subfolder under UserConfig.ExtensionRoot, then a
            // pushbutton folder under that root. The first file that exists wins. Next, a matching
            // embedded resource is extracted to a temp folder. Otherwise the first candidate path,
            // or the bare file name, is returned even though no such file exists, and
            // ValidateFamilyAssetCompatible then throws "not found" for it.
            string fileName = "3B-Oda Etiketi.rfa";

            var candidatePaths = new List<string>();

            // 1. Assembly Location Based Fallbacks
            try
            {
                // Assembly.Location can be an empty string, in which case GetDirectoryName yields
                // null or empty. The guard then skips the two assembly-relative candidates instead
                // of combining paths onto an empty root.
                string asmFolder = System.IO.Path.GetDirectoryName(typeof(Room3DNameService).Assembly.Location) ?? string.Empty;
                if (!string.IsNullOrEmpty(asmFolder))
                {
                    candidatePaths.Add(System.IO.Path.Combine(asmFolder, "Tools", "Room3DName", fileName));
                    candidatePaths.Add(System.IO.Path.Combine(asmFolder, fileName));
                }
            }
            catch { }

            // 2. Veltavex Extension Root Based Fallbacks
            try
            {
                string root = UserConfig.ExtensionRoot();
                if (!string.IsNullOrEmpty(root))
                {
                    candidatePaths.Add(System.IO.Path.Combine(root, "Tools", "Room3DName", fileName));
                    candidatePaths.Add(System.IO.Path.Combine(root, "Solve Veltavex.tab", "Room.panel", "3D Room Name.pushbutton", fileName));
                }
            }
            catch { }

            // 3. Check candidate disk paths
            foreach (var path in candidatePaths)
            {
                if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
                    return path;
            }

            // 4. Standalone Embedded Assembly Resource Extraction Fallback (.NET 8)
            try
            {
                var asm = typeof(Room3DNameService).Assembly;
                // Manifest resource names carry a namespace prefix, so candidates are matched by a
                // case-insensitive suffix. An underscore spelling of the file name is also
                // accepted.
                var resourceName = asm.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase) || 
                                        n.EndsWith("3B-Oda Etiketi.rfa", StringComparison.OrdinalIgnoreCase) ||
                                        n.EndsWith("3B_Oda_Etiketi.rfa", StringComparison.OrdinalIgnoreCase));

                if (resourceName != null)
                {
                    string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Veltavex_Assets");
                    System.IO.Directory.CreateDirectory(tempDir);
                    string tempPath = System.IO.Path.Combine(tempDir, fileName);

                    // An extracted copy that already exists in the temp folder is reused as it is;
                    // its contents are not compared with the embedded resource.
                    if (!System.IO.File.Exists(tempPath))
                    {
                        using var stream = asm.GetManifestResourceStream(resourceName);
                        if (stream != null)
                        {
                            // FileShare.Read lets other readers open the file while it is being
                            // written.
                            using var fileStream = new System.IO.FileStream(tempPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read);
                            stream.CopyTo(fileStream);
                        }
                    }

                    if (System.IO.File.Exists(tempPath))
                        return tempPath;
                }
            }
            catch { }

            // 5. Fallback to returning the first candidate / plain name
            return candidatePaths.FirstOrDefault() ?? fileName;
        }

        public static void ValidateFamilyAssetCompatible(Document doc, string familyPath)
        {
            // A missing or blank path throws at once, and the message includes the path. This is
            // how an unresolved result from ResolveDefaultFamilyAssetPath gets reported.
            if (string.IsNullOrWhiteSpace(familyPath) || !System.IO.File.Exists(familyPath))
                throw new InvalidOperationException("Family file was not found:\n" + familyPath);

            int currentMajorVersion = 0;
            try
            {
                string vStr = doc.Application?.VersionNumber ?? string.Empty;
                // If VersionNumber does not parse (for example an empty string), TryParse leaves
                // currentMajorVersion at 0. The guard below then skips the format check altogether
                // instead of failing.
                int.TryParse(vStr.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out currentMajorVersion);
            }
            catch
            {
                currentMajorVersion = 0;
            }

            if (currentMajorVersion <= 0)
                return;

            string format = null;

            // Extract BasicFileInfo using native Revit API property
            try
            {
                // BasicFileInfo.Extract reads the file's header information without opening the
                // family. Any failure is rethrown with just the file name, so the caller sees
                // which asset could not be inspected.
                var info = BasicFileInfo.Extract(familyPath);
                if (info != null)
                {
                    format = info.Format;
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Family asset '{System.IO.Path.GetFileName(familyPath)}' could not be inspected: {ex.Message}");
            }

            // The host version and the file's Format string go to ValidateAssetFormatYear, which
            // decides whether the asset can be loaded. A null format is passed through when
            // Extract returned nothing.
            Room3DNameMath.ValidateAssetFormatYear(currentMajorVersion.ToString(System.Globalization.CultureInfo.InvariantCulture), format);
        }

        /// <summary>
        /// Finds the best available FamilySymbol in the project. 
        /// Selection is stabilized by ascending ElementId.
        /// </summary>
        public static FamilySymbol FindSymbol(Document doc)
        {
            return FindSymbol(doc, null);
        }

        public static FamilySymbol FindSymbol(Document doc, ElementId preferredSymbolId)
        {
            // 1. Try preferred symbol explicitly
            if (preferredSymbolId != null && preferredSymbolId != ElementId.InvalidElementId)
            {
                var pref = doc.GetElement(preferredSymbolId) as FamilySymbol;
                // A preferred id is accepted only when it resolves to a valid FamilySymbol in the
                // same numeric category that the collector below filters on. Any other id is
                // silently ignored, and the lookup falls back to the family-name search rather
                // than failing.
                if (pref != null && pref.IsValidObject && pref.Category != null && pref.Category.Id.SignedValue() == -2000151L)
                {
                    return pref;
                }
            }

            // 2. Primary candidate: Family Name "3B-Oda Etiketi"
            var candidates = new List<FamilySymbol>();
            var collector = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol))
                .OfCategory((BuiltInCategory)(-2000151L));

            foreach (var elem in collector)
            {
                var fs = elem as FamilySymbol;
                if (fs == null) continue;
                string fName = GetSymbolFamilyName(fs);
                // Matching uses ordinal comparison against the name produced by
                // GetSymbolFamilyName, which converts it through TurkishText.ToUnicode. The
                // literal here must therefore equal the converted form.
                if (string.Equals(fName, "3B-Oda Etiketi", StringComparison.Ordinal))
                {
                    candidates.Add(fs);
                }
            }

            if (candidates.Count == 0) return null;
            // When the family has several types, the lowest element id wins, so the choice does
            // not depend on collector order. For example, matching ids 812 and 455 return the type
            // with id 455.
            return candidates.OrderBy(s => s.Id.Value()).First();
        }

        /// <summary>
        /// Returns the types offered for selection. Every type of the primary family is kept. A
        /// type from any other family in the category is kept only if it exposes at least one
        /// string parameter named Room Name, Room Number or Room Area. The result is ordered
        /// primary types first, then label case-insensitively, then numeric id; the numeric id
        /// serves only as the final tie-breaker and is then dropped.
        /// </summary>
        public static List<(string id, string label, bool isPrimary)> CollectCompatibleLabelSymbols(Document doc)
        {
            var candidates = new List<(string id, string label, bool isPrimary, long val)>();

            using (var collector = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol))
                .OfCategory((BuiltInCategory)(-2000151L)))
            {
                foreach (var elem in collector)
                {
                    var fs = elem as FamilySymbol;
                    if (fs == null || !fs.IsValidObject) continue;

                    string fName = GetSymbolFamilyName(fs);
                    bool isPrimary = string.Equals(fName, "3B-Oda Etiketi", StringComparison.Ordinal);

                    // Optional validation for custom types
                    bool hasSchedulableParams = HasTextParam(fs, "Room Name") || HasTextParam(fs, "Room Number") || HasTextParam(fs, "Room Area");
                    if (!isPrimary && !hasSchedulableParams)
                        continue;

                    string typeName = TurkishText.ToUnicode(fs.Name ?? string.Empty, true);
                    // The label reads "Family :: Type". An empty type name falls back to the
                    // family name alone, so two such entries from one family can share a label and
                    // then sort by id.
                    string label = string.IsNullOrEmpty(typeName) ? fName : fName + " :: " + typeName;
                    candidates.Add((fs.Id.Text(), label, isPrimary, fs.Id.Value()));
                }
            }

            return candidates
                .OrderByDescending(x => x.isPrimary)
                .ThenBy(x => x.label, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.val)
                .Select(x => (x.id, x.label, x.isPrimary))
                .ToList();
        }

        /// <summary>
        /// Only string storage counts, and a lookup that throws counts as absent.
        /// </summary>
        private static bool HasTextParam(Element elem, string paramName)
        {
            try
            {
                Parameter p = elem.LookupParameter(paramName);
                return p != null && p.StorageType == StorageType.String;
            }
            catch
            {
                return false;
            }
        }

        public static FamilySymbol EnsureSymbol(Document doc, string familyPath)
        {
            return EnsureSymbol(doc, familyPath, null);
        }

        /// <summary>
        /// Ensures the family is loaded and active before placement.
        /// </summary>
        public static FamilySymbol EnsureSymbol(Document doc, string familyPath, ElementId preferredSymbolId)
        {
            // Looking up first avoids reloading a family that is already present. After
            // LoadFamily, the out Family is not used; the symbol is found again through
            // FindSymbol, so the preferred-id and family-name rules still apply. LoadFamily
            // changes the document, so this method must run inside an open transaction.
            var symbol = FindSymbol(doc, preferredSymbolId);
            if (symbol != null) return symbol;

            ValidateFamilyAssetCompatible(doc, familyPath);

            Family loadedFamily;
            if (!doc.LoadFamily(familyPath, out loadedFamily))
                throw new InvalidOperationException("Revit could not load the family file:\n" + familyPath);

            symbol = FindSymbol(doc, preferredSymbolId);
            if (symbol == null)
                throw new InvalidOperationException("Family '3B-Oda Etiketi' was loaded, but no usable symbol was found.");

            return symbol;
        }

        public static (string id, string label, bool wasPlacedeholder) LoadBundledFamily(Document doc, string familyPath = null)
        {
            // First check if found
            var sym = FindSymbol(doc, null);
            // When a symbol is already present nothing is loaded, and the third tuple item is
            // true. After a fresh load the third item is false. Unlike
            // CollectCompatibleLabelSymbols, the label here always includes the " :: " separator,
            // even when the type name is empty.
            if (sym != null)
            {
                string label = GetSymbolFamilyName(sym) + " :: " + TurkishText.ToUnicode(sym.Name ?? string.Empty, true);
                return (sym.Id.Text(), label, true);
            }

            // The path is validated before the transaction opens. A missing or incompatible file
            // therefore throws without starting a transaction.
            string resolvedPath = !string.IsNullOrWhiteSpace(familyPath) ? familyPath : ResolveDefaultFamilyAssetPath();
            ValidateFamilyAssetCompatible(doc, resolvedPath);

            FamilySymbol loadedSymbol = null;
            Transactions.ExecuteChecked(doc, "3D Room Name - Load Family", () =>
            {
                loadedSymbol = EnsureSymbol(doc, resolvedPath, null);
                // A freshly loaded type may be inactive. Activate followed by Regenerate makes it
                // placeable before anything tries to create instances of it.
                if (!loadedSymbol.IsActive)
                {
                    loadedSymbol.Activate();
                    doc.Regenerate();
                }
            });

            // The null check covers the case where ExecuteChecked returned without the callback
            // having assigned a symbol.
            if (loadedSymbol == null) throw new InvalidOperationException("Failed to load bundled 3B-Oda Etiketi.rfa family.");

            string finalLabel = GetSymbolFamilyName(loadedSymbol) + " :: " + TurkishText.ToUnicode(loadedSymbol.Name ?? string.Empty, true);
            return (loadedSymbol.Id.Text(), finalLabel, false);
        }

        // --------------------------------------------------------------
        // Schema and Room Ownership Management
        // --------------------------------------------------------------
        private static readonly Guid SchemaGuidValue = new Guid("b4422086-9db3-47ef-85e3-d77915b24135");

        public static Schema GetRoomLabelSchema(bool createIfMissing = false)
        {
            // The schema is created only on request. Read paths pass false and get null in a
            // project where no label has ever been linked, and they treat that as "nothing is
            // owned".
            Schema schema = Schema.Lookup(SchemaGuidValue);
            if (schema == null && createIfMissing)
            {
                var builder = new SchemaBuilder(SchemaGuidValue);
                builder.SetSchemaName("VeltavexRoomLabelV1");
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField("RoomUniqueId", typeof(string));
                schema = builder.Finish();
            }

            // Any schema already registered under this GUID must expose a string RoomUniqueId
            // field. If it does not, every caller, including read-only ones, throws here instead
            // of reading a field of the wrong type.
            if (schema != null)
            {
                var field = schema.GetField("RoomUniqueId");
                if (field == null || field.ValueType != typeof(string))
                {
                    throw new InvalidOperationException(
                        $"Extensible storage schema '{"VeltavexRoomLabelV1"}' does not match expectedRoomUniqueId definition.");
                }
            }

            return schema;
        }

        public static string ReadOwnerUniqueId(Element instance, Schema schema = null)
        {
            // An empty string means "unowned" to every caller. A null instance, a missing schema,
            // a missing field and a missing or invalid entity all produce it, and stored values
            // are trimmed.
            if (instance == null) return string.Empty;
            Schema rlSchema = schema ?? GetRoomLabelSchema();
            if (rlSchema == null) return string.Empty;

            var field = rlSchema.GetField("RoomUniqueId");
            if (field == null) return string.Empty;

            var entity = instance.GetEntity(rlSchema);
            if (entity == null || !entity.IsValid()) return string.Empty;

            return (entity.Get<string>(field) ?? string.Empty).Trim();
        }

        public static void WriteOwnerUniqueId(Element instance, string roomUniqueId)
        {
            // The schema is created if it does not exist yet. A new entity holding only the room
            // UniqueId replaces any entity of this schema already on the instance. A null id is
            // stored as empty, which ReadOwnerUniqueId later reports as unowned. This call must
            // run inside a transaction.
            Schema rlSchema = GetRoomLabelSchema(true);
            var field = rlSchema.GetField("RoomUniqueId");
            var entity = new Entity(rlSchema);
            entity.Set(field, roomUniqueId ?? string.Empty);
            instance.SetEntity(entity);
        }

        public static List<Level> CollectLevels(Document doc)
        {
            var collector = new FilteredElementCollector(doc).OfClass(typeof(Level));
            // Levels are ordered by Elevation, then by converted name ordinally, then by id. Two
            // levels at the same height therefore get a stable, repeatable order.
            return collector.Cast<Level>()
                .OrderBy(lv => lv.Elevation)
                .ThenBy(lv => TurkishText.ToUnicode(lv.Name, true), StringComparer.Ordinal)
                .ThenBy(lv => lv.Id.Value())
                .ToList();
        }

        public static Dictionary<string, Room> AllRoomsByUniqueId(Document doc)
        {
            // Only placed rooms are included, keyed ordinally by UniqueId. PlanManagedLabels uses
            // this map to decide whether a label's owner still exists. A label whose room is
            // unplaced or deleted is absent from it and becomes a stray that may be deleted as an
            // orphan.
            var result = new Dictionary<string, Room>(StringComparer.Ordinal);
            var roomColl = new FilteredElementCollector(doc)
                .OfCategory((BuiltInCategory)(-2000160L))
                .WhereElementIsNotElementType();
            foreach (Element e in roomColl)
            {
                if (e is Room r && IsPlacedRoom(doc, r))
                {
                    result[r.UniqueId] = r;
                }
            }
            return result;
        }

        public static RoomCollectionResult CollectPlacedRooms(
            Document doc,
            string scopeMode = "all_rooms",
            IEnumerable<ElementId> selectedIds = null,
            IEnumerable<ElementId> levelIds = null,
            Func<bool> isCancelledCallback = null)
        {
            var result = new RoomCollectionResult();
            var roomElements = new List<Element>();

            // Scope strings are compared case-insensitively. "selected_rooms" uses selectedIds,
            // "by_level" uses levelIds, and any other value, including an unknown one, falls
            // through to all rooms.
            if (string.Equals(scopeMode, "selected_rooms", StringComparison.OrdinalIgnoreCase))
            {
                var seen = new HashSet<long>();
                if (selectedIds != null)
                {
                    foreach (var id in selectedIds)
                    {
                        if (isCancelledCallback != null && isCancelledCallback())
                            throw new RoomLabelCancelledError("Operation cancelled by user.");

                        // Invalid ids are skipped. Duplicate ids are dropped by numeric value
                        // through the seen set, so each room is considered once even if it was
                        // selected twice.
                        if (id == null || id == ElementId.InvalidElementId) continue;
                        long val = id.Value();
                        if (!seen.Add(val)) continue;

                        Element e = doc.GetElement(id);
                        if (e != null && IsRoomElement(e))
                            roomElements.Add(e);
                    }
                }
            }
            else if (string.Equals(scopeMode, "by_level", StringComparison.OrdinalIgnoreCase))
            {
                // With a null or empty levelIds, the set stays empty and the by_level scope yields
                // no rooms rather than all of them.
                var levelVals = new HashSet<long>();
                if (levelIds != null)
                {
                    foreach (var id in levelIds)
                    {
                        if (id != null && id != ElementId.InvalidElementId)
                            levelVals.Add(id.Value());
                    }
                }

                var coll = new FilteredElementCollector(doc)
                    .OfCategory((BuiltInCategory)(-2000160L))
                    .WhereElementIsNotElementType();
                foreach (Element e in coll)
                {
                    if (isCancelledCallback != null && isCancelledCallback())
                        throw new RoomLabelCancelledError("Operation cancelled by user.");

                    if (e.LevelId != null && e.LevelId != ElementId.InvalidElementId && 
                        levelVals.Contains(e.LevelId.SignedValue()))
                    {
                        roomElements.Add(e);
                    }
                }
            }
            else
            {
                // all_rooms
                var allColl = new FilteredElementCollector(doc)
                    .OfCategory((BuiltInCategory)(-2000160L))
                    .WhereElementIsNotElementType();
                roomElements.AddRange(allColl);
            }

            // Filter and sort
            foreach (var el in roomElements)
            {
                if (isCancelledCallback != null && isCancelledCallback())
                    throw new RoomLabelCancelledError("Operation cancelled by user.");

                // Category members that are not Room instances are dropped without incrementing
                // any skip counter. Each Room must then pass, in order, the placement check, a
                // trial target-point computation and creation eligibility. Each failure increments
                // a different counter.
                if (el is Room room)
                {
                    if (!IsPlacedRoom(doc, room))
                    {
                        result.SkippedUnplacedRooms++;
                        continue;
                    }

                    // Validate location point
                    try
                    {
                        // The trial call uses zero offset and interior_point placement only to
                        // prove that a target point can be computed. Its result is discarded, and
                        // any exception counts the room as invalid.
                        ComputeTargetPoint(doc, room, 0.0, "interior_point");
                    }
                    catch
                    {
                        result.SkippedInvalidRooms++;
                        continue;
                    }

                    // Validate context
                    RoomContextInfo ctx = GetRoomContext(doc, room);
                    var eligibility = CheckCreationEligibility(doc, room, ctx);
                    if (!eligibility.eligible)
                    {
                        // Only the reason "uneditable_room" is counted as an unavailable room.
                        // Every other ineligibility reason counts as a context skip.
                        if (eligibility.reason == "uneditable_room")
                            result.SkippedUnavailableRooms++;
                        else
                            result.SkippedContextRooms++;
                        continue;
                    }

                    result.Rooms.Add(room);
                }
            }

            // The final sort by id makes job order, progress numbering and report rows independent
            // of selection or collector order.
            result.Rooms = result.Rooms.OrderBy(r => r.Id.Value()).ToList();
            return result;
        }

        public static RoomLabelSyncSummary SyncRoomLabels(
            Document doc,
            string familyPath = null,
            double zOffsetMm = 0.0,
            string scopeMode = "all_rooms",
            IEnumerable<ElementId> selectedIds = null,
            IEnumerable<ElementId> levelIds = null,
            Action<int, int, string> progressCallback = null,
            Func<bool> isCancelledCallback = null,
            bool includeNumber = true,
            bool includeArea = true,
            bool updateExisting = true,
            bool deleteOrphans = false,
            bool includeName = true,
            bool includeVolume = false,
            bool includeDepartment = false,
            string placementMode = "interior_point",
            string textCase = "preserve",
            double textSizeMm = 0.0,
            double rotationDeg = 0.0,
            ElementId preferredSymbolId = null)
        {
            // The family path is resolved now, but loading waits until inside the transaction,
            // through EnsureSymbol, and happens only when there are jobs. An orphan-only run never
            // loads the family.
            string resolvedFamilyPath = !string.IsNullOrWhiteSpace(familyPath) ? familyPath : ResolveDefaultFamilyAssetPath();

            // Any placement mode other than "centroid" becomes "interior_point". Rotation is
            // normalised by Room3DNameMath and converted to radians; for example, 90 becomes about
            // 1.5708.
            string normalizedPlacementMode = string.Equals(placementMode, "centroid", StringComparison.OrdinalIgnoreCase) ? "centroid" : "interior_point";
            double normalizedRotationDeg = Room3DNameMath.NormalizeRotationDegrees(rotationDeg);
            double targetRotationRad = normalizedRotationDeg * (Math.PI / 180.0);

            // This lookup never loads a family and may return null in a project that has no label
            // type yet. It is used here only as a parameter probe for BuildLabelValues.
            FamilySymbol defaultSymbol = FindSymbol(doc, preferredSymbolId);

            // 1. Collect rooms and existing labels
            RoomCollectionResult roomCollection = CollectPlacedRooms(doc, scopeMode, selectedIds, levelIds, isCancelledCallback);
            var targetRooms = roomCollection.Rooms;
            // Each target room is written into the UniqueId map. VerifySource later re-reads every
            // room in this map, so it must contain the targets and all other rooms that already
            // own labels.
            var allRoomsByUid = AllRoomsByUniqueId(doc);
            foreach (var room in targetRooms)
            {
                allRoomsByUid[room.UniqueId] = room;
            }

            Schema rlSchema = GetRoomLabelSchema();
            List<FamilyInstance> labelInstances = CollectExistingLabels(doc, rlSchema);

            // Planning can throw RoomLabelReviewError, for unowned or duplicate labels or for an
            // existing label that needs manual review. It does so before any job is built or any
            // transaction is opened.
            var plannedLabels = PlanManagedLabels(doc, targetRooms, allRoomsByUid, labelInstances, scopeMode, deleteOrphans);

            // 2. Build jobs prior to opening ExecuteChecked to snapshot state and verify context before mutation
            var jobs = new List<LabelSyncJob>();
            foreach (var room in targetRooms)
            {
                if (isCancelledCallback != null && isCancelledCallback())
                    throw new RoomLabelCancelledError("Operation cancelled by user.");

                string roomUid = room.UniqueId;
                Level level = doc.GetElement(room.LevelId) as Level ?? throw new InvalidOperationException("Room has no valid level.");
                XYZ targetPoint = ComputeTargetPoint(doc, room, zOffsetMm, normalizedPlacementMode);

                FamilyInstance existing = null;
                plannedLabels.ExistingByRoomUid.TryGetValue(roomUid, out existing);

                // With an explicit preferred type, the probe is the type about to be applied, so
                // the writability of Room Volume and Department is judged on that type. Otherwise
                // the existing label is probed first and the default type second. The probe result
                // decides whether volume and department values are produced.
                Element preferredProbe;
                if (preferredSymbolId != null && preferredSymbolId != ElementId.InvalidElementId) {
                    preferredProbe = (Element)defaultSymbol ?? existing;
                } else {
                    preferredProbe = (Element)existing ?? defaultSymbol;
                }

                var valuesDict = BuildLabelValues(
                    doc,
                    room,
                    includeName,
                    includeNumber,
                    includeArea,
                    includeVolume,
                    includeDepartment,
                    textCase,
                    preferredProbe);

                // Volume and department are computed for the report record whatever the include
                // flags are, separately from the label values.
                string volumeDisplay = FormatRoomVolume(doc, room);
                string department = GetRoomDepartment(room);
                RoomContextInfo ctx = GetRoomContext(doc, room);

                if (existing != null)
                {
                    // Every change test is gated on updateExisting; when it is false the action is
                    // always "unchanged". A type change forces needsWrite, so the parameters are
                    // rewritten after ChangeTypeId. NeedsParamUpdate throws if the label lacks a
                    // writable text parameter for any value key, which aborts the sync before the
                    // transaction.
                    bool needsSymbolChange = updateExisting && 
                                             preferredSymbolId != null && 
                                             preferredSymbolId != ElementId.InvalidElementId && 
                                             existing.GetTypeId().SignedValue() != preferredSymbolId.Value();
                    bool needsMove = updateExisting && NeedsMove(existing, targetPoint);
                    bool needsRotate = updateExisting && NeedsRotate(existing, targetRotationRad);
                    bool needsTextSizeUpdate = updateExisting && textSizeMm > 0 && NeedsTextSizeUpdate(existing, textSizeMm);
                    bool needsWrite = updateExisting && (needsSymbolChange || NeedsParamUpdate(existing, valuesDict, roomUid));
                    string action = (needsSymbolChange || needsMove || needsRotate || needsTextSizeUpdate || needsWrite) ? "update" : "unchanged";

                    jobs.Add(new LabelSyncJob
                    {
                        Action = action,
                        VerifyDesiredValues = updateExisting,
                        SourceState = CaptureRoomSourceState(doc, room),
                        RoomId = room.Id,
                        RoomUniqueId = roomUid,
                        RoomNumber = valuesDict.TryGetValue("Room Number", out string rn) ? rn : string.Empty,
                        RoomName = valuesDict.TryGetValue("Room Name", out string rname) ? rname : string.Empty,
                        VolumeDisplay = volumeDisplay,
                        Department = department,
                        LevelId = level.Id,
                        LevelName = TurkishText.ToUnicode(level.Name, true),
                        AreaM2 = Math.Round(room.Area * 0.09290304, 2),
                        RoomContext = ctx,
                        InstanceId = existing.Id,
                        TargetPoint = targetPoint,
                        TargetRotationRad = targetRotationRad,
                        HasExplicitRotation = Math.Abs(normalizedRotationDeg) > 1e-4,
                        TextSizeMm = textSizeMm,
                        NeedsSymbolChange = needsSymbolChange,
                        Values = valuesDict,
                        NeedsMove = needsMove,
                        NeedsRotate = needsRotate,
                        NeedsTextSize = needsTextSizeUpdate,
                        NeedsWrite = needsWrite
                    });
                }
                else
                {
                    // A create job places the instance directly at TargetPoint, so NeedsMove true
                    // is informational only. Rotation is applied only for a non-zero normalised
                    // angle, values and owner link are always written, and VerifyDesiredValues
                    // keeps its default of true.
                    jobs.Add(new LabelSyncJob
                    {
                        Action = "create",
                        SourceState = CaptureRoomSourceState(doc, room),
                        RoomId = room.Id,
                        RoomUniqueId = roomUid,
                        RoomNumber = valuesDict.TryGetValue("Room Number", out string rn2) ? rn2 : string.Empty,
                        RoomName = valuesDict.TryGetValue("Room Name", out string rname2) ? rname2 : string.Empty,
                        VolumeDisplay = volumeDisplay,
                        Department = department,
                        LevelId = level.Id,
                        LevelName = TurkishText.ToUnicode(level.Name, true),
                        AreaM2 = Math.Round(room.Area * 0.09290304, 2),
                        RoomContext = ctx,
                        InstanceId = null,
                        TargetPoint = targetPoint,
                        TargetRotationRad = targetRotationRad,
                        HasExplicitRotation = Math.Abs(normalizedRotationDeg) > 1e-4,
                        TextSizeMm = textSizeMm,
                        Values = valuesDict,
                        NeedsMove = true,
                        NeedsRotate = Math.Abs(normalizedRotationDeg) > 1e-4,
                        NeedsTextSize = textSizeMm > 0,
                        NeedsWrite = true
                    });
                }
            }

            // OrphanIds is filled only when deleteOrphans is set. The explicit empty list keeps
            // the step count and deletion loop at zero otherwise.
            var orphanIds = deleteOrphans ? plannedLabels.OrphanIds : new List<ElementId>();
            var skippedCounts = plannedLabels.SkippedCounts;

            // Skip counters combine room-collection results with the planner's label counters. The
            // planner increments only the label counters, so the two planner room entries here
            // contribute zero.
            var summary = new RoomLabelSyncSummary
            {
                Created = 0,
                Updated = 0,
                Unchanged = 0,
                DeletedOrphans = 0,
                SkippedOtherContext = skippedCounts["skipped_other_context"],
                SkippedUnplacedRooms = roomCollection.SkippedUnplacedRooms,
                SkippedInvalidRooms = roomCollection.SkippedInvalidRooms,
                SkippedContextRooms = roomCollection.SkippedContextRooms + skippedCounts["skipped_context_rooms"],
                SkippedPinnedLabels = skippedCounts["skipped_pinned_labels"],
                SkippedGroupedLabels = skippedCounts["skipped_grouped_labels"],
                SkippedUnavailableRooms = roomCollection.SkippedUnavailableRooms + skippedCounts["skipped_unavailable_rooms"],
                SkippedUnavailableLabels = skippedCounts["skipped_unavailable_labels"]
            };

            int totalSteps = jobs.Count + orphanIds.Count;
            // With no jobs and no orphans, the summary carries only skip counts and no records,
            // and no verification runs.
            if (totalSteps == 0)
            {
                return summary;
            }

            var targetRoomIds = targetRooms.Select(r => r.Id).ToList();

            // When every job is "unchanged" and there are no orphans, no transaction is opened.
            // Records are still written as Unchanged, and VerifySource and VerifyRetained run
            // read-only to confirm that the existing links still hold.
            bool noOp = !orphanIds.Any() && !jobs.Any(j => j.Action != "unchanged");
            if (noOp)
            {
                int steps = 0;
                foreach (var job in jobs)
                {
                    steps++;
                    if (isCancelledCallback != null && isCancelledCallback())
                        throw new RoomLabelCancelledError("Operation cancelled by user.");

                    progressCallback?.Invoke(steps, totalSteps, job.RoomName);
                    AppendSyncRecord(summary, job, zOffsetMm, "Unchanged", job.InstanceId);
                }
                summary.Unchanged = jobs.Count;
                VerifySource(doc, targetRoomIds, allRoomsByUid, jobs, orphanIds);
                foreach (var job in jobs)
                {
                    VerifyRetained(doc, rlSchema, job.InstanceId, job);
                }
                return summary;
            }

            // 3. Run document verifications and execute checked transaction
            VerifySource(doc, targetRoomIds, allRoomsByUid, jobs, orphanIds);

            var retainedPairs = new List<(ElementId Id, LabelSyncJob Job)>();
            Transactions.ExecuteChecked(doc, "3D Room Names", () =>
            {
                VerifySource(doc, targetRoomIds, allRoomsByUid, jobs, orphanIds);
                // Clearing at the start of the callback makes retainedPairs reflect a single pass
                // of the loop below.
                retainedPairs.Clear();

                FamilySymbol symbol = null;
                if (jobs.Count > 0)
                    symbol = EnsureSymbol(doc, resolvedFamilyPath, preferredSymbolId);

                // An inactive type cannot be placed, so it is activated and the document
                // regenerated before any NewFamilyInstance call.
                if (symbol != null)
                {
                    if (!symbol.IsActive)
                    {
                        symbol.Activate();
                        doc.Regenerate();
                    }
                }

                int steps = 0;
                foreach (var job in jobs)
                {
                    if (isCancelledCallback != null && isCancelledCallback())
                        throw new RoomLabelCancelledError("Operation cancelled by user.");

                    steps++;
                    progressCallback?.Invoke(steps, totalSteps, job.RoomName);

                    // Each job's room snapshot and label eligibility are rechecked immediately
                    // before that job runs, after the changes made by earlier jobs in this same
                    // transaction.
                    VerifySingleJobSource(doc, job);

                    if (job.Action == "unchanged")
                    {
                        summary.Unchanged++;
                        retainedPairs.Add((job.InstanceId, job));
                        AppendSyncRecord(summary, job, zOffsetMm, "Unchanged", job.InstanceId);
                        continue;
                    }

                    if (job.Action == "update")
                    {
                        Element existing = doc.GetElement(job.InstanceId);
                        if (existing == null || !existing.IsValidObject)
                            throw new InvalidOperationException("Existing 3D room label became invalid before update.");

                        // The type is changed first, so the following parameter writes and the
                        // text-size lookup act on the parameters of the new type.
                        if (job.NeedsSymbolChange && symbol != null)
                        {
                            FamilyInstance famInst = existing as FamilyInstance;
                            if (famInst != null && famInst.GetTypeId().SignedValue() != symbol.Id.Value())
                            {
                                famInst.ChangeTypeId(symbol.Id);
                            }
                        }

                        if (job.NeedsWrite)
                            WriteInstanceData(existing, job);

                        if (job.NeedsTextSize)
                            ApplyTextSizeIfSupported(existing, job.TextSizeMm);

                        if (job.NeedsMove)
                        {
                            // The move is a relative translation from the current point. For
                            // example, current (10, 5, 0) with target (12, 5, 3) gives delta (2,
                            // 0, 3) in feet.
                            XYZ cur = GetInstancePoint(existing);
                            if (cur == null)
                                throw new InvalidOperationException("Existing 3D room label has no point location.");

                            XYZ delta = job.TargetPoint - cur;
                            ElementTransformUtils.MoveElement(doc, existing.Id, delta);
                        }

                        // Rotation comes after the move, so the instance turns about its new
                        // location and its position is preserved for the location check after
                        // commit.
                        if (job.NeedsRotate)
                        {
                            ApplyInstanceRotation(doc, existing, job.TargetRotationRad, job.TargetPoint);
                        }

                        summary.Updated++;
                        retainedPairs.Add((existing.Id, job));
                        AppendSyncRecord(summary, job, zOffsetMm, "Updated", existing.Id);
                    }
                    else
                    {
                        // create
                        Level level = doc.GetElement(job.LevelId) as Level;
                        if (level == null || !level.IsValidObject)
                            throw new InvalidOperationException("Target room level became invalid before placement.");

                        // Placement order matters here. The instance is placed at the target point
                        // on the room's level as a non-structural family instance. Its phase and
                        // design option are then aligned before any data is written, so a context
                        // mismatch throws before the owner link exists.
                        FamilyInstance created = doc.Create.NewFamilyInstance(job.TargetPoint, symbol, level, StructuralType.NonStructural);
                        if (created == null || !created.IsValidObject)
                            throw new InvalidOperationException("Revit failed to create a 3D room label instance.");

                        ApplyCreationContext(doc, created, job.RoomContext);
                        WriteInstanceData(created, job);

                        if (job.NeedsTextSize)
                            ApplyTextSizeIfSupported(created, job.TextSizeMm);

                        if (job.NeedsRotate)
                        {
                            ApplyInstanceRotation(doc, created, job.TargetRotationRad, job.TargetPoint);
                        }

                        summary.Created++;
                        retainedPairs.Add((created.Id, job));
                        AppendSyncRecord(summary, job, zOffsetMm, "Created", created.Id);
                    }
                }

                // Delete orphans
                foreach (var orphanId in orphanIds)
                {
                    // Orphans are deleted after all jobs. The step counter continues from the job
                    // count, so progress ends at totalSteps.
                    if (isCancelledCallback != null && isCancelledCallback())
                        throw new RoomLabelCancelledError("Operation cancelled by user.");

                    steps++;
                    progressCallback?.Invoke(steps, totalSteps, "Removing orphan label");

                    Element orphan = doc.GetElement(orphanId);
                    if (orphan == null)
                        throw new InvalidOperationException("Orphan 3D room label disappeared before deletion.");

                    // Delete returns every id it removed, including dependents. The orphan's own
                    // id must be in that set, or the run fails.
                    var deleted = doc.Delete(orphanId);
                    if (deleted == null || !deleted.Any(id => id.SignedOr(-1L) == orphanId.SignedValue()))
                        throw new InvalidOperationException("Revit did not delete an orphan 3D room label.");

                    summary.DeletedOrphans++;
                }
            }, () =>
            {
                // The verification callback re-runs VerifySource with an empty orphan list,
                // because deleted orphans can no longer be resolved. It then checks that the
                // schema exists, that each retained label holds its link and target state, and
                // that each orphan id no longer resolves.
                VerifySource(doc, targetRoomIds, allRoomsByUid, jobs, Array.Empty<ElementId>());
                Schema schema = GetRoomLabelSchema();
                if (schema == null)
                    throw new InvalidOperationException("Room label schema is missing after commit.");

                foreach (var pair in retainedPairs)
                {
                    VerifyRetained(doc, schema, pair.Id, pair.Job);
                }

                foreach (var deletedId in orphanIds)
                {
                    if (doc.GetElement(deletedId) != null)
                        throw new InvalidOperationException("Orphan 3D room label still exists after commit.");
                }
                return true;
            });

            return summary;
        }

        public static List<RoomLabelRecord> BuildPreviewRecords(
            Document doc,
            string scopeMode = "all_rooms",
            IEnumerable<ElementId> selectedIds = null,
            IEnumerable<ElementId> levelIds = null,
            double zOffsetMm = 0.0,
            string placementMode = "interior_point",
            Func<bool> isCancelledCallback = null,
            Action<int, int, string> progressCallback = null)
        {
            RoomCollectionResult roomCollection = CollectPlacedRooms(doc, scopeMode, selectedIds, levelIds, isCancelledCallback);

            Schema rlSchema = GetRoomLabelSchema();
            List<FamilyInstance> labelInstances = CollectExistingLabels(doc, rlSchema);

            // When two labels claim the same room, the first one seen wins. CollectExistingLabels
            // sorts by id, so the lowest id is the one reported as the owned label.
            var ownerIdByUid = new Dictionary<string, ElementId>(StringComparer.Ordinal);
            if (rlSchema != null)
            {
                foreach (var inst in labelInstances)
                {
                    if (isCancelledCallback != null && isCancelledCallback())
                        throw new RoomLabelCancelledError("Operation cancelled by user.");

                    string ou = ReadOwnerUniqueId(inst, rlSchema);
                    if (!string.IsNullOrEmpty(ou) && !ownerIdByUid.ContainsKey(ou))
                    {
                        ownerIdByUid[ou] = inst.Id;
                    }
                }
            }

            string normalizedPlacementMode = string.Equals(placementMode, "centroid", StringComparison.OrdinalIgnoreCase) ? "centroid" : "interior_point";

            var levelNameCache = new Dictionary<long, string>();
            var records = new List<RoomLabelRecord>(roomCollection.Rooms.Count);
            // The total is at least 1, so a progress consumer never receives a zero denominator,
            // even for an empty room list.
            int totalRooms = Math.Max(1, roomCollection.Rooms.Count);

            for (int i = 0; i < roomCollection.Rooms.Count; i++)
            {
                var room = roomCollection.Rooms[i];

                if (isCancelledCallback != null && isCancelledCallback())
                    throw new RoomLabelCancelledError("Operation cancelled by user.");

                // Progress is reported every 25 rooms, as positions 1, 26, 51 and so on, with the
                // converted room name.
                if (i % 25 == 0 && progressCallback != null)
                    progressCallback(i + 1, totalRooms, TurkishText.ToUnicode(room.Name ?? string.Empty, true));

                // Level names are cached by numeric level id. Rooms whose level id has no value
                // share the -1 entry, which resolves to an empty name.
                long levelVal = Ids.SafeValue(room.LevelId, -1L);
                if (!levelNameCache.TryGetValue(levelVal, out string levelName))
                {
                    Level lv = (room.LevelId != null && room.LevelId != ElementId.InvalidElementId) ? (doc.GetElement(room.LevelId) as Level) : null;
                    levelName = lv != null ? TurkishText.ToUnicode(lv.Name, true) : string.Empty;
                    levelNameCache[levelVal] = levelName;
                }

                XYZ point = ComputeTargetPoint(doc, room, zOffsetMm, normalizedPlacementMode);
                // Internal lengths are feet, and 304.8 converts them to millimetres, rounded to
                // 0.1 mm.
                double xMm = Math.Round(point.X * 304.8, 1);
                double yMm = Math.Round(point.Y * 304.8, 1);
                double zMm = Math.Round(point.Z * 304.8, 1);
                // Clear height is the room's unbounded height in millimetres with a 2200 floor,
                // and 3000 when the height is not positive. For example, 6.5 ft gives 1981.2,
                // which becomes 2200, while 10 ft gives 3048.
                double heightMm = room.UnboundedHeight > 0.0
                    ? Math.Max(2200.0, Math.Round(room.UnboundedHeight * 304.8, 1))
                    : 3000.0;

                string areaDisplay = FormatRoomArea(doc, room);
                string volumeDisplay = FormatRoomVolume(doc, room);
                string department = GetRoomDepartment(room);

                // Rooms without a linked label get an empty OwnedLabelId.
                string ownedLabelId = ownerIdByUid.TryGetValue(room.UniqueId, out ElementId oId) && oId != null ? oId.Text() : string.Empty;

                records.Add(new RoomLabelRecord
                {
                    RoomId = room.Id.Text(),
                    RoomNumber = Parameters.GetParamString(room, BuiltInParameter.ROOM_NUMBER, TurkishText.ToUnicode(room.Number ?? string.Empty, true)),
                    RoomName = Parameters.GetParamString(room, BuiltInParameter.ROOM_NAME, TurkishText.ToUnicode(room.Name ?? string.Empty, true)),
                    LevelName = levelName,
                    AreaDisplay = areaDisplay,
                    VolumeDisplay = volumeDisplay,
                    Department = department,
                    OwnedLabelId = ownedLabelId,
                    XMm = xMm,
                    YMm = yMm,
                    BaseZMm = zMm,
                    ClearHeightMm = heightMm,
                    Status = "Ready"
                });
            }

            return records;
        }

        public static RoomLabelDryRunSummary BuildDryRunPlan(
            Document doc,
            double zOffsetMm = 0.0,
            string scopeMode = "all_rooms",
            IEnumerable<ElementId> selectedIds = null,
            IEnumerable<ElementId> levelIds = null,
            bool includeNumber = true,
            bool includeArea = true,
            bool updateExisting = true,
            bool deleteOrphans = false,
            bool includeName = true,
            bool includeVolume = false,
            bool includeDepartment = false,
            string placementMode = "interior_point",
            string textCase = "preserve",
            double textSizeMm = 0.0,
            double rotationDeg = 0.0,
            ElementId preferredSymbolId = null,
            Func<bool> isCancelledCallback = null,
            Action<int, int, string> progressCallback = null)
        {
            // The dry run follows the same collection, planning and change-detection steps as
            // SyncRoomLabels but writes nothing. It also calls NeedsParamUpdate, which can throw
            // for a family that lacks writable text parameters.
            RoomCollectionResult roomCollection = CollectPlacedRooms(doc, scopeMode, selectedIds, levelIds, isCancelledCallback);
            var targetRooms = roomCollection.Rooms;
            var allRoomsByUid = AllRoomsByUniqueId(doc);
            foreach (var room in targetRooms)
            {
                allRoomsByUid[room.UniqueId] = room;
            }

            Schema rlSchema = GetRoomLabelSchema();
            List<FamilyInstance> labelInstances = CollectExistingLabels(doc, rlSchema);

            var summary = new RoomLabelDryRunSummary
            {
                ScopeMode = scopeMode,
                TotalTargetRooms = targetRooms.Count,
                SkippedRooms = roomCollection.SkippedUnplacedRooms + roomCollection.SkippedInvalidRooms +
                               roomCollection.SkippedContextRooms + roomCollection.SkippedUnavailableRooms
            };

            PlannedLabelsResult planned;
            try
            {
                planned = PlanManagedLabels(doc, targetRooms, allRoomsByUid, labelInstances, scopeMode, deleteOrphans);
            }
            catch (RoomLabelReviewError ex)
            {
                summary.Warnings.Add(ex.Message);
                var recs = BuildPreviewRecords(doc, scopeMode, selectedIds, levelIds, zOffsetMm, placementMode, isCancelledCallback, progressCallback);
                var fb = Room3DNameMath.BuildDryRunSummaryFromRecords(recs, updateExisting, deleteOrphans, 0, scopeMode);
                fb.Warnings.Insert(0, ex.Message);
                return fb;
            }

            summary.WillDeleteOrphans = deleteOrphans ? planned.OrphanIds.Count : 0;

            string normalizedPlacementMode = string.Equals(placementMode, "centroid", StringComparison.OrdinalIgnoreCase) ? "centroid" : "interior_point";
            double normalizedRotationDeg = Room3DNameMath.NormalizeRotationDegrees(rotationDeg);
            double targetRotationRad = normalizedRotationDeg * (Math.PI / 180.0);
            FamilySymbol defaultSymbol = FindSymbol(doc, preferredSymbolId);

            var previewRecords = new List<RoomLabelRecord>(targetRooms.Count);
            int totalRooms = Math.Max(1, targetRooms.Count);

            for (int i = 0; i < targetRooms.Count; i++)
            {
                var room = targetRooms[i];
                if (isCancelledCallback != null && isCancelledCallback())
                    throw new RoomLabelCancelledError("Operation cancelled by user.");

                // Progress here is reported every 20 rooms, not every 25 as in
                // BuildPreviewRecords.
                if (i % 20 == 0 && progressCallback != null)
                    progressCallback(i + 1, totalRooms, TurkishText.ToUnicode(room.Name ?? string.Empty, true));

                Level level = doc.GetElement(room.LevelId) as Level;
                string levelName = level != null ? TurkishText.ToUnicode(level.Name, true) : "-";
                XYZ targetPoint = ComputeTargetPoint(doc, room, zOffsetMm, normalizedPlacementMode);

                planned.ExistingByRoomUid.TryGetValue(room.UniqueId, out FamilyInstance existing);
                Element probe;
                if (preferredSymbolId != null && preferredSymbolId != ElementId.InvalidElementId) {
                    probe = (Element)defaultSymbol ?? existing;
                } else {
                    probe = (Element)existing ?? defaultSymbol;
                }

                var valuesDict = BuildLabelValues(doc, room, includeName, includeNumber, includeArea, includeVolume, includeDepartment, textCase, probe);

                string pNum = valuesDict.TryGetValue("Room Number", out string pn) ? pn : string.Empty;
                string pName = valuesDict.TryGetValue("Room Name", out string pnm) ? pnm : string.Empty;

                // These records carry only what the collision planner needs: position and clear
                // height. Unlike BuildPreviewRecords, ClearHeightMm is not rounded here.
                previewRecords.Add(new RoomLabelRecord
                {
                    RoomId = room.Id.Text(),
                    RoomName = pName,
                    XMm = Math.Round(targetPoint.X * 304.8, 1),
                    YMm = Math.Round(targetPoint.Y * 304.8, 1),
                    BaseZMm = Math.Round(targetPoint.Z * 304.8, 1),
                    ClearHeightMm = room.UnboundedHeight > 0.0 ? Math.Max(2200.0, room.UnboundedHeight * 304.8) : 3000.0
                });

                if (existing != null)
                {
                    // These tests must stay identical to the ones in SyncRoomLabels. Otherwise the
                    // dry run would predict actions that the sync does not take.
                    bool needsSymbolChange = updateExisting && 
                                             preferredSymbolId != null && 
                                             preferredSymbolId != ElementId.InvalidElementId && 
                                             existing.GetTypeId().SignedValue() != preferredSymbolId.Value();
                    bool needsMove = updateExisting && NeedsMove(existing, targetPoint);
                    bool needsRotate = updateExisting && NeedsRotate(existing, targetRotationRad);
                    bool needsTextSizeUpdate = updateExisting && textSizeMm > 0 && NeedsTextSizeUpdate(existing, textSizeMm);
                    bool needsWrite = updateExisting && (needsSymbolChange || NeedsParamUpdate(existing, valuesDict, room.UniqueId));
                    bool needsChange = needsSymbolChange || needsMove || needsRotate || needsTextSizeUpdate || needsWrite;
                    
                    if (needsChange) summary.WillUpdate++;
                    else summary.WillLeaveUnchanged++;

                    summary.Items.Add(new RoomLabelDryRunItem
                    {
                        RoomId = room.Id.Text(),
                        RoomNumber = pNum,
                        RoomName = pName,
                        LevelName = levelName,
                        OwnedLabelId = existing.Id.Text(),
                        Action = needsChange ? "update" : "unchanged",
                        Detail = needsChange
                            ? $"Label #{existing.Id.Text()} ({string.Join(", ", new[] { needsMove ? "XY/Z" : string.Empty, needsWrite ? "Params" : string.Empty, needsRotate ? "Rotation" : string.Empty, needsTextSizeUpdate ? "TextSize" : string.Empty, needsSymbolChange ? "Type" : string.Empty }.Where(s => s.Length > 0))})"
                            : $"Label #{existing.Id.Text()} up-to-date"
                    });
                }
                else
                {
                    summary.WillCreate++;
                    summary.Items.Add(new RoomLabelDryRunItem
                    {
                        RoomId = room.Id.Text(),
                        RoomNumber = pNum,
                        RoomName = pName,
                        LevelName = levelName,
                        Action = "create",
                        Detail = $"New 3D label @ Z={Math.Round(targetPoint.Z * 304.8, 0).ToString(System.Globalization.CultureInfo.InvariantCulture)} mm"
                    });
                }
            }

            // Compute potential overlapping collisions
            var collisionResult = Room3DNameMath.Plan3DRoomLabelElevationsAndCollisionOffsets(previewRecords, 1800.0, 0.45);
            // Collision planning runs with the values 1800.0 and 0.45 as passed, and only the
            // count of offsets it resolved is kept.
            summary.CollisionOffsetCount = collisionResult.CollisionResolvedCount;

            if (summary.WillDeleteOrphans > 0)
                summary.Warnings.Add($"{summary.WillDeleteOrphans.ToString(System.Globalization.CultureInfo.InvariantCulture)} orphan label(s) will be deleted.");
            if (summary.SkippedRooms > 0)
                summary.Warnings.Add($"{summary.SkippedRooms.ToString(System.Globalization.CultureInfo.InvariantCulture)} room(s) skipped (unplaced/context).");

            return summary;
        }

        public static bool Open3DView(UIDocument uidoc, Document doc)
        {
            // The active view is used when it is a non-template 3D view. Otherwise the first
            // non-template 3D view from the collector is used. The change is only requested
            // through RequestViewChange; the result reports whether a view was found.
            if (uidoc == null || doc == null) return false;

            View3D view3d = doc.ActiveView as View3D;
            if (view3d == null || view3d.IsTemplate)
            {
                view3d = new FilteredElementCollector(doc)
                    .OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .FirstOrDefault(v => !v.IsTemplate && v.ViewType == ViewType.ThreeD);
            }

            if (view3d == null) return false;

            uidoc.RequestViewChange(view3d);
            return true;
        }

        public static int DeleteOwnedRoomLabels(
            Document doc,
            IReadOnlyList<ElementId> explicitRoomIds = null,
            string scopeMode = "all_rooms",
            IEnumerable<ElementId> selectedIds = null,
            IEnumerable<ElementId> levelIds = null,
            Func<bool> isCancelledCallback = null)
        {
            // Without the schema, no label can be owned, so nothing is deleted and no transaction
            // is opened.
            Schema rlSchema = GetRoomLabelSchema();
            if (rlSchema == null)
                return 0;

            List<FamilyInstance> labelInstances = CollectExistingLabels(doc, rlSchema);

            HashSet<string> targetUniqueIds = null;
            // Explicit room ids take precedence over scopeMode, and an empty list deletes nothing.
            // These rooms are resolved without the placement check, so labels of unplaced rooms
            // can be targeted. For scopes other than all_rooms, CollectPlacedRooms supplies the
            // rooms. For all_rooms, every owned label qualifies.
            if (explicitRoomIds != null)
            {
                targetUniqueIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (var rid in explicitRoomIds)
                {
                    if (isCancelledCallback != null && isCancelledCallback())
                        throw new RoomLabelCancelledError("Operation cancelled by user.");

                    Room r = doc.GetElement(rid) as Room;
                    if (r != null && !string.IsNullOrEmpty(r.UniqueId))
                        targetUniqueIds.Add(r.UniqueId);
                }
            }
            else if (!string.Equals(scopeMode, "all_rooms", StringComparison.OrdinalIgnoreCase))
            {
                RoomCollectionResult rc = CollectPlacedRooms(doc, scopeMode, selectedIds, levelIds, isCancelledCallback);
                targetUniqueIds = new HashSet<string>(rc.Rooms.Select(r => r.UniqueId), StringComparer.Ordinal);
            }

            ElementId activeOptionId = ActiveDesignOptionId(doc);
            var deleteIds = new List<ElementId>();
            foreach (var inst in labelInstances)
            {
                if (isCancelledCallback != null && isCancelledCallback())
                    throw new RoomLabelCancelledError("Operation cancelled by user.");

                string ou = ReadOwnerUniqueId(inst, rlSchema);
                // Labels without an owner link are never deleted by this method, even in all_rooms
                // scope.
                if (string.IsNullOrEmpty(ou))
                    continue;

                if (targetUniqueIds != null && !targetUniqueIds.Contains(ou))
                    continue;

                // The eligibility context is built from the label's own phase and design option,
                // since no source room is consulted.
                RoomContextInfo ctx = new RoomContextInfo
                {
                    RoomPhaseId = ElementPhaseId(inst),
                    RoomOptionId = ElementDesignOptionId(inst),
                    ActiveOptionId = activeOptionId
                };

                var eligibility = CheckCandidateEligibility(doc, inst, ctx);
                if (!eligibility.eligible)
                    continue;

                deleteIds.Add(inst.Id);
            }

            if (deleteIds.Count == 0)
                return 0;

            int deletedCount = 0;
            Transactions.ExecuteChecked(doc, "3D Room Name - Delete Labels", () =>
            {
                foreach (var id in deleteIds)
                {
                    if (isCancelledCallback != null && isCancelledCallback())
                        throw new RoomLabelCancelledError("Operation cancelled by user.");

                    // An id that no longer resolves is skipped rather than treated as an error.
                    // The count includes only ids that Delete reported as removed.
                    if (doc.GetElement(id) != null)
                    {
                        var deleted = doc.Delete(id);
                        if (deleted != null && deleted.Any(x => x.SignedOr(-1L) == id.SignedValue()))
                            deletedCount++;
                    }
                }
            });

            return deletedCount;
        }

        public static bool FrameElementsInSectionBox(UIDocument uidoc, Document doc, IReadOnlyList<ElementId> elementIds)
        {
            if (uidoc == null || elementIds == null || elementIds.Count == 0)
                return false;

            // The bounds start at opposite infinities, so the first bounding box sets them
            // outright. The found flag guards against returning a box with infinite extents when
            // no element has a model bounding box.
            double minX = double.PositiveInfinity;
            double minY = double.PositiveInfinity;
            double minZ = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double maxY = double.NegativeInfinity;
            double maxZ = double.NegativeInfinity;
            bool found = false;

            foreach (var id in elementIds)
            {
                Element elem = doc.GetElement(id);
                if (elem == null || !elem.IsValidObject) continue;

                BoundingBoxXYZ bb = elem.get_BoundingBox(null);
                if (bb == null) continue;

                found = true;
                minX = Math.Min(minX, bb.Min.X);
                minY = Math.Min(minY, bb.Min.Y);
                minZ = Math.Min(minZ, bb.Min.Z);

                maxX = Math.Max(maxX, bb.Max.X);
                maxY = Math.Max(maxY, bb.Max.Y);
                maxZ = Math.Max(maxZ, bb.Max.Z);
            }

            if (!found) return false;

            // Padding of 0.5 meters ~ 1.6404 feet
            double paddingFt = 0.5 / 0.3048;

            // The padding widens each side. For example, an element spanning x 0..10 ft gives a
            // section box from about -1.6404 to 11.6404 ft.
            var sectionBox = new BoundingBoxXYZ
            {
                Min = new XYZ(minX - paddingFt, minY - paddingFt, minZ - paddingFt),
                Max = new XYZ(maxX + paddingFt, maxY + paddingFt, maxZ + paddingFt)
            };

            View3D view3d = doc.ActiveView as View3D;
            if (view3d == null || view3d.IsTemplate)
            {
                view3d = new FilteredElementCollector(doc)
                    .OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .FirstOrDefault(v => !v.IsTemplate && v.ViewType == ViewType.ThreeD);
            }

            // With no usable 3D view, an isometric view is created from the first 3D view family
            // type. If no such type exists, the method returns false without opening a
            // transaction.
            if (view3d == null)
            {
                var vft = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
                if (vft == null) return false;

                Transactions.ExecuteChecked(doc, "3D Room Name - Section Box", () =>
                {
                    view3d = View3D.CreateIsometric(doc, vft.Id);
                    view3d.IsSectionBoxActive = true;
                    view3d.SetSectionBox(sectionBox);
                });
            }
            else
            {
                Transactions.ExecuteChecked(doc, "3D Room Name - Section Box", () =>
                {
                    view3d.IsSectionBoxActive = true;
                    view3d.SetSectionBox(sectionBox);
                });
            }

            // Switching the view, selecting and showing the elements happen after the transaction
            // has closed. Failures there are swallowed, so true means the section box was set, not
            // that the view was focused.
            if (view3d != null)
            {
                try
                {
                    uidoc.ActiveView = view3d;
                    uidoc.Selection.SetElementIds(elementIds.ToList());
                    uidoc.ShowElements(elementIds.ToList());
                }
                catch
                {
                    // Best-effort focus
                }
                return true;
            }

            return false;
        }

        

        public static string RenderRoomLabelsHtmlReport(
            RoomLabelSyncSummary syncSummary,
            double zOffsetMm = 0.0,
            string title = "3B Oda Etiketi (3D Room Name) Yerleşim Raporu",
            string outputPath = null,
            bool openBrowser = true,
            object doc = null,
            object uidoc = null,
            object classicWin = null)
        {
            // A null summary passes null records to the HTML renderer. The page is saved under a
            // fixed file-name stem, and the builder's returned string is passed straight back.
            string html = Room3DNameMath.RenderRoomLabelsHtmlString(syncSummary?.Records);
            return HtmlReportBuilder.SaveAndOpenHtmlReport(
                html,
                "veltavex_3d_room_labels",
                outputPath,
                openBrowser,
                title,
                classicWin,
                doc,
                uidoc,
                null);
        }

        // --------------------------------------------------------------
        // Helpers & Value Extractors
        // --------------------------------------------------------------
        private static bool IsRoomElement(Element element)
        {
            if (element == null || element.Category == null) return false;
            // A room is recognised by comparing the element's numeric category id with the same
            // category id that the room collectors filter on. An element without a category is
            // never treated as a room.
            return element.Category.Id.SignedValue() == -2000160L;
        }

        private static bool IsPlacedRoom(Document doc, Room room)
        {
            // A placed room here must meet all of these: it is a valid element in the room
            // category, its area is positive, it has a LocationPoint, and its level id resolves.
            // An exception while reading the area counts as not placed.
            if (room == null || !room.IsValidObject || !IsRoomElement(room))
                return false;

            try
            {
                double area = room.Area;
                if (area <= 0.0) return false;
            }
            catch
            {
                return false;
            }

            var locPt = room.Location as LocationPoint;
            if (locPt == null || locPt.Point == null) return false;

            if (room.LevelId == null || room.LevelId == ElementId.InvalidElementId)
                return false;

            return doc.GetElement(room.LevelId) != null;
        }

        private static double LevelElevationFeet(Level level)
        {
            try
            {
                // The project elevation is preferred, and Elevation is used only when reading
                // ProjectElevation throws. The level value used for Z therefore follows
                // ProjectElevation whenever it can be read.
                return level.ProjectElevation;
            }
            catch
            {
                return level.Elevation;
            }
        }

        private static XYZ ComputeTargetPoint(Document doc, Room room, double zOffsetMm, string placementMode = "interior_point")
        {
            // XY starts at the room's location point. In centroid mode it is replaced by the
            // boundary centroid only if that point passes IsPointInRoom. Z comes from level
            // elevation plus the room's offset parameter plus the user offset in millimetres, all
            // combined by ComputeTargetPointFeet.
            var locPt = room.Location as LocationPoint;
            if (locPt == null || locPt.Point == null)
                throw new InvalidOperationException("Room has no valid location point.");

            Level level = doc.GetElement(room.LevelId) as Level;
            if (level == null)
                throw new InvalidOperationException("Room has no valid level.");

            double x = locPt.Point.X;
            double y = locPt.Point.Y;

            double? roomCenterX = null;
            double? roomCenterY = null;

            if (string.Equals(placementMode, "centroid", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var opts = new SpatialElementBoundaryOptions
                    {
                        SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
                    };
                    IList<IList<BoundarySegment>> segs = room.GetBoundarySegments(opts);
                    // Only the first boundary loop is used, with finish-face boundaries. Each
                    // segment contributes its start point, so a loop of n segments gives n polygon
                    // vertices, and fewer than three leave the location point in place.
                    if (segs != null && segs.Count > 0 && segs[0].Count > 0)
                    {
                        var pts = new List<(double, double)>();
                        foreach (var seg in segs[0])
                        {
                            Curve crv = seg.GetCurve();
                            if (crv != null)
                            {
                                XYZ ep = crv.GetEndPoint(0);
                                pts.Add((ep.X, ep.Y));
                            }
                        }

                        if (pts.Count >= 3)
                        {
                            var centroid = Room3DNameMath.ComputeCentroidFromXYPolygon(pts);
                            XYZ candidate = new XYZ(centroid.Item1, centroid.Item2, locPt.Point.Z);
                            // A centroid can fall outside a concave room; in an L shape, for
                            // example, it can land in the missing corner. The test runs at the
                            // location point's Z, and a failure keeps the interior location point.
                            if (room.IsPointInRoom(candidate))
                            {
                                roomCenterX = centroid.Item1;
                                roomCenterY = centroid.Item2;
                            }
                        }
                    }
                }
                catch
                {
                    roomCenterX = null;
                    roomCenterY = null;
                }
            }

            x = roomCenterX ?? x;
            y = roomCenterY ?? y;

            // Compute and combine offset (feet) with user offset (mm)
            double offset = 0.0;
            try
            {
                // A numeric built-in parameter is read in feet as the room's offset. A missing
                // parameter, a missing value or an exception leaves 0.
                var offsetParam = room.get_Parameter((BuiltInParameter)(-1006925L));
                if (offsetParam != null && offsetParam.HasValue)
                {
                    offset = offsetParam.AsDouble();
                }
            }
            catch { offset = 0.0; }

            var targetValuesFeet = Room3DNameMath.ComputeTargetPointFeet(x, y, LevelElevationFeet(level), offset, zOffsetMm);
            XYZ targetPoint = new XYZ(targetValuesFeet.Item1, targetValuesFeet.Item2, targetValuesFeet.Item3);

            // Points beyond Revit's length limits are rejected here. CollectPlacedRooms then
            // counts such rooms as invalid instead of letting placement fail later.
            if (!XYZ.IsWithinLengthLimits(targetPoint))
                throw new InvalidOperationException("Target 3D label location is outside Revit length limits.");

            return targetPoint;
        }

        private static string FormatRoomArea(Document doc, Room room)
        {
            string display = string.Empty;
            try
            {
                var areaParam = room.get_Parameter((BuiltInParameter)(-1006902L));
                if (areaParam != null && areaParam.HasValue)
                {
                    // The display text is resolved in order: the parameter's own value string in
                    // project units, then a UnitFormatUtils format of the raw square feet, then
                    // Room3DNameMath's fallback formatter. Any failure in the outer read gives an
                    // empty string.
                    display = TurkishText.ToUnicode(areaParam.AsValueString() ?? string.Empty, true).Trim();
                    if (string.IsNullOrEmpty(display))
                    {
                        double areaFt2 = areaParam.AsDouble();
                        try
                        {
                            display = TurkishText.ToUnicode(UnitFormatUtils.Format(doc.GetUnits(), SpecTypeId.Area, areaFt2, false), true).Trim();
                        }
                        catch
                        {
                            display = Room3DNameMath.FormatFallbackRoomArea(areaFt2, false);
                        }
                    }
                }
            }
            catch { display = string.Empty; }
            return display;
        }

        private static string FormatRoomVolume(Document doc, Room room)
        {
            try
            {
                var volParam = room.get_Parameter((BuiltInParameter)(-1006921L));
                if (volParam != null && volParam.HasValue)
                {
                    // The volume display follows the same cascade as the area display. The last
                    // step converts cubic feet to cubic metres with two decimals, the invariant
                    // culture and a " m³" suffix.
                    string s = TurkishText.ToUnicode(volParam.AsValueString() ?? string.Empty, true).Trim();
                    if (!string.IsNullOrEmpty(s))
                        return s;

                    double volFt3 = volParam.AsDouble();
                    try
                    {
                        return TurkishText.ToUnicode(UnitFormatUtils.Format(doc.GetUnits(), SpecTypeId.Volume, volFt3, false), true).Trim();
                    }
                    catch
                    {
                        double volM3 = Veltavex.Shared.Revit.Units.CubicFeetToCubicMeters(volFt3);
                        return volM3.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m³";
                    }
                }
            }
            catch { }
            return string.Empty;
        }

        private static string GetRoomDepartment(Room room)
        {
            // Department is read from a numeric built-in parameter, defaults to empty and is
            // trimmed.
            return Parameters.GetParamString(room, (BuiltInParameter)(-1006907L), string.Empty).Trim();
        }

        private static Dictionary<string, string> BuildLabelValues(
            Document doc,
            Room room,
            bool includeName = true,
            bool includeNumber = true,
            bool includeArea = true,
            bool includeVolume = false,
            bool includeDepartment = false,
            string textCase = "preserve",
            Element targetProbe = null)
        {
            // Name and number are taken from their built-in parameters, and the converted Room
            // properties are used only when those come back empty. Area text is always computed,
            // but volume and department are computed only when included.
            string roomName = Parameters.GetParamString(room, BuiltInParameter.ROOM_NAME, string.Empty);
            if (string.IsNullOrEmpty(roomName))
                roomName = TurkishText.ToUnicode(room.Name ?? string.Empty, true);

            string roomNumber = Parameters.GetParamString(room, BuiltInParameter.ROOM_NUMBER, string.Empty);
            if (string.IsNullOrEmpty(roomNumber))
                roomNumber = TurkishText.ToUnicode(room.Number ?? string.Empty, true);

            string areaDisplay = FormatRoomArea(doc, room);
            string volumeDisplay = includeVolume ? FormatRoomVolume(doc, room) : string.Empty;
            string department = includeDepartment ? GetRoomDepartment(room) : string.Empty;

            // Volume and department count as writable only if the probe element has a writable
            // string parameter of that exact name. A null probe makes both false.
            bool volumeWritable = targetProbe != null && HasWritableStringParam(targetProbe, "Room Volume");
            bool departmentWritable = targetProbe != null && HasWritableStringParam(targetProbe, "Department");

            // The returned dictionary maps label parameter names to text. WriteInstanceData,
            // NeedsParamUpdate and VerifyRetained use each key as a parameter name, so every key
            // produced must exist on the label family as a writable text parameter.
            return Room3DNameMath.BuildFormattedLabelValues(
                roomName,
                roomNumber,
                areaDisplay,
                volumeDisplay,
                department,
                includeName,
                includeNumber,
                includeArea,
                includeVolume,
                includeDepartment,
                textCase,
                volumeWritable,
                departmentWritable);
        }

        private static bool HasWritableStringParam(Element elem, string paramName)
        {
            try
            {
                Parameter p = elem.LookupParameter(paramName);
                // All three conditions must hold: the parameter exists, it is writable and it has
                // string storage. A lookup that throws counts as absent.
                return p != null && !p.IsReadOnly && p.StorageType == StorageType.String;
            }
            catch
            {
                return false;
            }
        }

        private static string GetSymbolFamilyName(FamilySymbol symbol)
        {
            if (symbol == null) return string.Empty;
            try
            {
                // FamilyName is tried first and Family.Name second, each converted through
                // TurkishText.ToUnicode and guarded separately. An empty result means the family
                // is unknown and never matches the primary family name.
                if (!string.IsNullOrEmpty(symbol.FamilyName))
                    return TurkishText.ToUnicode(symbol.FamilyName, true);
            }
            catch { }
            
            try
            {
                if (symbol.Family != null && !string.IsNullOrEmpty(symbol.Family.Name))
                    return TurkishText.ToUnicode(symbol.Family.Name, true);
            }
            catch { }

            return string.Empty;
        }

        private static List<FamilyInstance> CollectExistingLabels(Document doc, Schema schema)
        {
            var labels = new List<FamilyInstance>();

            var collector = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance))
                .OfCategory((BuiltInCategory)(-2000151L))
                .WhereElementIsNotElementType();

            foreach (var elem in collector)
            {
                var fi = elem as FamilyInstance;
                if (fi == null) continue;

                string famName = GetSymbolFamilyName(fi.Symbol);
                string ou = (schema != null) ? ReadOwnerUniqueId(fi, schema) : string.Empty;

                // An instance counts as a managed label if its family name matches, or if it
                // carries an owner link under another family. A label whose type was switched to a
                // different family therefore stays managed.
                if (string.Equals(famName, "3B-Oda Etiketi", StringComparison.Ordinal) || !string.IsNullOrEmpty(ou))
                {
                    labels.Add(fi);
                }
            }

            // Sorting by id fixes the order in which duplicates and strays are met downstream.
            return labels.OrderBy(i => i.Id.Value()).ToList();
        }

        private static PlannedLabelsResult PlanManagedLabels(
            Document doc,
            IReadOnlyList<Room> targetRooms,
            Dictionary<string, Room> allRoomsByUid,
            IReadOnlyList<FamilyInstance> labelInstances,
            string scopeMode,
            bool deleteOrphans)
        {
            var result = new PlannedLabelsResult();

            var targetUids = new HashSet<string>(targetRooms.Select(r => r.UniqueId), StringComparer.Ordinal);

            Schema rlSchema = GetRoomLabelSchema();
            var ownerIdGroups = new Dictionary<string, List<FamilyInstance>>(StringComparer.Ordinal);
            var unownedInstances = new List<FamilyInstance>();
            var strayInstances = new List<FamilyInstance>();

            // Labels are sorted into three groups. Unowned labels have an empty owner. Owned
            // labels point to a room that is in the placed-room map. Strays point to a UniqueId
            // that is not in the map, because the room is unplaced, deleted or unknown.
            foreach (var inst in labelInstances)
            {
                string owner = (rlSchema != null) ? ReadOwnerUniqueId(inst, rlSchema) : string.Empty;
                if (string.IsNullOrEmpty(owner))
                {
                    unownedInstances.Add(inst);
                    continue;
                }

                if (allRoomsByUid.ContainsKey(owner))
                {
                    if (!ownerIdGroups.TryGetValue(owner, out var list))
                    {
                        list = new List<FamilyInstance>();
                        ownerIdGroups[owner] = list;
                    }
                    list.Add(inst);
                }
                else
                {
                    strayInstances.Add(inst);
                }
            }

            // 1. Unowned review checks
            if (unownedInstances.Count > 0)
            {
                // In all_rooms scope, any unowned label blocks the whole run. In narrower scopes,
                // an unowned label blocks only when it sits at a target room's location point.
                if (string.Equals(scopeMode, "all_rooms", StringComparison.OrdinalIgnoreCase))
                {
                    throw new RoomLabelReviewError(
                        $"Found {unownedInstances.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)} '{"3B-Oda Etiketi"}' instance(s) without Veltavex ownership metadata. " +
                        "Review or remove legacy/manual labels before running All Rooms sync.");
                }
                else
                {
                    foreach (var room in targetRooms)
                    {
                        // The cast relies on target rooms having passed IsPlacedRoom, which
                        // requires a LocationPoint.
                        XYZ roomPt = ((LocationPoint)room.Location).Point;
                        foreach (var inst in unownedInstances)
                        {
                            XYZ pt = GetInstancePoint(inst);
                            // The XY tolerance is 1e-4 ft, about 0.03 mm, measured against the
                            // room's location point rather than the computed target. A
                            // centroid-placed unowned label is therefore not caught here.
                            if (pt != null && Math.Abs(pt.X - roomPt.X) <= 1e-4 && Math.Abs(pt.Y - roomPt.Y) <= 1e-4)
                            {
                                throw new RoomLabelReviewError(
                                    "A selected room already has an unowned 3D label at its location. Review or remove legacy/manual labels before syncing.");
                            }
                        }
                    }
                }
            }

            // 2. Owner ID collisions check for targets
            foreach (var kvp in ownerIdGroups)
            {
                string owner = kvp.Key;
                var list = kvp.Value;
                // Only owners among the target rooms are examined. A label owned by a placed room
                // outside the scope is neither updated nor deleted.
                if (targetUids.Contains(owner))
                {
                    // Two or more labels claiming one target room abort the run. The planner never
                    // picks one of them to keep.
                    if (list.Count > 1)
                    {
                        throw new RoomLabelReviewError(
                            "Multiple generated labels claim a selected room. Resolve duplicate labels before retrying.");
                    }

                    var room = allRoomsByUid[owner];
                    var inst = list[0];
                    RoomContextInfo ctx = GetRoomContext(doc, room);
                    var eligibility = CheckCandidateEligibility(doc, inst, ctx);
                    if (!eligibility.eligible)
                    {
                        throw new RoomLabelReviewError(
                            $"A generated 3D room label requires manual review ({eligibility.reason}) before syncing.");
                    }
                    result.ExistingByRoomUid[owner] = inst;
                }
            }

            // 3. Orphan Deletion filter
            if (deleteOrphans)
            {
                ElementId activeOptionId = ActiveDesignOptionId(doc);
                foreach (var inst in strayInstances)
                {
                    // A stray has no source room, so its context is built from its own phase and
                    // design option against the currently active option.
                    RoomContextInfo ctx = new RoomContextInfo
                    {
                        RoomPhaseId = ElementPhaseId(inst),
                        RoomOptionId = ElementDesignOptionId(inst),
                        ActiveOptionId = activeOptionId
                    };

                    var eligibility = CheckCandidateEligibility(doc, inst, ctx);
                    if (!eligibility.eligible)
                    {
                        // Reason codes map to summary counters, and any code not listed counts as
                        // an unavailable label.
                        if (eligibility.reason == "design_option_not_modifiable")
                            result.SkippedCounts["skipped_other_context"]++;
                        else if (eligibility.reason == "pinned_label")
                            result.SkippedCounts["skipped_pinned_labels"]++;
                        else if (eligibility.reason == "grouped_label")
                            result.SkippedCounts["skipped_grouped_labels"]++;
                        else
                            result.SkippedCounts["skipped_unavailable_labels"]++;
                        continue;
                    }

                    result.OrphanIds.Add(inst.Id);
                }
            }

            return result;
        }

        private static XYZ GetInstancePoint(Element instance)
        {
            var locPt = instance?.Location as LocationPoint;
            if (locPt != null) return locPt.Point;
            return null;
        }

        private static bool NeedsMove(Element instance, XYZ targetPoint)
        {
            XYZ pt = GetInstancePoint(instance);
            // A label without a point location always reports a move, and the update then throws
            // because it has no point to move from.
            if (pt == null) return true;
            // The tolerance is 1e-8 ft, so any measurable drift triggers a move.
            return pt.DistanceTo(targetPoint) > 1e-8;
        }

        private static bool NeedsRotate(Element instance, double targetRotRad)
        {
            double existingRot = (instance.Location as LocationPoint)?.Rotation ?? 0.0;
            // The atan2 of sine and cosine wraps the difference into the range -π to π. For
            // example, target 0.1 against existing 6.1832 gives a raw difference of -6.0832, which
            // wraps to 0.2 and triggers a rotation. The tolerance is 1e-4 rad.
            double delta = Math.Atan2(Math.Sin(targetRotRad - existingRot), Math.Cos(targetRotRad - existingRot));
            return Math.Abs(delta) > 1e-4;
        }

        private static void ApplyInstanceRotation(Document doc, Element instance, double targetRotRad, XYZ pivotPoint)
        {
            double existingRot = (instance.Location as LocationPoint)?.Rotation ?? 0.0;
            double delta = Math.Atan2(Math.Sin(targetRotRad - existingRot), Math.Cos(targetRotRad - existingRot));
            if (Math.Abs(delta) <= 1e-4) return;

            // The instance is rotated about a vertical axis through its own location point, so its
            // position does not change. The pivot argument is used only when the instance has no
            // point.
            XYZ origin = GetInstancePoint(instance) ?? pivotPoint;
            Line axis = Line.CreateBound(origin, origin + XYZ.BasisZ);
            ElementTransformUtils.RotateElement(doc, instance.Id, axis, delta);
        }

        // TextSizeParamCandidates order = Text Size > Font Size > Label Size > Yazı Boyutu > Size
        private static readonly string[] TextSizeParamCandidates =
        {
            "Text Size", "Font Size", "Label Size", "Yazı Boyutu", "Size"
        };

        private static bool NeedsTextSizeUpdate(Element instance, double textSizeMm)
        {
            if (textSizeMm <= 0) return false;
            // Target text size converts from millimetres to feet; for example, 2.5 mm gives about
            // 0.0082021 ft. The first candidate name that is a writable double decides, and
            // read-only or non-double matches are passed over. With no such parameter the answer
            // is false, and no text-size update is ever planned.
            double targetFt = textSizeMm / 304.8;
            foreach (var paramName in TextSizeParamCandidates)
            {
                Parameter p = instance.LookupParameter(paramName);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                {
                    return Math.Abs(p.AsDouble() - targetFt) > 1e-5;
                }
            }
            return false;
        }

        private static void ApplyTextSizeIfSupported(Element instance, double textSizeMm)
        {
            if (textSizeMm <= 0) return;
            double targetFt = textSizeMm / 304.8;
            // The same selection rule as NeedsTextSizeUpdate means this writes exactly the
            // parameter that was compared. The method does nothing when no candidate qualifies.
            foreach (var paramName in TextSizeParamCandidates)
            {
                Parameter p = instance.LookupParameter(paramName);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                {
                    p.Set(targetFt);
                    return;
                }
            }
        }

        private static bool NeedsParamUpdate(Element instance, Dictionary<string, string> values, string roomUniqueId)
        {
            string existingUid = ReadOwnerUniqueId(instance);
            // A missing or different owner link returns true before any parameter is inspected.
            // This schema-less overload looks up the schema on each call.
            if (existingUid != roomUniqueId) return true;

            foreach (var kvp in values)
            {
                Parameter p = instance.LookupParameter(kvp.Key);
                // A missing, read-only or non-string parameter throws instead of reporting a
                // difference. A label family lacking a required text parameter therefore aborts
                // planning.
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.String)
                {
                    throw new InvalidOperationException(
                        $"Family '{"3B-Oda Etiketi"}' is missing writable text parameter '{kvp.Key}'.");
                }

                // A null stored value compares as an empty string, so an empty desired value
                // against a parameter with no value counts as equal.
                if ((p.AsString() ?? string.Empty) != kvp.Value)
                    return true;
            }

            return false;
        }

        private static void WriteInstanceData(Element instance, LabelSyncJob job)
        {
            foreach (var kvp in job.Values)
            {
                Parameter p = instance.LookupParameter(kvp.Key);
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.String)
                {
                    throw new InvalidOperationException(
                        $"Family '{"3B-Oda Etiketi"}' is missing writable text parameter '{kvp.Key}'.");
                }
                p.Set(kvp.Value);
            }
            // The owner link is written after the values, so a parameter failure throws before
            // this instance gets linked.
            WriteOwnerUniqueId(instance, job.RoomUniqueId);
        }

        private static void VerifyRetained(Document doc, Schema schema, ElementId instanceId, LabelSyncJob job)
        {
            Element inst = doc.GetElement(instanceId);
            if (inst == null || !inst.IsValidObject)
                throw new InvalidOperationException("A 3D room label instance is missing after commit.");

            // The link check always runs, even when VerifyDesiredValues is false.
            if (ReadOwnerUniqueId(inst, schema) != job.RoomUniqueId)
                throw new InvalidOperationException("A 3D room label owner link did not persist.");

            if (!job.VerifyDesiredValues)
                return;

            XYZ pt = GetInstancePoint(inst);
            // The location tolerance here is 1e-6 ft. This is looser than the 1e-8 that NeedsMove
            // uses, so small floating drift from the move does not fail verification.
            if (pt == null || pt.DistanceTo(job.TargetPoint) > 1e-6)
                throw new InvalidOperationException("A 3D room label location did not persist.");

            foreach (var kvp in job.Values)
            {
                Parameter p = inst.LookupParameter(kvp.Key);
                if (p == null || p.StorageType != StorageType.String)
                    throw new InvalidOperationException($"Parameter '{kvp.Key}' is missing on committed 3D room label.");

                if ((p.AsString() ?? string.Empty) != kvp.Value)
                    throw new InvalidOperationException($"Parameter '{kvp.Key}' value did not persist on 3D room label.");
            }

            // Rotation is verified only when a non-zero angle was requested or a rotation was
            // applied, with a tolerance of 1e-3 rad after the same angle wrapping used by
            // NeedsRotate.
            if (job.HasExplicitRotation || job.NeedsRotate)
            {
                double rot = (inst.Location as LocationPoint)?.Rotation ?? 0.0;
                double deltaCheck = Math.Atan2(Math.Sin(job.TargetRotationRad - rot), Math.Cos(job.TargetRotationRad - rot));
                if (Math.Abs(deltaCheck) > 1e-3)
                    throw new InvalidOperationException("A 3D room label rotation did not persist.");
            }

            // A committed label must share the design option and phase captured from its room when
            // the job was built.
            if (ElementDesignOptionId(inst) != job.RoomContext.RoomOptionId)
                throw new InvalidOperationException("A 3D room label design option does not match source room.");
            if (ElementPhaseId(inst) != job.RoomContext.RoomPhaseId)
                throw new InvalidOperationException("A 3D room label phase does not match source room.");
        }

        private static string CaptureRoomSourceState(Document doc, Room room)
        {
            // A missing level or location raises a review error rather than an
            // InvalidOperationException, so callers treat it like a changed source.
            Level level = doc.GetElement(room.LevelId) as Level
                       ?? throw new RoomLabelReviewError("Room level is unavailable.");

            XYZ pt = (room.Location as LocationPoint)?.Point
                     ?? throw new RoomLabelReviewError("Room location is unavailable.");

            var offset = room.get_Parameter((BuiltInParameter)(-1006925L));
            // Values are built with the default include flags and no probe, so the snapshot
            // ignores the user's field choices. A change to the name, number or area text alters
            // the snapshot.
            var values = BuildLabelValues(doc, room);
            var ctx = GetRoomContext(doc, room);

            // Every key feeds the later equality test, so a change to any of them turns a prepared
            // job into a review error at commit time. The keys cover identity, area, location,
            // level and its elevation, offset, label text, phase, room option and active option.
            // Switching the active design option is enough to trigger it.
            var snapshot = new Dictionary<string, object>
            {
                ["uid"] = room.UniqueId,
                ["id"] = room.Id.Text(),
                ["area"] = room.Area,
                ["location"] = new double[] { pt.X, pt.Y, pt.Z },
                ["level_id"] = level.Id.Text(),
                ["level_uid"] = level.UniqueId,
                ["level_elevation"] = LevelElevationFeet(level),
                ["offset"] = offset?.AsDouble() ?? 0.0,
                ["values"] = values,
                ["phase"] = ctx.RoomPhaseId.SignedOr(-1L),
                ["option"] = ctx.RoomOptionId.SignedOr(-1L),
                ["active_option"] = ctx.ActiveOptionId.SignedOr(-1L)
            };

            // Snapshots are compared as exact ordinal strings, which relies on the fixed key order
            // of this dictionary and on serialisation producing the same text for unchanged
            // values.
            return Json.Dumps(snapshot, null, 128);
        }

        private static void VerifySingleJobSource(Document doc, LabelSyncJob job)
        {
            var room = doc.GetElement(job.RoomId) as Room;
            // The room must still resolve, still be placed and keep the same UniqueId.
            if (room == null || !IsPlacedRoom(doc, room) || room.UniqueId != job.RoomUniqueId)
                throw new InvalidOperationException("A target room changed before 3D room labels could be committed.");

            string cur = CaptureRoomSourceState(doc, room);
            if (!string.Equals(cur, job.SourceState, StringComparison.Ordinal))
                throw new RoomLabelReviewError("Source room changed after preparation. Review the rooms and retry.");

            // Validate the existing label is still eligible
            if (job.InstanceId != null)
            {
                Element existing = doc.GetElement(job.InstanceId);
                // The existing label is judged against the context stored in the job, not a fresh
                // one. A create job's InstanceId is null, so this test is skipped for it.
                var eligibility = CheckCandidateEligibility(doc, existing, job.RoomContext);
                if (!eligibility.eligible) throw new InvalidOperationException("An existing 3D room label changed before update.");
            }
        }

        private static void VerifySource(
            Document doc,
            IReadOnlyList<ElementId> targetRoomIds,
            Dictionary<string, Room> allRoomsByUid,
            IReadOnlyList<LabelSyncJob> jobs,
            IReadOnlyList<ElementId> orphanIds)
        {
            // Three layers are checked. Target rooms must still be placed. Every room in the
            // ownership map must still be placed under the same UniqueId, so a change to a room
            // outside the scope can also abort the run. Each job's snapshot and context must
            // match.
            foreach (var rid in targetRoomIds)
            {
                var room = doc.GetElement(rid) as Room;
                if (room == null || !IsPlacedRoom(doc, room))
                    throw new InvalidOperationException("Source rooms changed before 3D room labels could be committed.");
            }

            foreach (var kvp in allRoomsByUid)
            {
                Room r = doc.GetElement(kvp.Value.Id) as Room;
                if (r == null || !IsPlacedRoom(doc, r) || r.UniqueId != kvp.Key)
                    throw new InvalidOperationException("Room ownership state changed before 3D room labels could be committed.");
            }

            foreach (var job in jobs)
            {
                var room = doc.GetElement(job.RoomId) as Room;
                if (room == null || !IsPlacedRoom(doc, room) || room.UniqueId != job.RoomUniqueId)
                    throw new InvalidOperationException("A target room changed before 3D room labels could be committed.");

                var currentState = CaptureRoomSourceState(doc, room);
                if (!string.Equals(currentState, job.SourceState, StringComparison.Ordinal))
                    throw new RoomLabelReviewError("Source room changed after preparation. Review the rooms and retry.");

                var currentContext = GetRoomContext(doc, room);
                var eligibility = CheckCreationEligibility(doc, room, currentContext);
                // The && binds tighter than ||. An ineligible room fails only jobs that change
                // something, but a drift in the room's phase or design option fails every job,
                // including unchanged ones.
                if (job.Action != "unchanged" && !eligibility.eligible ||
                    (currentContext.RoomPhaseId != job.RoomContext.RoomPhaseId || currentContext.RoomOptionId != job.RoomContext.RoomOptionId))
                {
                    throw new InvalidOperationException("A target room context changed before 3D room labels could be committed.");
                }

                if (job.InstanceId != null)
                {
                    Element existing = doc.GetElement(job.InstanceId);
                    var existingEligibility = CheckCandidateEligibility(doc, existing, job.RoomContext);
                    if (!existingEligibility.eligible)
                        throw new InvalidOperationException("An existing 3D room label changed before update.");
                }
            }

            var activeOptionId = ActiveDesignOptionId(doc);
            // Each orphan must still resolve and pass eligibility against its own current phase
            // and option, or deletion is aborted.
            foreach (var orphId in orphanIds)
            {
                Element inst = doc.GetElement(orphId);
                if (inst == null)
                    throw new InvalidOperationException("An orphan 3D room label changed before deletion.");

                var currentContext = new RoomContextInfo
                {
                    RoomPhaseId = ElementPhaseId(inst),
                    RoomOptionId = ElementDesignOptionId(inst),
                    ActiveOptionId = activeOptionId
                };

                var eligibility = CheckCandidateEligibility(doc, inst, currentContext);
                if (!eligibility.eligible)
                    throw new InvalidOperationException("An orphan 3D room label became ineligible before deletion.");
            }
        }

        private static void AppendSyncRecord(
            RoomLabelSyncSummary summary,
            LabelSyncJob job,
            double zOffsetMm,
            string status,
            ElementId instanceId = null)
        {
            // Positions are reported in millimetres, rounded to 0.1. The area text comes from the
            // "Room Area" label value, so it is empty whenever that key is absent from the label
            // values.
            double x = Math.Round(job.TargetPoint.X * 304.8, 1);
            double y = Math.Round(job.TargetPoint.Y * 304.8, 1);
            double z = Math.Round(job.TargetPoint.Z * 304.8, 1);

            string displayArea = job.Values.TryGetValue("Room Area", out string da) ? da : string.Empty;

            summary.Records.Add(new RoomLabelRecord
            {
                RoomId = job.RoomId.Text(),
                RoomNumber = job.RoomNumber,
                RoomName = job.RoomName,
                LevelName = job.LevelName,
                AreaDisplay = displayArea,
                VolumeDisplay = job.VolumeDisplay,
                Department = job.Department,
                OwnedLabelId = (instanceId != null && instanceId != ElementId.InvalidElementId) ? instanceId.Text() : string.Empty,
                XMm = x,
                YMm = y,
                BaseZMm = z,
                Status = status
            });
        }

        // --------------------------------------------------------------
        // Inner State Classes
        // --------------------------------------------------------------
        private sealed class LabelSyncJob
        {
            /// <summary>
            /// Holds one of "create", "update" or "unchanged", and the transaction loop switches on
            /// these exact strings.
            /// </summary>
            public string Action { get; set; } = string.Empty;
            public ElementId RoomId { get; set; } = ElementId.InvalidElementId;
            public string RoomUniqueId { get; set; } = string.Empty;
            public string RoomNumber { get; set; } = string.Empty;
            public string RoomName { get; set; } = string.Empty;
            public string VolumeDisplay { get; set; } = string.Empty;
            public string Department { get; set; } = string.Empty;
            public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
            public string LevelName { get; set; } = string.Empty;
            public double AreaM2 { get; set; }
            public RoomContextInfo RoomContext { get; set; } = new RoomContextInfo();
            /// <summary>
            /// The JSON snapshot from CaptureRoomSourceState, taken when the job was built and
            /// compared byte-for-byte at each recheck.
            /// </summary>
            public string SourceState { get; set; } = string.Empty;
            /// <summary>
            /// Null marks a create job; the verification methods test for null, not for
            /// InvalidElementId.
            /// </summary>
            public ElementId InstanceId { get; set; } = null;
            public XYZ TargetPoint { get; set; } = XYZ.Zero;
            public double TargetRotationRad { get; set; }
            /// <summary>
            /// True when the normalised rotation exceeds 1e-4 degrees, so that VerifyRetained
            /// checks rotation even for labels that needed no rotate step.
            /// </summary>
            public bool HasExplicitRotation { get; set; }
            public double TextSizeMm { get; set; }
            public bool NeedsSymbolChange { get; set; }
            public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// Defaults to true for create jobs; for existing labels it follows updateExisting.
            /// </summary>
            public bool VerifyDesiredValues { get; set; } = true;
            /// <summary>
            /// For create jobs these flags are set from the requested options. Only NeedsRotate and
            /// NeedsTextSize affect what the create branch does.
            /// </summary>
            public bool NeedsMove { get; set; }
            public bool NeedsRotate { get; set; }
            public bool NeedsTextSize { get; set; }
            public bool NeedsWrite { get; set; }
        }

        private sealed class PlannedLabelsResult
        {
            /// <summary>
            /// Holds only target rooms that have exactly one label and whose label passed
            /// eligibility.
            /// </summary>
            public Dictionary<string, FamilyInstance> ExistingByRoomUid { get; } = new Dictionary<string, FamilyInstance>(StringComparer.Ordinal);
            public List<ElementId> OrphanIds { get; } = new List<ElementId>();
            /// <summary>
            /// All six keys are seeded at zero, so the indexer reads in SyncRoomLabels never miss a
            /// key, even for counters the planner does not increment.
            /// </summary>
            public Dictionary<string, int> SkippedCounts { get; } = new Dictionary<string, int>(StringComparer.Ordinal)
            {
                ["skipped_other_context"] = 0,
                ["skipped_pinned_labels"] = 0,
                ["skipped_grouped_labels"] = 0,
                ["skipped_context_rooms"] = 0,
                ["skipped_unavailable_rooms"] = 0,
                ["skipped_unavailable_labels"] = 0
            };
        }
    }
}
