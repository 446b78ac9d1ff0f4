/*
 * Finds openings and penetration-like family instances hosted in straight walls, measures each one
 * along its wall in millimetres, and reports, previews or writes builders-work tags for them.
 * IsPenetration filters family instances for Collect, which turns every candidate into a row of
 * wall-relative size, position and edge clearance. Audit, PreviewStamp and Stamp all start from
 * those rows and key their lookups by the row's opening_id. Stamp works out every parameter change
 * before its transaction opens. Inside the transaction it checks that each value is still what it
 * read, then writes and verifies.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace Veltavex.Tools.WallOpeningByElements;

internal static class PenetrationAuditService
{
    /// <summary>
    /// Strong markers, matched as substrings of the lowercased "family type" text; a hit accepts
    /// the instance before the category exclusions are checked, so even a door family named with
    /// one of these counts.
    /// </summary>
    private static readonly string[] PenetrationNames =
    {
        "b3060", "penetration", "sleeve", "box-out", "boxout", "box_out", "rezervasyon",
        "wall opening", "wall_opening", "mep opening", "mep_opening", "duct opening", "pipe opening",
        "tray opening", "conduit opening", "firestop", "fire-stop", "void opening", "builders work", "builder's work"
    };
    /// <summary>
    /// Weaker words, tested only after the excluded categories have been rejected.
    /// </summary>
    private static readonly string[] GenericNames =
        { "opening", "void", "hole", "cutout", "cut-out", "bosluk", "boşluk", "delik", "gecis", "geçiş" };
    /// <summary>
    /// Category names are parsed into BuiltInCategory on each check; a name the enum does not know
    /// never matches and is simply passed over.
    /// </summary>
    private static readonly string[] Excluded =
    {
        "OST_Doors", "OST_Windows", "OST_CurtainWallMullions", "OST_CurtainWallPanels",
        "OST_LightingFixtures", "OST_LightingDevices", "OST_PlumbingFixtures", "OST_Casework",
        "OST_Furniture", "OST_FurnitureSystems", "OST_ElectricalFixtures", "OST_ElectricalEquipment",
        "OST_CommunicationDevices", "OST_DataDevices", "OST_FireAlarmDevices", "OST_NurseCallDevices",
        "OST_SecurityDevices", "OST_Sprinklers", "OST_StructuralFraming", "OST_StructuralColumns",
        "OST_Railings", "OST_Stairs"
    };

    /// <summary>
    /// Checks run in a fixed order: wall host, strong name or comment marker, excluded category,
    /// generic name, then Generic Model with a patterned Mark; the first decisive check wins.
    /// </summary>
    internal static bool IsPenetration(FamilyInstance instance)
    {
        if (instance.Host is not Wall) return false;
        string symbol = $"{instance.Symbol?.Family?.Name} {instance.Symbol?.Name}".ToLowerInvariant();
        string comments = instance.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
        // The comments text is not lowercased, so these markers match case-sensitively, unlike the
        // name lists.
        if (PenetrationNames.Any(symbol.Contains) || new[] { "ACI318:", "FS-MORTAR", "FS-COLLAR", "FS-BOARD", "FS-PILLOW", "BWK-" }.Any(comments.Contains))
            return true;
        // A missing category becomes 0, which matches no excluded category and fails the Generic
        // Model test at the end.
        long category = instance.Category == null ? 0 : Shared.Revit.Ids.SignedValue(instance.Category.Id);
        if (Excluded.Any(key => Enum.TryParse(key, out BuiltInCategory excluded) && category == (long)excluded)) return false;
        if (GenericNames.Any(symbol.Contains)) return true;
        string source = instance.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "";
        // The trimmed Mark must be a listed prefix, a hyphen and digits, ignoring case: "op-12"
        // matches, while "OP12" and "OP-12a" do not.
        return category == (long)BuiltInCategory.OST_GenericModel && Regex.IsMatch(source.Trim(),
            @"^(DA|CT|CN|BWK|OP|P|D|E)-\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    internal static List<Dictionary<string, object?>> Collect(
        Document doc, Func<bool>? isCancelled = null)
    {
        // Level names are cached once by id, so each row avoids a document lookup; ids that cannot
        // be read are stored under -1.
        var levels = new Dictionary<long, string>();
        using (var levelCollector = new FilteredElementCollector(doc).OfClass(typeof(Level)).WhereElementIsNotElementType())
            foreach (Element item in levelCollector)
                if (item is Level level && !string.IsNullOrWhiteSpace(level.Name))
                    levels[Shared.Revit.Ids.SignedOr(level.Id, -1)] = level.Name.Trim();
        using var nativeCandidates = new FilteredElementCollector(doc).OfClass(typeof(Opening));
        using var genericCandidates = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance));
        // Every native Opening is kept here regardless of host; the wall check in the loop drops
        // those not hosted by a wall.
        var source = nativeCandidates.Cast<Element>()
            .Concat(genericCandidates.Cast<FamilyInstance>().Where(IsPenetration)).ToList();
        var rows = new List<Dictionary<string, object?>>();
        foreach (Element element in source)
        {
            // Cancellation is polled once per element and aborts the whole collection by throwing,
            // so no partial list is returned.
            if (isCancelled?.Invoke() == true) throw new OperationCanceledException("Penetration collection was cancelled.");
            Wall? wall = element is Opening opening ? opening.Host as Wall : (element as FamilyInstance)?.Host as Wall;
            // Only straight walls are measured, because the position along the wall is a
            // projection onto a single Line direction.
            if (wall?.Location is not LocationCurve loc || loc.Curve is not Line wallLine) continue;
            XYZ center;
            double width, height;
            // A rectangular native opening gives two opposite corners: the width is their
            // horizontal distance in plan and the height is their Z difference.
            if (element is Opening rectOpening && rectOpening.IsRectBoundary && rectOpening.BoundaryRect.Count == 2)
            {
                XYZ p0 = rectOpening.BoundaryRect[0], p1 = rectOpening.BoundaryRect[1];
                center = (p0 + p1) * 0.5;
                width = Math.Sqrt(Math.Pow(p1.X - p0.X, 2) + Math.Pow(p1.Y - p0.Y, 2));
                height = Math.Abs(p1.Z - p0.Z);
            }
            else
            {
                // Other elements use their world bounding box centre; family width and height
                // parameters are preferred, and the box is used only when a parameter is missing
                // or not positive.
                var local = OpeningRetention.WorldBounds(element);
                center = new((local.MinX + local.MaxX) / 2, (local.MinY + local.MaxY) / 2, (local.MinZ + local.MaxZ) / 2);
                width = element is FamilyInstance fiWidth ? ReadDimension(fiWidth, true) : 0;
                height = element is FamilyInstance fiHeight ? ReadDimension(fiHeight, false) : 0;
                // Projects the box onto the wall direction: for a wall running along X (direction
                // 1,0,0) this is just the box's X extent.
                if (width <= 0) width = Math.Abs(wallLine.Direction.X) * (local.MaxX - local.MinX) + Math.Abs(wallLine.Direction.Y) * (local.MaxY - local.MinY);
                if (height <= 0) height = local.MaxZ - local.MinZ;
            }
            WallOpeningRules.Rectangle(0, 0, width, height);
            var wb = OpeningRetention.WorldBounds(wall);
            // Distance of the centre along the wall from its start point, converted from feet to
            // millimetres (1 ft = 304.8 mm); for a centre 2 ft along the wall this gives 609.6.
            double u = (center - loc.Curve.GetEndPoint(0)).DotProduct(wallLine.Direction) * 304.8;
            // The vertical centre is measured from the wall's bounding-box base and never below
            // half the opening height. For height 0.5 ft and a centre 0.1 ft above the base it
            // becomes 0.25 ft, which is 76.2 mm.
            double centerVmm = Math.Max(height / 2, center.Z - wb.MinZ) * 304.8, widthMm = width * 304.8, heightMm = height * 304.8, wallHeightMm = (wb.MaxZ - wb.MinZ) * 304.8;
            // Smallest gap to the start, end, top or base of the wall, floored at 0. Example: wall
            // 3000 long, u 200, width 300, wall height 2800, centre 1000, height 400 gives 50,
            // 2650, 1600 and 800, so 50.
            double edgeMm = Math.Max(0, new[] { u - widthMm / 2, wallLine.Length * 304.8 - u - widthMm / 2, wallHeightMm - centerVmm - heightMm / 2, Math.Max(0, centerVmm - heightMm / 2) }.Min());
            long levelId = Shared.Revit.Ids.SignedOr(wall.LevelId, -1);
            // Uses the cached level name, and otherwise asks the document directly, falling back
            // to an empty string.
            string levelName = levelId >= 0 && levels.TryGetValue(levelId, out var knownLevel) ? knownLevel : (doc.GetElement(wall.LevelId) as Level)?.Name ?? "";
            rows.Add(new()
            {
                ["opening_id"] = Shared.Revit.Ids.Value(element.Id), ["host_wall_id"] = Shared.Revit.Ids.Value(wall.Id), ["wall_id"] = Shared.Revit.Ids.Value(wall.Id),
                ["element_uid"] = element.UniqueId, ["name"] = element is Opening ? "Native Wall Opening" : element.Name,
                ["wall_name"] = wall.Name, ["width_mm"] = Shared.Core.PyText.Round(widthMm, 1), ["height_mm"] = Shared.Core.PyText.Round(heightMm, 1),
                ["center_u_mm"] = Shared.Core.PyText.Round(u, 1), ["center_v_mm"] = Shared.Core.PyText.Round(centerVmm, 1),
                ["wall_height_mm"] = Shared.Core.PyText.Round(wallHeightMm, 1), ["edge_clearance_mm"] = Shared.Core.PyText.Round(edgeMm, 1),
                ["mark"] = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "",
                ["level_name"] = levelName, ["status"] = "Existing"
            });
        }
        return rows;
    }

    /// <summary>
    /// Returns the first named parameter that is unique on the instance, stored as a double, set
    /// and positive, in internal feet; 0 tells Collect to fall back to the bounding box.
    /// </summary>
    private static double ReadDimension(FamilyInstance instance, bool width)
    {
        string[] names = width
            ? new[] { "Width", "WIDTH", "Width Parameter", "Rough Width", "Opening Width", "W" }
            : new[] { "Height", "HEIGHT", "Height Parameter", "Rough Height", "Opening Height", "H" };
        foreach (string name in names)
        {
            var matches = instance.GetParameters(name);
            // When a name matches more than one parameter it is skipped as ambiguous rather than
            // guessed.
            if (matches.Count == 1 && matches[0].StorageType == StorageType.Double && matches[0].HasValue && matches[0].AsDouble() > 0)
                return matches[0].AsDouble();
        }
        return 0;
    }

    internal static Dictionary<string, object?> Audit(
        Document doc, Action<int, int, string>? progress = null, Func<bool>? isCancelled = null)
    {
        progress?.Invoke(15, 100, "Mevcut duvar boşlukları ve geçişler toplanıyor...");
        var source = Collect(doc, isCancelled);
        if (isCancelled?.Invoke() == true)
            throw new OperationCanceledException("Penetration audit was cancelled.");
        progress?.Invoke(55, 100, "Geçiş özetleri ve ACI 318 açıklık kontrolleri hesaplanıyor...");
        var output = WallOpeningService.BuildPenetrationSummary(source);
        // The same thresholds are passed here and in both stamping methods, so the audit statuses
        // agree with the statuses written into comments.
        Dictionary<string, object?> clearanceAudit = PenetrationClearanceRules.Summarize(source, 100, 150, 0.75);
        output["clearance_audit"] = clearanceAudit;
        output["structural_risk_count"] = ((List<Dictionary<string, object?>>)clearanceAudit["findings"]!).Count;
        // An audit writes nothing, so the creation counters are reported as zero.
        output["created_count"] = 0;
        output["skipped_existing_count"] = 0;
        output["failed_count"] = 0;
        progress?.Invoke(85, 100, "Denetim bulguları eşleştiriliyor...");
        // Findings are indexed by opening id so each summary record can pick up its status and
        // detail; records with no finding are marked "OK".
        var byId = ((List<Dictionary<string, object?>>)clearanceAudit["findings"]!)
            .ToDictionary(r => Convert.ToInt64(r["opening_id"], CultureInfo.InvariantCulture));
        foreach (Dictionary<string, object?> record in (List<Dictionary<string, object?>>)output["records"]!)
        {
            if (byId.TryGetValue(Convert.ToInt64(record["opening_id"], CultureInfo.InvariantCulture), out Dictionary<string, object?>? finding))
            {
                record["status"] = finding["status"];
                record["detail"] = finding["detail"];
            }
            else record["status"] = "OK";
        }
        return output;
    }
    /// <summary>
    /// Dry run of Stamp that computes the same Mark and Comments targets without a transaction,
    /// skipping elements that can no longer be found. It counts the openings that would change and
    /// keeps at most 8 "#id-&gt;mark" samples. An empty comment would become "[mark | firestop |
    /// lintel | ACI318:status]", because the leading space is trimmed, and a comment that already
    /// contains the mark is left alone.
    /// </summary>
    internal static Dictionary<string,object?> PreviewStamp(Document doc, Action<int,int,string>? progress=null, Func<bool>? isCancelled=null) { progress?.Invoke(15,100,"Dry-Run: Mevcut boşluk kayıtları okunuyor..."); var s=Collect(doc,isCancelled); progress?.Invoke(55,100,"Dry-Run: BWK ve Fire-Stop etiket farkları hesaplanıyor..."); var plans=(Dictionary<string,object?>)WallOpeningRules.ClassifyPenetrationFirestopAndLintelRequirements(s,"BWK")["by_opening_id"]!; var clearance=PenetrationClearanceRules.Summarize(s,100,150,0.75); var risk=((List<Dictionary<string,object?>>)clearance["findings"]!).ToDictionary(r=>Convert.ToInt64(r["opening_id"],CultureInfo.InvariantCulture)); int will=0,mark=0,comment=0; var samples=new List<string>(); foreach(var r in s){ if(isCancelled?.Invoke()==true) throw new OperationCanceledException("BWK Dry-Run preview was cancelled."); long id=Convert.ToInt64(r["opening_id"],CultureInfo.InvariantCulture); Element? element=doc.GetElement((string)r["element_uid"]!); if(element==null) continue; var info=(Dictionary<string,object?>)plans[id.ToString(CultureInfo.InvariantCulture)]!; string bwk=(string)info["builders_work_mark"]!; bool changed=false; Parameter? p=element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK); if(p!=null&&!p.IsReadOnly&&p.StorageType==StorageType.String&&(p.AsString()??"")!=bwk){mark++;changed=true;} Parameter? c=element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS); if(c!=null&&!c.IsReadOnly&&c.StorageType==StorageType.String){string cur=c.AsString()??"";string next=cur.Trim().Contains(bwk)?cur.Trim():(cur.Trim()+$" [{bwk} | {info["firestop_system"]} | {info["lintel_requirement"]} | ACI318:{(risk.TryGetValue(id,out var rr)?rr["status"]:"OK")}]").Trim();if(cur!=next){comment++;changed=true;}} if(changed){will++;if(samples.Count<8)samples.Add($"#{id}->{bwk}");}} return new(StringComparer.Ordinal){["total_openings"]=s.Count,["will_stamp_openings"]=will,["unchanged_openings"]=Math.Max(0,s.Count-will),["mark_changes"]=mark,["comment_changes"]=comment,["samples"]=samples}; }
    /// <summary>
    /// First builds a plan of (unique id, element id, parameter, current, target) changes and
    /// returns 0 when the plan is empty. Inside the transaction, each element must still exist with
    /// the same id, an unchanged value and a writable parameter, or the method throws. After
    /// writing it regenerates and re-reads every target value through verify, which is also handed
    /// to ExecuteChecked. The result is the number of distinct openings changed.
    /// </summary>
    internal static int Stamp(Document doc, Action<int,int,string>? progress=null, Func<bool>? isCancelled=null) { progress?.Invoke(10,100,"Mevcut boşluk kayıtları okunuyor..."); var s=Collect(doc,isCancelled); progress?.Invoke(35,100,"Fire-stop ve lento gereksinimleri sınıflandırılıyor..."); var plans=(Dictionary<string,object?>)WallOpeningRules.ClassifyPenetrationFirestopAndLintelRequirements(s,"BWK")["by_opening_id"]!; var clearance=PenetrationClearanceRules.Summarize(s,100,150,0.75); var findings=((List<Dictionary<string,object?>>)clearance["findings"]!).ToDictionary(r=>Convert.ToInt64(r["opening_id"],CultureInfo.InvariantCulture)); var plan=new List<(string,long,BuiltInParameter,string,string)>(); foreach(var r in s){ if(isCancelled?.Invoke()==true) throw new OperationCanceledException("BWK stamping was cancelled."); long id=Convert.ToInt64(r["opening_id"],CultureInfo.InvariantCulture); Element element=doc.GetElement((string)r["element_uid"]!)??throw new InvalidOperationException("Prepared opening disappeared."); var info=(Dictionary<string,object?>)plans[id.ToString(CultureInfo.InvariantCulture)]!; string bwk=(string)info["builders_work_mark"]!; void t(BuiltInParameter bip,Func<string,string> transform){Parameter? p=element.get_Parameter(bip); if(p==null||p.IsReadOnly||p.StorageType!=StorageType.String)return; string cur=p.AsString()??""; string next=transform(cur.Trim()); if(cur!=next)plan.Add((element.UniqueId,id,bip,cur,next));} t(BuiltInParameter.ALL_MODEL_MARK,_=>bwk); t(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS,cur=> cur.Contains(bwk)?cur:(cur+$" [{bwk} | {info["firestop_system"]} | {info["lintel_requirement"]} | ACI318:{(findings.TryGetValue(id,out var fr)?fr["status"]:"OK")}]").Trim()); } if(plan.Count==0)return 0; progress?.Invoke(65,100,"Revit transaction ile BWK markaları yazılıyor..."); bool? verify(){foreach(var p in plan){Element? e=doc.GetElement(p.Item1);if(e==null||Shared.Revit.Ids.Value(e.Id)!=p.Item2||e.get_Parameter(p.Item3)?.AsString()!=p.Item5)throw new InvalidOperationException("Penetration tag did not retain its prepared value.");}return true;} Shared.Revit.Transactions.ExecuteChecked(doc,"Veltavex: Stamp Penetration BWK & Fire-Stop Specs",()=>{foreach(var p in plan){if(isCancelled?.Invoke()==true)throw new OperationCanceledException("BWK stamping was cancelled.");Element? e=doc.GetElement(p.Item1);if(e==null||Shared.Revit.Ids.Value(e.Id)!=p.Item2||(e.get_Parameter(p.Item3)?.AsString()??"")!=p.Item4||e.get_Parameter(p.Item3)!.IsReadOnly)throw new InvalidOperationException("Penetration tag changed since preparation.");e.get_Parameter(p.Item3).Set(p.Item5);}doc.Regenerate();verify();},verify); return plan.Select(p=>p.Item2).Distinct().Count(); }
}
