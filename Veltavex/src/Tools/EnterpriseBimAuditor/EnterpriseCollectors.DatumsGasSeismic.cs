/*
 * Reads grids, levels, base points, medical-gas pipes and valves, and seismic bracing from a Revit
 * document into string-keyed dictionary rows. Datum and site rows go to
 * EnterpriseLegacyGeometryRules with fixed numeric arguments and come back as summaries. Most
 * per-element steps sit in empty catches or EnterpriseModelReader.Attempt, so a failing element
 * usually loses only its own row or field. The medical-gas collector fills pipe rows, then valve
 * rows, then back-fills each pipe's valve count before merging the valve rows in. The seismic
 * collector gathers braces once and matches them to each pipe, duct, tray or equipment host
 * through BraceOwner.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Veltavex.Shared.Core;
using Veltavex.Shared.Revit;

namespace Veltavex.Tools.EnterpriseBimAuditor
{
    public static partial class EnterpriseCollectors
    {
        /// <summary>
        /// Grid rows carry a direction angle and level rows an elevation; each element sits in its
        /// own try, so one bad grid or level is skipped and the rest are kept.
        /// </summary>
        public static (List<Dictionary<string, object>> Grids, List<Dictionary<string, object>> Levels) CollectDatumRecords(Document doc)
        {
            var grids = new List<Dictionary<string, object>>(); var levels = new List<Dictionary<string, object>>();
            using (var collector = new FilteredElementCollector(doc))
                foreach (var element in collector.OfClass(typeof(Grid)).WhereElementIsNotElementType())
                {
                    try
                    {
                        double angle = 0;
                        // IsCurved is read before the curve is taken; curved grids, and grids with
                        // no curve, keep an angle of 0.
                        bool curved = ((Grid)element).IsCurved;
                        using (var curve = ((Grid)element).Curve)
                            if (curve != null && !curved)
                            {
                                var p0 = curve.GetEndPoint(0); var p1 = curve.GetEndPoint(1);
                                // Folds the line direction into [0,180) so a grid drawn either way
                                // gets one value: from (0,0) to (-1,-1), atan2 gives -135, % 180
                                // keeps -135, and adding 180 gives 45, the same as drawing from
                                // (-1,-1) to (0,0).
                                angle = Math.Atan2(p1.Y - p0.Y, p1.X - p0.X) * 180 / Math.PI % 180; if (angle<0) angle+=180;
                            }
                        grids.Add(new Dictionary<string,object>{["grid_id"]=Ids.Val(element.Id),["name"]=string.IsNullOrEmpty(element.Name)?"Grid":element.Name,["is_pinned"]=element.Pinned,["is_curved"]=curved,["angle_deg"]=PyText.Round(angle,4)});
                    }catch{}
                }
            using (var collector = new FilteredElementCollector(doc))
                foreach (var element in collector.OfClass(typeof(Level)).WhereElementIsNotElementType())
                    try{levels.Add(new Dictionary<string,object>{["level_id"]=Ids.Val(element.Id),["name"]=string.IsNullOrEmpty(element.Name)?"Level":element.Name,["is_pinned"]=element.Pinned,["elevation_mm"]=PyText.Round(((Level)element).Elevation*304.8,3)});}catch{}
            return (grids, levels);
        }

        public static Dictionary<string, object> AuditDatumAlignment(Document doc)
        {
            var c = CollectDatumRecords(doc);
            return EnterpriseLegacyGeometryRules.SummarizeDatums(c.Grids, c.Levels, 150d);
        }

        public static (List<Dictionary<string, object>> Points, Dictionary<string, object> Location) CollectSiteCoordinateRecords(Document doc)
        {
            var points = new List<Dictionary<string, object>>(); var location = new Dictionary<string, object>();
            // The outer try lets the project-location read below still run if the collector itself
            // fails.
            try { using (var collector = new FilteredElementCollector(doc)) foreach (var element in collector.OfClass(typeof(BasePoint)))
            {
                try
                {
                    var b = (BasePoint)element; var p = b.Position;
                    // IsShared marks the survey point; a null position becomes zeros, and the
                    // angle value is multiplied by 180/π to give degrees.
                    points.Add(new Dictionary<string,object>{["element_id"]=Ids.Val(element.Id),["point_type"]=b.IsShared?"SurveyPoint":"ProjectBasePoint",["is_pinned"]=element.Pinned,["position_x_ft"]=p?.X??0,["position_y_ft"]=p?.Y??0,["position_z_ft"]=p?.Z??0,["ew_ft"]=BasePointParameter(b,BuiltInParameter.BASEPOINT_EASTWEST_PARAM),["ns_ft"]=BasePointParameter(b,BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM),["elev_ft"]=BasePointParameter(b,BuiltInParameter.BASEPOINT_ELEVATION_PARAM),["angle_deg"]=BasePointParameter(b,BuiltInParameter.BASEPOINT_ANGLETON_PARAM)*180/Math.PI});
                }catch{}
            }}catch{}
            // If there is no active location or the read fails, the location dictionary stays
            // empty.
            try { var loc=doc.ActiveProjectLocation; if(loc!=null) {location["element_id"]=Ids.Val(loc.Id); location["site_name"]=loc.Name??"";}}catch{}
            return (points,location);
        }

        public static Dictionary<string, object> AuditSiteCoordinates(Document doc)
        {
            var c = CollectSiteCoordinateRecords(doc);
            return EnterpriseLegacyGeometryRules.AuditSite(c.Points, c.Location, 105600d);
        }
        /// <summary>
        /// MEP curves expose their connector manager directly and family instances through
        /// MEPModel; other elements get no manager, and a null manager or null connector list
        /// leaves the result empty.
        /// </summary>
        internal static List<Connector> Connectors(Element element)
        {
            var result = new List<Connector>();
            ConnectorManager manager = element is MEPCurve curve ? EnterpriseModelReader.Attempt(() => curve.ConnectorManager)
                : (element is FamilyInstance instance ? EnterpriseModelReader.Attempt(() => instance.MEPModel?.ConnectorManager) : null);
            if (manager != null) { var c = EnterpriseModelReader.Attempt(() => manager.Connectors.Cast<Connector>().ToList()); if (c!=null) result.AddRange(c); }
            return result;
        }
        /// <summary>
        /// Gathers the ids of elements joined through any connector, keeping first-seen order and
        /// dropping duplicates, the element's own id and non-positive ids, including the -1 used
        /// when a reference has no owner.
        /// </summary>
        internal static List<long> ConnectedOwners(Element element)
        {
            var result=new List<long>(); var self=Ids.Val(element.Id);
            foreach(var connector in Connectors(element))
            {
                var refs=EnterpriseModelReader.Attempt(() => connector.AllRefs.Cast<Connector>().ToList()) ?? new List<Connector>();
                foreach(var reference in refs)
                {
                    var owner=EnterpriseModelReader.Attempt(() => reference.Owner != null ? Ids.Val(reference.Owner.Id, -1L) : -1L);
                    if (owner>0 && owner!=self && !result.Contains(owner)) result.Add(owner);
                }
            }
            return result;
        }
        /// <summary>
        /// Returns the location curve length in feet, or null when the element is not
        /// curve-located.
        /// </summary>
        internal static double? CurveLength(Element element) => EnterpriseModelReader.Attempt(() => (element?.Location as LocationCurve)?.Curve?.Length);
        /// <summary>
        /// Tries the location point first, then a family instance's transform origin, then the
        /// origin of the bounding box transform.
        /// </summary>
        internal static XYZ LocationPointOf(Element element) => EnterpriseModelReader.Attempt(() =>
            (element?.Location as LocationPoint)?.Point ?? (element as FamilyInstance)?.GetTransform()?.Origin
            ?? EnterpriseModelReader.Attempt(() => element?.get_BoundingBox(null)?.Transform.Origin));
        /// <summary>
        /// Ids of zero or below skip the lookup and return null.
        /// </summary>
        private static Element Resolve(Document doc,long id) => id>0 ? EnterpriseModelReader.Attempt(()=>doc.GetElement(Ids.Create(id))) : null;
        private static Phase LastPhase(Document doc) => EnterpriseModelReader.Attempt(() => doc.Phases.Cast<Phase>().LastOrDefault());
        /// <summary>
        /// Only family instances have a room here: the room at the insertion point is tried first,
        /// then the instance's own room, both in the document's last phase.
        /// </summary>
        private static Room RoomOf(Document doc, Element element)
        {
            if (!(element is FamilyInstance instance)) return null;
            return EnterpriseModelReader.Attempt(() => doc.GetRoomAtPoint(((LocationPoint)instance.Location).Point, LastPhase(doc)) ?? instance.get_Room(LastPhase(doc)));
        }
        public static EvidenceCollection CollectMedicalGas(Document doc)
        {
            var pipes=EnterpriseModelReader.Collect(doc,new[]{"OST_PipeCurves"},(d,e)=>{
                // A pipe counts as medical gas when it has a gas type text or its Is Medical Gas
                // flag is true; otherwise the callback returns null.
                var type=EnterpriseModelReader.Text(d,e,new[]{"Medical Gas Type"}); if(type==null && EnterpriseModelReader.YesNo(d,e,new[]{"Is Medical Gas"})!=true) return null;
                var row=EnterpriseModelReader.Identity(e);
                // Connector pressure drops are converted to kPa and unreadable ones dropped; they
                // are used only when the pipe has no pressure-drop parameter, taking the largest,
                // so readings of 1.2 and 3.4 give 3.4.
                var reported=Connectors(e).Select(c=>EnterpriseModelReader.Attempt<double?>(()=>UnitUtils.ConvertFromInternalUnits(c.PressureDrop, UnitTypeId.Kilopascals))).Where(v=>v.HasValue).Select(v=>v.Value).ToList();
                row["record_kind"]="pipe"; row["gas_type"]=type; row["zone_id"]=EnterpriseModelReader.Text(d,e,new[]{"Medical Zone","Zone"});
                row["material_code"]=EnterpriseModelReader.Text(d,e,new[]{"Medical Gas Material"});
                row["diameter_mm"]=EnterpriseModelReader.Numeric(d,e,new[]{"Diameter"},new[]{"RBS_PIPE_DIAMETER_PARAM"},UnitTypeId.Millimeters);
                row["pressure_drop_kpa"]=EnterpriseModelReader.Numeric(d,e,new[]{"Pressure Drop"},new[]{"RBS_PIPE_PRESSUREDROP_PARAM"},UnitTypeId.Kilopascals) ?? (reported.Count>0 ? (double?)reported.Max() : null);
                row["has_color_band"]=EnterpriseModelReader.YesNo(d,e,new[]{"Has Medical Gas Color Band"});
                return row;},null);
            var valves=EnterpriseModelReader.Collect(doc,new[]{"OST_PipeAccessory"},(d,e)=>{
                // Only pipe accessories with the zone-valve flag set to true become valve rows.
                if(EnterpriseModelReader.YesNo(d,e,new[]{"Is Medical Gas Zone Valve"})!=true) return null;
                var row=EnterpriseModelReader.Identity(e);
                var room=RoomOf(d,e); var position=LocationPointOf(e);
                var levelId=Ids.Val(e.LevelId);
                var storey=(Resolve(d,levelId) as Autodesk.Revit.DB.Level);
                row["record_kind"]="valve"; row["zone_id"]=EnterpriseModelReader.Text(d,e,new[]{"Medical Zone","Zone"});
                row["is_corridor_accessible"]=room!=null? EnterpriseModelReader.YesNo(d,room,new[]{"Is Corridor"}):(bool?)null;
                // Height above the valve's own level in millimetres: a point at Z 12 ft on a level
                // at 10 ft gives 2 × 304.8 = 609.6; a missing point or level gives null.
                row["elevation_mm"]=position==null||storey==null?null:(object)((position.Z-storey.Elevation)*304.8);
                row["has_pressure_gauge"]=EnterpriseModelReader.YesNo(d,e,new[]{"Has Pressure Gauge"});
                return row;},null);
            // Each pipe gets the number of valves sharing its zone id, or null when valve
            // collection reported an error or the zone value fails the B check.
            foreach(var row in pipes) row["zone_valve_count"] = valves.Error==null && EnterpriseEvidence.B(row["zone_id"]) ? (object)valves.Count(v=>EnterpriseEvidence.Equal(v["zone_id"],row["zone_id"])) : null;
            // The valves are merged only after the count loop, so valve rows never receive
            // zone_valve_count.
            pipes.AddRange(valves); pipes.Errors.AddRange(valves.Errors); return pipes;
        }
        /// <summary>
        /// The brace's host comes from FamilyInstance.Host, else from the Brace Host Element id
        /// parameter; with neither, the result is null and matches no element.
        /// </summary>
        private static long? BraceOwner(Element brace)
        {
            var host = (brace as FamilyInstance) is FamilyInstance family ? EnterpriseModelReader.Attempt(() => family.Host) : null;
            if (host!=null) return Ids.Val(host.Id, 0L);
            return EnterpriseModelReader.Attempt<long?>(()=>{var p=EnterpriseModelReader.FindParameter(brace,new[]{"Brace Host Element"},null); return p==null?(long?)null:Ids.Val(p.AsElementId(),-1);});
        }
        public static EvidenceCollection CollectSeismic(Document doc)
        {
            var result=new EvidenceCollection();
            // One try covers the whole loop, so an exception ends collection, keeps the rows
            // already added and records the message.
            try{
                var braces=EnterpriseModelReader.Elements(doc,new[]{"OST_GenericModel","OST_StructuralFraming"},null)
                    .Where(b=>EnterpriseModelReader.YesNo(doc,b,new[]{"Is Seismic Brace"})==true).ToList();
                foreach(var element in EnterpriseModelReader.Elements(doc,new[]{"OST_PipeCurves","OST_DuctCurves","OST_CableTray","OST_MechanicalEquipment"},null))
                {
                    var row=EnterpriseModelReader.Identity(element);
                    // BraceOwner runs again for every brace on every candidate element, so cost
                    // grows with braces times elements.
                    var owned=braces.Where(b=>BraceOwner(b)==Ids.Val(element.Id)).ToList();
                    var orientation=owned.Select(b=>EnterpriseModelReader.Text(doc,b,new[]{"Brace Orientation"})).ToList();
                    // Only exact upper-case TRANSVERSE or LONGITUDINAL values are counted; other
                    // spellings fall into neither count.
                    row["transverse_brace_count"]=orientation.Count(o=>o=="TRANSVERSE");
                    row["longitudinal_brace_count"]=orientation.Count(o=>o=="LONGITUDINAL");
                    // Feet become metres; elements without a location curve, such as equipment,
                    // get null.
                    row["length_m"]=CurveLength(element)*0.3048;
                    row["max_transverse_spacing_m"]=null;
                    row["importance_factor"]=EnterpriseModelReader.Numeric(doc,element,new[]{"Seismic Importance Factor"});
                    row["crosses_seismic_joint"]=EnterpriseModelReader.YesNo(doc,element,new[]{"Crosses Seismic Joint"});
                    row["has_flexible_joint"]=EnterpriseModelReader.YesNo(doc,element,new[]{"Has Flexible Seismic Joint"});
                    var transversePoints=owned.Where(b=>EnterpriseModelReader.Text(doc,b,new[]{"Brace Orientation"})=="TRANSVERSE").Select(LocationPointOf).ToList();
                    // Spacing is worked out only with at least two transverse braces that all have
                    // a point; otherwise it stays null.
                    if (transversePoints.Count>1 && transversePoints.All(p=>p!=null))
                    {
                        // Points are ordered by X, then Y, then Z, and the largest gap between
                        // neighbours is kept: braces at X 0, 10 and 25 ft give gaps of 10 and 15,
                        // so 15 ft, or 4.572 m.
                        var transverseSorted=transversePoints.Select(p=>p).OrderBy(p=>p.X).ThenBy(p=>p.Y).ThenBy(p=>p.Z).ToList();
                        double maximum=0; for(int i=1;i<transverseSorted.Count;i++) maximum=Math.Max(maximum,transverseSorted[i-1].DistanceTo(transverseSorted[i]));
                        row["max_transverse_spacing_m"]=maximum*0.3048;
                    }
                    // Any owned brace with no orientation text marks brace_orientation as missing
                    // on the host row.
                    if (orientation.Any(o=>o==null)) row["_missing_fields"]=new[]{"brace_orientation"};
                    result.Add(row);
                }
            }catch(Exception ex){result.Errors.Add("Seismic collection: "+ex.Message);}
            return result;
        }
    }
}
