/*
 * Brings a retained overview view into focus once Revit has switched to it. A handler on the idle
 * event polls each tick until the target view is active. It then selects the remaining owned
 * overview dimensions and zooms the window around them and the view's walls. Failures and a tick
 * limit detach the handler and are reported through the status callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Veltavex.Core;
using Veltavex.Shared.Revit;
namespace Veltavex.Tools.Annotation
{public sealed partial class AutoDimensionService{
 /// <summary>
 /// The handler is stored in a variable before its body refers to it, so it can detach itself. It
 /// gives up after 20 idle ticks if the target view is still not active, and it also stops if the
 /// document stops being the active one.
 /// </summary>
 void NavigateToRetainedOverview(UIApplication application,Document doc,Action<string>onStatus,string targetUid){int ticks=0;EventHandler<IdlingEventArgs>callback=null;callback=(sender,args)=>{ticks++;try{var ui=application.ActiveUIDocument;if(!doc.IsValidObject||ui==null||!Equals(ui.Document,doc))throw new InvalidOperationException("The original overview document is no longer active.");var view=doc.GetElement(targetUid)as View??throw new InvalidOperationException("The retained overview was removed.");if(ui.ActiveView.UniqueId==targetUid){FocusRetainedOverview(doc,onStatus,ui,view);application.Idling-=callback;}else if(ticks>=20)throw new InvalidOperationException("Revit did not activate the overview view.");}catch(Exception error){application.Idling-=callback;onStatus?.Invoke("Overview retained; navigation failed: "+error.Message);}};application.Idling+=callback;}
 /// <summary>
 /// Only removable owned dimensions that are visible in the view and still have valid references
 /// are kept. Tessellated wall curves add the wall outline to the zoom extent.
 /// </summary>
 void FocusRetainedOverview(Document doc,Action<string>onStatus,UIDocument current,View view){var dimensions=DimensionIdentity.InspectOwned(doc,new View[]{view},null).Where(row=>(bool)row["removable"]).Select(row=>doc.GetElement(Ids.Create((long)row["dimension_id"]))as Dimension).Where(d=>d!=null&&!d.IsHidden(view)&&d.AreReferencesAvailable).ToList();if(dimensions.Count==0)throw new InvalidOperationException("No unchanged retained overview dimensions exist.");var points=new List<XYZ>();using(var filter=new FilteredElementCollector(doc,view.Id))foreach(Wall wall in filter.OfClass(typeof(Wall))){var curve=wall.Location as LocationCurve;if(curve!=null&&curve.Curve.IsBound)points.AddRange(curve.Curve.Tessellate());}
 // Multi-segment dimensions add every segment's origin and text position, so labels placed outside
 // the walls stay in view.
 foreach(var dimension in dimensions){if(dimension.NumberOfSegments>0)foreach(DimensionSegment segment in dimension.Segments){points.Add(segment.Origin);points.Add(segment.TextPosition);} else {points.Add(dimension.Origin);points.Add(dimension.TextPosition);}}
 // Points are projected onto the view's right and up axes. The margin is either 12 mm of paper in
 // feet or 6% of the larger span, whichever is greater; at scale 100 that floor is about 3.94 ft.
 // Single throws unless exactly one open window shows the view.
 if(points.Count==0)throw new InvalidOperationException("No finite overview extent is available for navigation.");var window=current.GetOpenUIViews().Single(v=>v.ViewId==view.Id);var right=view.RightDirection.Normalize();var up=view.UpDirection.Normalize();XYZ map(double x,double y)=>view.Origin+right*(x-view.Origin.DotProduct(right))+up*(y-view.Origin.DotProduct(up));var xs=points.Select(p=>p.DotProduct(right)).ToList();var ys=points.Select(p=>p.DotProduct(up)).ToList();var margin=Math.Max(12*view.Scale/304.8,Math.Max(xs.Max()-xs.Min(),ys.Max()-ys.Min())*0.06);window.ZoomAndCenterRectangle(map(xs.Min()-margin,ys.Min()-margin),map(xs.Max()+margin,ys.Max()+margin));current.Selection.SetElementIds(dimensions.Select(d=>d.Id).ToList());current.RefreshActiveView();onStatus?.Invoke("Overview opened with "+dimensions.Count+" retained dimensions.");}}
}
