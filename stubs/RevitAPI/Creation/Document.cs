// Stand-in for Revit's API (Autodesk.Revit.Creation.Document, Autodesk.Revit.DB.Opening): the document's item factory (doc.Create.New...), adding elements to the in-memory model.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public class Document
    {
        private readonly Autodesk.Revit.DB.Document document;

        internal Document(Autodesk.Revit.DB.Document document) { this.document = document; }

        public Dimension NewDimension(View view, Line line, ReferenceArray references) =>
            NewDimension(view, line, references, document.GetElement(document.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType)) as DimensionType);

        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType? dimensionType)
        {
            // Only the count of references is checked here; Revit also throws when the references
            // are not geometrically aligned, which this stub lets through.
            if (references.Size < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("The references are not geometrically aligned or fewer than two.");
            return new Dimension(document, view.Id, line, references, dimensionType?.Id ?? ElementId.InvalidElementId);
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            new(document, symbol, location, null, level.Id) { StructuralType = structuralType };

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
            new(document, symbol, location, null, ElementId.InvalidElementId) { StructuralType = structuralType };

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType) =>
            new(document, symbol, location, host, level.Id) { StructuralType = structuralType };

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType) =>
            new(document, symbol, location, host, host.LevelId) { StructuralType = structuralType };

        // A room placed at the point; its outline is set afterwards (Room.Outline).
        public Autodesk.Revit.DB.Architecture.Room NewRoom(Level level, UV point) =>
            new(document, level.Id) { Location = new LocationPoint(new XYZ(point.U, point.V, level.Elevation)) };

        public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd) => new(document, wall, pntStart, pntEnd);

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve) =>
            geometryCurve is Line ? new DetailLine(document, geometryCurve, view.Id) : new DetailCurve(document, geometryCurve, view.Id);

        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane) =>
            geometryCurve is Line ? new ModelLine(document, geometryCurve, sketchPlane) : new ModelCurve(document, geometryCurve, sketchPlane);

        public Group NewGroup(ICollection<ElementId> elementIds)
        {
            int n = new FilteredElementCollector(document).OfClass(typeof(GroupType)).GetElementCount() + 1;
            return new Group(document, new GroupType(document, BuiltInCategory.OST_IOSModelGroups, "Group " + n), elementIds);
        }
    }
}

namespace Autodesk.Revit.DB
{
    // A rectangular opening cut in a wall between two corner points.
    public class Opening : Element
    {
        public Opening(Document document, Wall host, XYZ start, XYZ end) : base(document, BuiltInCategory.OST_ShaftOpening)
        {
            Host = host;
            BoundaryRect = new List<XYZ> { start, end };
            LevelId = host.LevelId;
            AddParameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, null);
            AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, null);
        }

        public Element Host { get; }
        public IList<XYZ> BoundaryRect { get; }
        /// <summary>
        /// This is always true in this stub, whereas Revit reports false for openings whose
        /// boundary is made of curves rather than a rectangle.
        /// </summary>
        public bool IsRectBoundary => true;

        protected override BoundingBoxXYZ? ComputeBoundingBox() => new()
        {
            Min = new XYZ(Math.Min(BoundaryRect[0].X, BoundaryRect[1].X), Math.Min(BoundaryRect[0].Y, BoundaryRect[1].Y), Math.Min(BoundaryRect[0].Z, BoundaryRect[1].Z)),
            Max = new XYZ(Math.Max(BoundaryRect[0].X, BoundaryRect[1].X), Math.Max(BoundaryRect[0].Y, BoundaryRect[1].Y), Math.Max(BoundaryRect[0].Z, BoundaryRect[1].Z)),
        };
    }
}
