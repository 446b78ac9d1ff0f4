/*
 * Runs a Revit CustomExporter over one view and turns its 2D callback stream into plain
 * dictionaries, callback counts and error messages. Capture builds the context and drives the
 * export. Element-begin callbacks push an owner descriptor, and every record made before the
 * matching end copies that descriptor's fields. Instance and link callbacks push composed
 * transforms and serial numbers, which later points and text are mapped through. Each counted
 * callback also advances a cancellation pulse. After Export returns, Capture checks that both
 * stacks are back to their starting depth and disposes the transforms that are still held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Veltavex.Tools.Annotation;

/// <summary>
/// Captures the real Autodesk CustomExporter 2D callback stream without
/// changing caller-visible graphics state. Revit's callback nodes are released
/// only after CustomExporter.Export returns, so this capture must finish and
/// convert its geometry to plain data before the exporter is disposed.
/// Text origins are recorded both raw and transformed by the current
/// instance/link transform stack.
/// </summary>
public sealed class NativeViewGraphics:IExportContext2D
{
    /// <summary>
    /// Optional callback run by Pulse. Any exception it throws becomes the capture's cancellation
    /// error.
    /// </summary>
    readonly Action _checkpoint;
    /// <summary>
    /// Stack of element descriptors. The top entry is what Owner returns.
    /// </summary>
    readonly List<Dictionary<string,object>> _owners=new();
    /// <summary>
    /// Starts with Identity so the last entry always exists. Each pushed entry is the product of
    /// its parent and the local transform, so the last entry maps local coordinates to host
    /// coordinates.
    /// </summary>
    readonly List<Transform> _transforms=new(){Transform.Identity};
    /// <summary>
    /// Serial numbers of the open instance and link scopes, pushed and popped together with
    /// _transforms but without the identity base.
    /// </summary>
    readonly List<int> _instancePath=new();
    /// <summary>
    /// _serial is never reset, so a later scope never reuses a popped scope's number. _cancelError
    /// keeps the first checkpoint failure.
    /// </summary>
    int _serial,_callbacks;Exception _cancelError;
    public List<Dictionary<string,object>> Records{get;}=new();
    public List<string> Errors{get;}=new();
    public Dictionary<string,int> Counts{get;}=new(StringComparer.Ordinal);
    NativeViewGraphics(Action checkpoint){_checkpoint=checkpoint;}
    /// <summary>
    /// Falls back to the document's hash code and title when no ProjectInformation is available, so
    /// that identity is only stable within one session.
    /// </summary>
    public static string DocumentIdentity(Document document)=>document.ProjectInformation?.UniqueId??"session:"+document.GetHashCode()+":"+document.Title;
    static double[] Point(XYZ point)=>new[]{point.X,point.Y,point.Z};
    /// <summary>
    /// With no element open, a fresh placeholder with null id and document is returned, so records
    /// still carry those keys.
    /// </summary>
    Dictionary<string,object> Owner=>_owners.Count==0
        ? new Dictionary<string,object>{["id"]=null,["document"]=null}
        : _owners[^1];
    /// <summary>
    /// Vectors go through OfVector, which drops translation, so directions are only rotated and
    /// scaled.
    /// </summary>
    double[] Transformed(XYZ point,bool vector=false)=>Point(
        vector ? _transforms[^1].OfVector(point) : _transforms[^1].OfPoint(point));
    /// <summary>
    /// After the first failure every later callback rethrows the stored error. Otherwise the
    /// checkpoint runs on forced calls and on every 64th call, for example calls 64 and 128.
    /// </summary>
    void Pulse(bool force=false)
    {_callbacks++;if(_cancelError is not null)throw _cancelError;if(_checkpoint is not null &&
        (force||_callbacks % 64==0)){try{_checkpoint();}catch(Exception error)
        {_cancelError=error;throw;}}}
    /// <summary>
    /// Every counted callback goes through Pulse, so it counts toward the checkpoint cadence.
    /// </summary>
    void Count(string name){Pulse();Counts[name]=Counts.TryGetValue(name,out var x)
        ?x+1:1;}
    /// <summary>
    /// Owner fields are copied first, then kind, then values, so keys in values override owner
    /// keys.
    /// </summary>
    void Record(string kind,Dictionary<string,object> values)
    {Count(kind);var item=new Dictionary<string,object>(Owner){["kind"]=kind};
        foreach(var pair in values)item[pair.Key]=pair.Value;Records.Add(item);}
    /// <summary>
    /// Forces a checkpoint so a cancellation is seen before any geometry arrives.
    /// </summary>
    public bool Start(){Pulse(true);return true;}
    public void Finish(){}
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design",
        "CA1031:Do not catch general exception types",
        Justification="A Revit API callback interface cannot expose typed cancellation; record cancellation failure.")]
    public bool IsCanceled(){try{Pulse(true);}catch{return true;}return _cancelError is not null;}
    public RenderNodeAction OnViewBegin(ViewNode node)
    {Count("view_begin");return RenderNodeAction.Proceed;}
    public void OnViewEnd(ElementId id)=>Count("view_end");
    public RenderNodeAction OnElementBegin(ElementId id)
    {Count("element_begin_legacy");return RenderNodeAction.Proceed;}
    public void OnElementEnd(ElementId id)=>Count("element_end_legacy");
    /// <summary>
    /// Builds the owner descriptor that records inherit until OnElementEnd2D. A null Element or
    /// Category leaves its fields null.
    /// </summary>
    public RenderNodeAction OnElementBegin2D(ElementNode node)
    {var doc=node.Document;var element=doc.GetElement(node.ElementId);var cat=element?.Category;
        var item=new Dictionary<string,object>{
            ["id"]=Veltavex.Shared.Revit.Ids.SignedValue(node.ElementId),
            ["document"]=doc.Title,
            ["owner_uid"]=element?.UniqueId,
            ["document_uid"]=DocumentIdentity(doc),
            ["link_instance_id"]=Veltavex.Shared.Revit.Ids.SignedValue(node.LinkInstanceId),
            ["annotation"]=cat is not null && cat.CategoryType==CategoryType.Annotation,
            ["category"]=cat?.Name,
            ["category_id"]=cat is not null ? (long?)Veltavex.Shared.Revit.Ids.SignedValue(cat.Id) : null};
        // Joins document identity, link instance id, the element UniqueId (or the id when that is
        // null) and the instance path. For example, D, 7, E and path [3,5] give "D|7|E|3,5", and
        // an empty path leaves a trailing "|".
        item["occurrence_uid"]=item["document_uid"]+"|"+item["link_instance_id"]+"|"+(item["owner_uid"]??item["id"])+"|"+string.Join(",",_instancePath);
        item["instance_path"]=_instancePath.ToArray();_owners.Add(item);Count("element_begin_2d");return RenderNodeAction.Proceed;}
    public void OnElementEnd2D(ElementNode node)
    {Count("element_end_2d");if(_owners.Count>0)_owners.RemoveAt(_owners.Count-1);}
    /// <summary>
    /// The local transform is disposed once it has been multiplied in. The composed product stays
    /// on the stack until Pop or the cleanup in Capture disposes it.
    /// </summary>
    void Push(Transform local){using(local)_transforms.Add(_transforms[^1].Multiply(local));_instancePath.Add(++_serial);}
    /// <summary>
    /// Must pair with Push, because it removes one transform and one path entry together.
    /// </summary>
    void Pop(){_transforms[^1].Dispose();_transforms.RemoveAt(_transforms.Count-1);_instancePath.RemoveAt(_instancePath.Count-1);}
    public RenderNodeAction OnInstanceBegin(InstanceNode node)
    {Push(node.GetTransform());Count("instance_begin");return RenderNodeAction.Proceed;}
    public void OnInstanceEnd(InstanceNode node)=>Pop();
    public RenderNodeAction OnLinkBegin(LinkNode node)
    {Push(node.GetTransform());Count("link_begin");return RenderNodeAction.Proceed;}
    public void OnLinkEnd(LinkNode node)=>Pop();
    public RenderNodeAction OnFaceBegin(FaceNode node)=>RenderNodeAction.Proceed;
    public void OnFaceEnd(FaceNode node){}
    public RenderNodeAction OnFaceEdge2D(FaceEdgeNode node)
    {Count("face_edge_2d");return RenderNodeAction.Proceed;}
    public RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node)
    {Count("face_silhouette_2d");return RenderNodeAction.Proceed;}
    /// <summary>
    /// Curves are recorded only when the current owner is flagged as annotation. Otherwise they are
    /// only counted. Curves are tessellated into points, and transformed_points applies the current
    /// transform stack.
    /// </summary>
    public RenderNodeAction OnCurve(CurveNode node)
    {Count("curve_callback");if(Owner.TryGetValue("annotation",out var isAnnotation) &&
        isAnnotation is bool && (bool)isAnnotation)
        using(var curve=node.GetCurve()){var points=curve.Tessellate().ToList();
        Record("annotation_curve",new(){["points"]=points.Select(Point).ToArray(),
        ["raw_points"]=points.Select(Point).ToArray(),
        ["transformed_points"]=points.Select(point=>Transformed(point)).ToArray(),
        ["coordinate_space"]="host_world_ft_final_curve",
        ["curve_type"]=curve.GetType().FullName});}
        return RenderNodeAction.Proceed;}
    /// <summary>
    /// Same annotation filter as OnCurve, using the polyline's own coordinates instead of
    /// tessellation.
    /// </summary>
    public RenderNodeAction OnPolyline(PolylineNode node)
    {Count("polyline_callback");if(Owner.TryGetValue("annotation",out var isAnnotation) &&
        isAnnotation is bool && (bool)isAnnotation)
        using(var polyline=node.GetPolyline()){var points=polyline.GetCoordinates().ToList();
        Record("annotation_polyline",new(){["points"]=points.Select(Point).ToArray(),
        ["raw_points"]=points.Select(Point).ToArray(),
        ["transformed_points"]=points.Select(point=>Transformed(point)).ToArray(),
        ["coordinate_space"]="host_world_ft_final_curve"});}return RenderNodeAction.Proceed;}
    /// <summary>
    /// Model segments are recorded whatever the owner's annotation flag. transform_depth counts the
    /// identity base, so it is 1 outside any instance.
    /// </summary>
    public void OnLineSegment(LineSegment segment)
    {var points=new[]{segment.StartPoint,segment.EndPoint};Record("model_line",new(){
        ["points"]=points.Select(Point).ToArray(),["raw_points"]=points.Select(Point).ToArray(),["transformed_points"]=points.Select(point=>Transformed(point)).ToArray(),["coordinate_space"]="host_world_ft_final_hlr",["transform_depth"]=_transforms.Count});}
    public void OnPolylineSegments(PolylineSegments segments)
    {var points=segments.GetVertices().ToList();Record("model_polyline",new(){
        ["points"]=points.Select(Point).ToArray(),["raw_points"]=points.Select(Point).ToArray(),["transformed_points"]=points.Select(point=>Transformed(point)).ToArray(),["filled"]=segments.IsFilled,["coordinate_space"]="host_world_ft_final_hlr",["transform_depth"]=_transforms.Count});}
    /// <summary>
    /// Position is mapped as a point, while base and up directions are mapped as vectors, so
    /// translation does not shift them.
    /// </summary>
    public void OnText(TextNode node)=>Record("text",new(){
        ["text"]=node.Text,["font"]=node.FontName,["position"]=Transformed(node.Position),["raw_position"]=Point(node.Position),["coordinate_space"]="host_world_ft_from_local_text_instance",
        ["base"]=Transformed(node.BaseDirection,true),["up"]=Transformed(node.UpDirection,true),["width"]=node.Width,
        ["height"]=node.Height,["font_height"]=node.FontHeight,["width_scale"]=node.WidthScale,["horizontal"]=node.HorizontalAlignment.ToString(),["vertical"]=node.VerticalAlignment.ToString(),["kept_readable"]=node.IsKeptReadable,["bold"]=node.IsBold,["italic"]=node.IsItalic,["is_transparent"]=node.IsTransparent,["transform_depth"]=_transforms.Count});
    public void OnRPC(RPCNode node)=>Count("rpc");
    public void OnLight(LightNode node){}
    public void OnMaterial(MaterialNode node){}
    public void OnPolymesh(PolymeshTopology node)=>Count("polymesh");
    /// <summary>
    /// Exports an annotation view and materializes every plain-data
    /// fact before the exporter/context native callback bridge is disposed.
    /// The finally block releases each retained transform handle owned by
    /// this observer. Cancellation rethrows the exact observed
    /// exception so callers cannot mistake geometry loss for an empty view.
    /// </summary>
    public static Dictionary<string,object> Capture(Document document,View view,Action checkpoint=null)
    {var context=new NativeViewGraphics(checkpoint);var transforms=0;var owners=0;try
        {using var exporter=new CustomExporter(document,context){
            Export2DIncludingAnnotationObjects=true,Export2DGeometricObjectsIncludingPatternLines=false,
            IncludeGeometricObjects=true,ShouldStopOnError=true};exporter.Export(view);}
        catch(Exception){if(context._cancelError is not null)throw context._cancelError;throw;}
        finally{transforms=context._transforms.Count;owners=context._owners.Count;
            // Stack depths are read before disposal. Every remaining transform is disposed,
            // including the identity base.
            foreach(var retained in context._transforms)retained.Dispose();}
        // This surfaces a checkpoint failure that IsCanceled swallowed even when Export returned
        // normally.
        if(context._cancelError is not null)throw context._cancelError;
        // A balanced stream ends with only the identity transform and no open owner. An imbalance
        // is reported in Errors rather than thrown.
        if(transforms!=1 || owners!=0)
            context.Errors.Add("Native 2D callback stacks are unbalanced.");
        // Includes the view frame so that host-world points in records can be projected into view
        // coordinates.
        return new Dictionary<string,object>{
            ["view_id"]=Veltavex.Shared.Revit.Ids.Value(view.Id),["view_uid"]=view.UniqueId,["scale"]=view.Scale,
            ["document_uid"]=DocumentIdentity(document),
            ["frame"]=new Dictionary<string,object>{["origin"]=Point(view.Origin),["right"]=Point(view.RightDirection),["up"]=Point(view.UpDirection)},
            ["records"]=context.Records,["errors"]=context.Errors,["counts"]=context.Counts,
            ["transform_depth_end"]=transforms,["owner_depth_end"]=owners,
            ["callback_coordinates"]="text local transformed; final curve/HLR points host-world"};
    }
}
