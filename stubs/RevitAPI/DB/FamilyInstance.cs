// Stand-in for Revit's API (Autodesk.Revit.DB.FamilyInstance, StructuralType): a placed family (door, window, furniture, ...) with its host, rooms and transform.
namespace Autodesk.Revit.DB
{
    public enum FamilyInstanceReferenceType { Left, CenterLeftRight, Right, Front, CenterFrontBack, Back, Bottom, CenterElevation, Top }

    public class FamilyInstance : Element
    {
        private ElementId hostId = ElementId.InvalidElementId;
        private ElementId fromRoomId = ElementId.InvalidElementId;
        private ElementId toRoomId = ElementId.InvalidElementId;

        public FamilyInstance(Document document, FamilySymbol symbol, XYZ point, Element? host, ElementId levelId) : base(document, symbol.Category?.BuiltInCategory ?? BuiltInCategory.INVALID)
        {
            SetTypeIdOnCreate(symbol.Id);
            hostId = host?.Id ?? ElementId.InvalidElementId;
            LevelId = levelId;
            // A hosted instance lies with its hand along its host's line (a wall's direction), as Revit places it.
            Location = new LocationPoint(point, host?.Location is LocationCurve hc ? Math.Atan2(hc.Curve.GetEndPoint(1).Y - hc.Curve.GetEndPoint(0).Y, hc.Curve.GetEndPoint(1).X - hc.Curve.GetEndPoint(0).X) : 0.0);
            AddComputedParameter(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, StorageType.ElementId, () => GetTypeId());
            foreach (var (name, type, dataType) in symbol.Family?.InstanceParameters ?? new())
                if (Enum.TryParse(name, out BuiltInParameter bip) && bip != BuiltInParameter.INVALID) AddParameter(bip, type, type == StorageType.String ? string.Empty : 0, dataType);
                else AddParameter(name, type, type == StorageType.String ? string.Empty : 0, dataType);
            // Every placed family carries the instance Mark and Comments, as in Revit.
            AddParameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, null);
            AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, null);
        }

        public FamilySymbol Symbol
        {
            get => (FamilySymbol)Document.GetElement(GetTypeId())!;
            set => ChangeTypeId(value.Id);
        }

        public override string Name { get => Symbol?.Name ?? base.Name; set => base.Name = value; }
        public Element? Host => Document.GetElement(hostId);
        public Autodesk.Revit.DB.Structure.StructuralType StructuralType { get; set; } = Autodesk.Revit.DB.Structure.StructuralType.NonStructural;
        public MEPModel? MEPModel => null;

        private double Rotation => (Location as LocationPoint)?.Rotation ?? 0.0;
        public XYZ HandOrientation => new XYZ(Math.Cos(Rotation), Math.Sin(Rotation), 0);
        // Left/Right: the jambs, half the Width either side of the location along the hand; CenterLeftRight: the location.
        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType)
        {
            if (Location is not LocationPoint lp) return new List<Reference>();
            double half = (Symbol?.get_Parameter(BuiltInParameter.WINDOW_WIDTH)?.AsDouble() ?? get_Parameter(BuiltInParameter.WINDOW_WIDTH)?.AsDouble() ?? 0.0) / 2;
            double? side = referenceType switch { FamilyInstanceReferenceType.Left => -half, FamilyInstanceReferenceType.Right => half, FamilyInstanceReferenceType.CenterLeftRight => 0.0, _ => null };
            return side is double d && (half > 0 || d == 0) ? new List<Reference> { new Reference(Id) { GlobalPoint = lp.Point + HandOrientation * d, FaceIndex = -1 - (int)referenceType } } : new List<Reference>();
        }
        public XYZ FacingOrientation => new XYZ(-Math.Sin(Rotation), Math.Cos(Rotation), 0);

        // The room each side of a door or window: FromRoom is behind the facing side, ToRoom in front (found from the rooms' outlines).
        public Autodesk.Revit.DB.Architecture.Room? Room => RoomAt(XYZ.Zero);
        public Autodesk.Revit.DB.Architecture.Room? FromRoom => fromRoomId != ElementId.InvalidElementId ? Document.GetElement(fromRoomId) as Autodesk.Revit.DB.Architecture.Room : RoomAt(-FacingOrientation);
        public Autodesk.Revit.DB.Architecture.Room? ToRoom => toRoomId != ElementId.InvalidElementId ? Document.GetElement(toRoomId) as Autodesk.Revit.DB.Architecture.Room : RoomAt(FacingOrientation);
        public Autodesk.Revit.DB.Architecture.Room? get_Room(Phase phase) => Room;
        public Autodesk.Revit.DB.Architecture.Room? get_FromRoom(Phase phase) => FromRoom;
        public Autodesk.Revit.DB.Architecture.Room? get_ToRoom(Phase phase) => ToRoom;

        // Stand-in helper: fixes the rooms on either side (as the model file may state them).
        public void SetRoomsOnCreate(ElementId fromRoom, ElementId toRoom) { fromRoomId = fromRoom; toRoomId = toRoom; }

        private Autodesk.Revit.DB.Architecture.Room? RoomAt(XYZ side)
        {
            if (Location is not LocationPoint lp) return null;
            double depth = (Host as Wall)?.Width ?? 0.0;
            XYZ probe = lp.Point + side * (depth / 2 + 0.5) + new XYZ(0, 0, 0.1);
            return new FilteredElementCollector(Document).OfClass(typeof(Autodesk.Revit.DB.Architecture.Room)).Cast<Autodesk.Revit.DB.Architecture.Room>()
                .FirstOrDefault(r => r.IsPointInRoom(probe));
        }

        public Transform GetTransform()
        {
            Transform t = Transform.CreateRotationAtPoint(XYZ.BasisZ, Rotation, XYZ.Zero);
            t.Origin = (Location as LocationPoint)?.Point ?? XYZ.Zero;
            return t;
        }

        protected override double ModelHeight() => TypeOrInstance(this, BuiltInParameter.WINDOW_HEIGHT);

        // An instance with a sill height stands on it: its extent rises from its level plus the sill, not from its point.
        protected override BoundingBoxXYZ? ComputeBoundingBox()
        {
            BoundingBoxXYZ? box = base.ComputeBoundingBox();
            if (box is null || Location is not LocationPoint lp || get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM) is not Parameter sill) return box;
            XYZ up = new XYZ(0, 0, ((Document.GetElement(LevelId) as Level)?.Elevation ?? 0.0) + sill.AsDouble() - lp.Point.Z);
            return new BoundingBoxXYZ { Min = box.Min + up, Max = box.Max + up };
        }
    }

    public class MEPModel : APIObject
    {
        public ConnectorManager? ConnectorManager => null;
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType
    {
        NonStructural = 0,
        Beam = 1,
        Brace = 2,
        Column = 3,
        Footing = 4,
    }
}
